/*
 * Builds an OPC UA address space holding one variable node per exposed signal, all under a single
 * folder linked from the standard Objects folder, and then serves as the lookup table the endpoint
 * uses each cycle. The constructor indexes every passed mapping by value reference.
 * CreateAddressSpace, called by the SDK during server start, creates the nodes and indexes them
 * the same way. UpdateOutput writes converted values into nodes, TryReadInput returns whatever a
 * node currently holds, and TryGetMapping supplies the types needed to convert it. The private
 * _gate guards the two dictionaries, the SDK's Lock guards node contents, and _gate is never held
 * while Lock is being taken.
 */
using RalmeLix.Core.Models;
using RalmeLix.Opc.Mapping;
using Opc.Ua;
using Opc.Ua.Server;
using Serilog;

namespace RalmeLix.Opc.Server;

/// <summary>
/// A <see cref="CustomNodeManager2"/> that materializes the FMU's exposed variables as OPC UA <b>Variable</b>
/// nodes. <c>outputs</c> are read-only; <c>inputs</c> are writable (causality="input").
/// Node ids are <c>ns=2;i=&lt;valueReference&gt;</c>, giving stable addressing.
/// </summary>
internal sealed class HvpNodeManager : CustomNodeManager2
{
    /// <summary>
    /// Kept for CreateAddressSpace; only entries with Exposed set become nodes.
    /// </summary>
    private readonly IReadOnlyList<SignalMapping> _exposedSignals;
    private readonly ILogger _log;

    // ValueReference -> OPC node, for fast push/read. Populated under the node-manager lock.
    private readonly Dictionary<uint, BaseDataVariableState> _nodesByVr = new();
    /// <summary>
    /// Holds every mapping passed in, so TryGetMapping answers for any passed value reference,
    /// whether or not it got a node.
    /// </summary>
    private readonly Dictionary<uint, SignalMapping> _mappingByVr = new();
    private readonly object _gate = new();

    public HvpNodeManager(IServerInternal server, ApplicationConfiguration configuration,
                          string namespaceUri, IReadOnlyList<SignalMapping> exposedSignals, ILogger log)
        : base(server, configuration, namespaceUri)
    {
        _exposedSignals = exposedSignals;
        _log = log;

        foreach (var s in exposedSignals)
        {
            // With duplicate value references the last mapping in the list wins.
            _mappingByVr[s.ValueReference] = s;
        }
    }

    /// <summary>Number of OPC variable nodes created (proxy for namespace count).</summary>
    public int ExposedNodeCount
    {
        get
        {
            lock (_gate) return _nodesByVr.Count;
        }
    }

    /// <inheritdoc />
    public override void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences)
    {
        // Lock is the SDK's node-manager lock; UpdateOutput and TryReadInput take the same lock,
        // so their node access is serialised with this setup.
        lock (Lock)
        {
            // Hang the FMU under the standard Objects folder.
            if (!externalReferences.TryGetValue(ObjectIds.ObjectsFolder, out var objectsRefs))
            {
                objectsRefs = new List<IReference>();
                externalReferences[ObjectIds.ObjectsFolder] = objectsRefs;
            }

            var root = new FolderState(null)
            {
                SymbolicName = "NornemexVirtualPlant",
                ReferenceTypeId = ReferenceTypeIds.Organizes,
                TypeDefinitionId = ObjectTypeIds.FolderType,
                NodeId = new NodeId("NornemexVirtualPlant", NamespaceIndex),
                BrowseName = new QualifiedName("NornemexVirtualPlant", NamespaceIndex),
                DisplayName = new LocalizedText("NornemexVirtualPlant"),
                WriteMask = AttributeWriteMask.None,
                UserWriteMask = AttributeWriteMask.None,
                EventNotifier = EventNotifiers.None
            };
            root.AddReference(ReferenceTypeIds.Organizes, true, ObjectIds.ObjectsFolder);
            objectsRefs.Add(new NodeStateReference(ReferenceTypeIds.Organizes, false, root.NodeId));

            AddPredefinedNode(SystemContext, root);

            lock (_gate)
            {
                foreach (var s in _exposedSignals)
                {
                    // Non-exposed signals get no node, so UpdateOutput and TryReadInput ignore
                    // their value references.
                    if (!s.Exposed) continue;
                    var node = CreateVariableNode(root, s);
                    // A repeated value reference replaces the earlier node in the map.
                    _nodesByVr[s.ValueReference] = node;
                }
            }

            _log.Information("OPC server address space created: {Count} variable node(s) under NornemexVirtualPlant.", _nodesByVr.Count);
        }
    }

    private BaseDataVariableState CreateVariableNode(FolderState parent, SignalMapping s)
    {
        // Only input causality is writable, so clients can change only the values that ReadInputs
        // later pulls into the FMU; all other nodes are read-only.
        bool writable = s.Causality == Core.Enums.FmiCausality.Input;

        // The numeric node id is the value reference itself, e.g. value reference 12 becomes i=12
        // in this manager's namespace, so addresses stay fixed while value references do; Value
        // holds the type's default until the first update.
        var node = new BaseDataVariableState(parent)
        {
            SymbolicName = s.Name,
            NodeId = new NodeId(s.ValueReference, NamespaceIndex),
            BrowseName = new QualifiedName(s.Name, NamespaceIndex),
            DisplayName = new LocalizedText(s.Name),
            ReferenceTypeId = ReferenceTypeIds.Organizes,
            TypeDefinitionId = VariableTypeIds.BaseDataVariableType,
            DataType = OpcTypeConverter.DataTypeNodeId(s.OpcType),
            ValueRank = ValueRanks.Scalar,
            AccessLevel = writable ? AccessLevels.CurrentReadOrWrite : AccessLevels.CurrentRead,
            UserAccessLevel = writable ? AccessLevels.CurrentReadOrWrite : AccessLevels.CurrentRead,
            Historizing = false,
            StatusCode = StatusCodes.Good,
            Timestamp = DateTime.UtcNow,
            Value = OpcTypeConverter.DefaultValue(s.OpcType)
        };

        // AddChild ties the node to the folder; AddPredefinedNode registers it so the SDK can
        // resolve it by NodeId.
        parent.AddChild(node);
        AddPredefinedNode(SystemContext, node);
        return node;
    }

    /// <summary>Updates an output node's value + source timestamp.</summary>
    public void UpdateOutput(uint vr, object value)
    {
        BaseDataVariableState? node;
        SignalMapping? mapping;
        lock (_gate)
        {
            // References are copied out under _gate and the gate is released before Lock is taken.
            _nodesByVr.TryGetValue(vr, out node);
            _mappingByVr.TryGetValue(vr, out mapping);
        }

        // An unknown or unexposed value reference is dropped without error.
        if (node is null || mapping is null) return;

        // Conversion runs outside both locks so it does not hold up other node access.
        var opcValue = OpcTypeConverter.ToOpcValue(value, mapping.FmiType, mapping.OpcType, _log);

        lock (Lock)
        {
            node.Value = opcValue;
            node.Timestamp = DateTime.UtcNow;
            node.StatusCode = StatusCodes.Good;
            // Reports the pending Value, Timestamp and StatusCode changes to monitored items so
            // subscribed clients are notified; false leaves child nodes out.
            node.ClearChangeMasks(SystemContext, false);
        }
    }

    /// <summary>Reads a writable input node's current value, if any.</summary>
    public bool TryReadInput(uint vr, out object? value)
    {
        BaseDataVariableState? node;
        lock (_gate) _nodesByVr.TryGetValue(vr, out node);

        if (node is null)
        {
            value = null;
            return false;
        }

        // Returns the raw OPC value, either the last client write or the default, leaving
        // conversion to the caller; writability is not checked, so an output node yields its last
        // published value.
        lock (Lock) value = node.Value;
        return true;
    }

    public bool TryGetMapping(uint vr, out SignalMapping? mapping)
    {
        // True for any mapping given to the constructor, even one without a node.
        lock (_gate) return _mappingByVr.TryGetValue(vr, out mapping);
    }
}
