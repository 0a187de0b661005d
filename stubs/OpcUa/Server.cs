/*
 * Stand-in for the OPC Foundation UA .NET Standard stack (not served by any registry here): the
 * server side. Starting a StandardServer builds the address space through its node managers (the
 * first node manager's namespace gets index 2) and registers the server under its base addresses
 * in this process; client sessions find it there and call its Browse, Read and Write directly.
 */
namespace Opc.Ua.Server;

public interface IServerInternal
{
    NamespaceTable NamespaceUris { get; }
    SessionManager SessionManager { get; }
}

public interface INodeManager
{
    void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences);
}

public sealed class ServerSystemContext : ISystemContext;

/// <summary>Base of a node manager that adds its own nodes to the server's address space.</summary>
public class CustomNodeManager2 : INodeManager
{
    private readonly ServerInternal _server;

    public CustomNodeManager2(IServerInternal server, ApplicationConfiguration configuration, string namespaceUri)
    {
        // Casting means any IServerInternal other than this stub's ServerInternal throws
        // InvalidCastException, and only one namespace URI is taken, where the stack's constructor
        // accepts several.
        _server = (ServerInternal)server;
        NamespaceIndex = server.NamespaceUris.GetIndexOrAppend(namespaceUri);
    }

    public ushort NamespaceIndex { get; }
    public ServerSystemContext SystemContext { get; } = new();

    /// <summary>The server's address-space lock, which the services take too.</summary>
    public object Lock => _server.Lock;

    public virtual void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences) { }

    /// <summary>
    /// The context is ignored and only the node itself is indexed by its NodeId, replacing an
    /// earlier node with that id; the stack's AddPredefinedNode also adds the node's children.
    /// </summary>
    protected void AddPredefinedNode(ISystemContext context, NodeState node) => _server.AddNode(node);
}

/// <summary>Runs the node managers' CreateAddressSpace and hangs their external references on the server's nodes.</summary>
public class MasterNodeManager(IServerInternal server, ApplicationConfiguration configuration, string? dynamicNamespaceUri,
    params INodeManager[] additionalManagers)
{
    internal void Startup()
    {
        // No core node manager runs here and the configuration and dynamic namespace URI are
        // ignored, so only the additional managers build nodes.
        var external = new Dictionary<NodeId, IList<IReference>>();
        foreach (var manager in additionalManagers) manager.CreateAddressSpace(external);
        var host = (ServerInternal)server;
        lock (host.Lock)
        {
            foreach (var (nodeId, references) in external)
                if (host.Find(nodeId) is { } node)
                    node.References.AddRange(references);
        }
    }
}

public class StandardServer
{
    private ServerInternal? _server;

    /// <summary>The running server's internals; null before Start and after Stop.</summary>
    public IServerInternal? CurrentInstance => _server;

    protected virtual MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration)
        => new(server, configuration, null);

    internal void Start(ApplicationConfiguration configuration)
    {
        var server = new ServerInternal(configuration);
        CreateMasterNodeManager(server, configuration).Startup();
        server.Listen();
        _server = server;
    }

    /// <summary>Closes the base addresses and ends the open sessions.</summary>
    public void Stop()
    {
        _server?.Shutdown();
        _server = null;
    }
}

/// <summary>A client session as the server sees it.</summary>
public sealed class Session(NodeId id, string name)
{
    public NodeId Id { get; } = id;
    public SessionDiagnosticsDataType SessionDiagnostics { get; } = new() { SessionName = name };
}

public sealed class SessionDiagnosticsDataType
{
    public string? SessionName { get; set; }
}

public sealed class SessionManager
{
    private readonly List<Session> _sessions = [];
    private uint _nextId;

    public IList<Session> GetSessions()
    {
        lock (_sessions) return _sessions.ToList();
    }

    internal Session Open(string name)
    {
        lock (_sessions)
        {
            var session = new Session(new NodeId(++_nextId, 1), name);
            _sessions.Add(session);
            return session;
        }
    }

    internal void Close(Session session)
    {
        lock (_sessions) _sessions.Remove(session);
    }

    internal void CloseAll()
    {
        lock (_sessions) _sessions.Clear();
    }
}

/// <summary>The address space and services of one running server, and the process-wide list of listening servers.</summary>
internal sealed class ServerInternal : IServerInternal
{
    private static readonly Dictionary<string, ServerInternal> Listening = new(StringComparer.OrdinalIgnoreCase);

    private readonly ApplicationConfiguration _configuration;
    private readonly Dictionary<NodeId, NodeState> _nodes = [];

    public ServerInternal(ApplicationConfiguration configuration)
    {
        _configuration = configuration;
        NamespaceUris.GetIndexOrAppend(configuration.ApplicationUri);
        // Namespace 0 holds only this Objects folder; the stack loads the full standard address
        // space, including the Server object.
        AddNode(new FolderState(null)
        {
            NodeId = ObjectIds.ObjectsFolder,
            BrowseName = new QualifiedName("Objects"),
            DisplayName = new LocalizedText("Objects"),
        });
    }

    public NamespaceTable NamespaceUris { get; } = new();
    public SessionManager SessionManager { get; } = new();
    public object Lock { get; } = new();
    public bool IsRunning { get; private set; }

    private IEnumerable<string> Addresses => _configuration.ServerConfiguration!.BaseAddresses.Select(Key);

    private static string Key(string url) => url.Trim().TrimEnd('/');

    public static ServerInternal? FindListening(string url)
    {
        lock (Listening) return Listening.GetValueOrDefault(Key(url));
    }

    /// <summary>Takes every base address, or none when one is in use.</summary>
    public void Listen()
    {
        lock (Listening)
        {
            if (Addresses.FirstOrDefault(Listening.ContainsKey) is { } taken)
                throw new ServiceResultException(StatusCodes.BadTcpEndpointUrlInvalid,
                    $"Could not open a listener on {taken}: the address is already in use.");
            foreach (var address in Addresses) Listening[address] = this;
            IsRunning = true;
        }
    }

    public void Shutdown()
    {
        lock (Listening)
        {
            foreach (var address in Addresses)
                if (Listening.GetValueOrDefault(address) == this) Listening.Remove(address);
            IsRunning = false;
        }
        SessionManager.CloseAll();
    }

    /// <summary>
    /// Always offers security mode None whatever SecurityPolicies the configuration lists, unlike
    /// the stack, which builds its endpoints from them.
    /// </summary>
    public EndpointDescription Endpoint(string url) => new()
    {
        EndpointUrl = url,
        Server = new ApplicationDescription
        {
            ApplicationName = new LocalizedText(_configuration.ApplicationName),
            ApplicationUri = _configuration.ApplicationUri,
        },
        SecurityMode = MessageSecurityMode.None,
        SecurityPolicyUri = SecurityPolicies.None,
    };

    public void AddNode(NodeState node)
    {
        lock (Lock) _nodes[node.NodeId] = node;
    }

    public NodeState? Find(NodeId? nodeId)
    {
        lock (Lock) return nodeId is null ? null : _nodes.GetValueOrDefault(nodeId);
    }

    /// <summary>The node's children and forward references, filtered by node class.</summary>
    public BrowseResult Browse(BrowseDescription description)
    {
        lock (Lock)
        {
            if (Find(description.NodeId) is not { } node)
                return new BrowseResult { StatusCode = StatusCodes.BadNodeIdUnknown };

            // BrowseDirection, ReferenceTypeId, IncludeSubtypes and ResultMask are ignored, which
            // the stack's Browse honours: children and forward references are returned, never
            // inverse ones.
            var targets = node.Children
                .Concat(node.References.Where(r => !r.IsInverse).Select(r => Find(r.TargetId)).OfType<NodeState>())
                .Where(t => description.NodeClassMask == 0 || (description.NodeClassMask & (uint)t.NodeClass) != 0)
                .Distinct();
            var result = new BrowseResult();
            result.References.AddRange(targets.Select(t => new ReferenceDescription
            {
                ReferenceTypeId = t.ReferenceTypeId,
                NodeId = t.NodeId,
                BrowseName = t.BrowseName,
                DisplayName = t.DisplayName,
                NodeClass = t.NodeClass,
            }));
            return result;
        }
    }

    public DataValue Read(ReadValueId item)
    {
        lock (Lock)
        {
            // Only the Value attribute of variables is served; other attributes such as BrowseName
            // give BadAttributeIdInvalid, while the stack returns them.
            return Find(item.NodeId) switch
            {
                null => new DataValue { StatusCode = StatusCodes.BadNodeIdUnknown },
                BaseDataVariableState v when item.AttributeId == Attributes.Value =>
                    new DataValue { Value = v.Value, StatusCode = v.StatusCode, SourceTimestamp = v.Timestamp },
                _ => new DataValue { StatusCode = StatusCodes.BadAttributeIdInvalid },
            };
        }
    }

    /// <summary>Writes a variable's value when its access level allows it and the value has its data type.</summary>
    public StatusCode Write(WriteValue item)
    {
        lock (Lock)
        {
            if (Find(item.NodeId) is not { } node) return StatusCodes.BadNodeIdUnknown;
            if (node is not BaseDataVariableState variable || item.AttributeId != Attributes.Value)
                return StatusCodes.BadAttributeIdInvalid;
            if ((variable.UserAccessLevel & AccessLevels.CurrentWrite) == 0) return StatusCodes.BadNotWritable;
            var value = item.Value?.Value;
            if (ClrType(variable.DataType) is { } type && value?.GetType() != type) return StatusCodes.BadTypeMismatch;

            variable.Value = value;
            variable.StatusCode = StatusCodes.Good;
            variable.Timestamp = DateTime.UtcNow;
            variable.ClearChangeMasks(null, false);
            return StatusCodes.Good;
        }
    }

    private static Type? ClrType(NodeId dataType) => dataType.NamespaceIndex != 0 ? null : dataType.Identifier switch
    {
        1u => typeof(bool), 2u => typeof(sbyte), 3u => typeof(byte), 4u => typeof(short), 5u => typeof(ushort),
        6u => typeof(int), 7u => typeof(uint), 8u => typeof(long), 9u => typeof(ulong), 10u => typeof(float),
        11u => typeof(double), 12u => typeof(string), _ => null,
    };
}
