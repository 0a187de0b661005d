/*
 * Stand-in for the OPC Foundation UA .NET Standard stack (not served by any registry here): the
 * node states a node manager builds its address space from. A variable's ClearChangeMasks tells
 * the monitored items on it that it may have changed.
 */
namespace Opc.Ua;

public interface ISystemContext;

public interface IReference
{
    NodeId ReferenceTypeId { get; }
    bool IsInverse { get; }
    NodeId TargetId { get; }
}

public sealed class NodeStateReference(NodeId referenceTypeId, bool isInverse, NodeId targetId) : IReference
{
    public NodeId ReferenceTypeId { get; } = referenceTypeId;
    public bool IsInverse { get; } = isInverse;
    public NodeId TargetId { get; } = targetId;
}

/// <summary>A node of the address space with its children and references.</summary>
public abstract class NodeState(NodeState? parent, NodeClass nodeClass)
{
    public NodeState? Parent { get; } = parent;
    public NodeClass NodeClass { get; } = nodeClass;
    public NodeId NodeId { get; set; } = new(0u);
    public QualifiedName BrowseName { get; set; } = new(string.Empty);
    public LocalizedText DisplayName { get; set; } = new(string.Empty);
    public string? SymbolicName { get; set; }
    public NodeId? ReferenceTypeId { get; set; }
    public NodeId? TypeDefinitionId { get; set; }
    public List<NodeState> Children { get; } = [];
    public List<IReference> References { get; } = [];

    /// <summary>Raised by ClearChangeMasks.</summary>
    internal event Action<NodeState>? Changed;

    public void AddChild(NodeState child) => Children.Add(child);

    public void AddReference(NodeId referenceTypeId, bool isInverse, NodeId targetId)
        => References.Add(new NodeStateReference(referenceTypeId, isInverse, targetId));

    public void ClearChangeMasks(ISystemContext? context, bool includeChildren)
    {
        Changed?.Invoke(this);
        if (includeChildren)
            foreach (var child in Children) child.ClearChangeMasks(context, true);
    }
}

public sealed class FolderState(NodeState? parent) : NodeState(parent, NodeClass.Object)
{
    public AttributeWriteMask WriteMask { get; set; }
    public AttributeWriteMask UserWriteMask { get; set; }
    public byte EventNotifier { get; set; }
}

public sealed class BaseDataVariableState(NodeState? parent) : NodeState(parent, NodeClass.Variable)
{
    public NodeId DataType { get; set; } = DataTypeIds.BaseDataType;
    public int ValueRank { get; set; }
    public byte AccessLevel { get; set; }
    public byte UserAccessLevel { get; set; }
    public bool Historizing { get; set; }
    public StatusCode StatusCode { get; set; }
    public DateTime Timestamp { get; set; }
    public object? Value { get; set; }
}
