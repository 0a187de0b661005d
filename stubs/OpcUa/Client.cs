/*
 * Stand-in for the OPC Foundation UA .NET Standard stack (not served by any registry here): the
 * client side. A session finds its server by the endpoint URL in this process, as a connection
 * would; its service calls work on that server's address space, its monitored items are told of
 * each change of their node, and its keep-alive reports good while the server runs.
 */
using Opc.Ua.Server;

namespace Opc.Ua.Client;

public static class CoreClientUtils
{
    /// <summary>The endpoint of the server listening at the URL; the stand-in offers no security, so that one.</summary>
    public static EndpointDescription SelectEndpoint(string discoveryUrl, bool useSecurity)
        => (ServerInternal.FindListening(discoveryUrl) ?? throw Session.Refused(discoveryUrl)).Endpoint(discoveryUrl);
}

public delegate void KeepAliveEventHandler(ISession session, KeepAliveEventArgs e);

public sealed class KeepAliveEventArgs(ServiceResult status) : EventArgs
{
    public ServiceResult Status { get; } = status;
}

public interface ISession : IDisposable
{
    NodeId SessionId { get; }
    NamespaceTable NamespaceUris { get; }
    Subscription DefaultSubscription { get; }
    event KeepAliveEventHandler? KeepAlive;
    bool AddSubscription(Subscription subscription);
    bool RemoveSubscription(Subscription subscription);
    void Browse(object? requestHeader, object? view, uint maxResultsToReturn, BrowseDescriptionCollection nodesToBrowse,
        out BrowseResultCollection results, out DiagnosticInfoCollection diagnosticInfos);
    void BrowseNext(object? requestHeader, bool releaseContinuationPoints, ByteStringCollection continuationPoints,
        out BrowseResultCollection results, out DiagnosticInfoCollection diagnosticInfos);
    void Read(object? requestHeader, double maxAge, TimestampsToReturn timestampsToReturn, ReadValueIdCollection nodesToRead,
        out DataValueCollection results, out DiagnosticInfoCollection diagnosticInfos);
    void Write(object? requestHeader, WriteValueCollection nodesToWrite,
        out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos);
    void Close();
}

public sealed class Session : ISession
{
    private const int KeepAliveIntervalMs = 1000;

    private readonly ServerInternal _server;
    private readonly Server.Session _serverSession;
    private readonly List<Subscription> _subscriptions = [];
    private readonly Timer _keepAliveTimer;
    private volatile bool _closed;

    private Session(ServerInternal server, string sessionName)
    {
        _server = server;
        _serverSession = server.SessionManager.Open(sessionName);
        // In this stub, the keep-alive fires every 1000 ms and only reports whether the in-process
        // server runs, sending no request. The library's session instead reads from the server at
        // its KeepAliveInterval.
        _keepAliveTimer = new Timer(_ => KeepAlive?.Invoke(this, new KeepAliveEventArgs(
            _server.IsRunning ? ServiceResult.Good : new ServiceResult(StatusCodes.BadServerNotConnected))),
            null, KeepAliveIntervalMs, KeepAliveIntervalMs);
    }

    /// <summary>Opens a session on the server at the endpoint's URL; with none there it fails as a refused connection does.</summary>
    public static Task<Session> Create(ApplicationConfiguration configuration, ConfiguredEndpoint endpoint,
        bool updateBeforeConnect, string sessionName, uint sessionTimeout, UserIdentity identity, IList<string>? preferredLocales)
    {
        // This stub ignores configuration, updateBeforeConnect, sessionTimeout, identity and
        // preferredLocales. The library uses them to open a secure channel and to create and
        // activate the session on the server.
        var server = ServerInternal.FindListening(endpoint.EndpointUrl) ?? throw Refused(endpoint.EndpointUrl);
        return Task.FromResult(new Session(server, sessionName));
    }

    internal static ServiceResultException Refused(string url)
        => new(StatusCodes.BadNotConnected, $"Could not connect to {url}: the connection was refused.");

    public NodeId SessionId => _serverSession.Id;
    public NamespaceTable NamespaceUris => _server.NamespaceUris;
    public Subscription DefaultSubscription { get; } = new();
    public event KeepAliveEventHandler? KeepAlive;

    /// <summary>The server, while this session is open and the server runs.</summary>
    internal ServerInternal Host => _closed
        ? throw new ServiceResultException(StatusCodes.BadSessionClosed, "The session is closed.")
        : _server.IsRunning ? _server
        : throw new ServiceResultException(StatusCodes.BadServerNotConnected, "The server is not running.");

    public bool AddSubscription(Subscription subscription)
    {
        subscription.Session = this;
        lock (_subscriptions) _subscriptions.Add(subscription);
        return true;
    }

    public bool RemoveSubscription(Subscription subscription)
    {
        lock (_subscriptions) return _subscriptions.Remove(subscription);
    }

    public void Browse(object? requestHeader, object? view, uint maxResultsToReturn, BrowseDescriptionCollection nodesToBrowse,
        out BrowseResultCollection results, out DiagnosticInfoCollection diagnosticInfos)
    {
        var server = Host;
        // This stub passes on neither view nor maxResultsToReturn, whereas the library sends both
        // to the server in the Browse request.
        results = [.. nodesToBrowse.Select(server.Browse)];
        diagnosticInfos = [];
    }

    /// <summary>Browse hands out no continuation points, so any given here is invalid.</summary>
    public void BrowseNext(object? requestHeader, bool releaseContinuationPoints, ByteStringCollection continuationPoints,
        out BrowseResultCollection results, out DiagnosticInfoCollection diagnosticInfos)
    {
        _ = Host;
        results = [.. continuationPoints.Select(_ => new BrowseResult { StatusCode = StatusCodes.BadContinuationPointInvalid })];
        diagnosticInfos = [];
    }

    public void Read(object? requestHeader, double maxAge, TimestampsToReturn timestampsToReturn, ReadValueIdCollection nodesToRead,
        out DataValueCollection results, out DiagnosticInfoCollection diagnosticInfos)
    {
        var server = Host;
        // maxAge and timestampsToReturn are ignored here, while the library sends them with the
        // Read request.
        results = [.. nodesToRead.Select(server.Read)];
        diagnosticInfos = [];
    }

    public void Write(object? requestHeader, WriteValueCollection nodesToWrite,
        out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos)
    {
        var server = Host;
        results = [.. nodesToWrite.Select(server.Write)];
        diagnosticInfos = [];
    }

    public void Close()
    {
        if (_closed) return;
        _closed = true;
        _keepAliveTimer.Dispose();
        lock (_subscriptions)
        {
            foreach (var subscription in _subscriptions) subscription.Delete(true);
            _subscriptions.Clear();
        }
        _server.SessionManager.Close(_serverSession);
    }

    public void Dispose() => Close();
}

public sealed class Subscription
{
    private readonly List<MonitoredItem> _items = [];

    public Subscription() { }

    public Subscription(Subscription template)
    {
        PublishingInterval = template.PublishingInterval;
        KeepAliveCount = template.KeepAliveCount;
        LifetimeCount = template.LifetimeCount;
    }

    public string? DisplayName { get; set; }
    public int PublishingInterval { get; set; }
    public bool PublishingEnabled { get; set; }
    public uint KeepAliveCount { get; set; }
    public uint LifetimeCount { get; set; }
    public uint MaxNotificationsPerPublish { get; set; }
    public byte Priority { get; set; }
    public MonitoredItem DefaultItem { get; } = new();
    public Session? Session { get; internal set; }
    public bool Created { get; private set; }

    private ServerInternal Host => (Session ?? throw new InvalidOperationException("The subscription belongs to no session.")).Host;

    public void Create()
    {
        // In this stub, Create sends no request and makes no server-side subscription, and the
        // publishing settings have no effect. The library creates the subscription on the server.
        _ = Host;
        Created = true;
    }

    public void AddItems(IEnumerable<MonitoredItem> items) => _items.AddRange(items);

    /// <summary>Creates the added items on the server: each then reports its node's value and every change.</summary>
    public void ApplyChanges()
    {
        if (!Created) throw new InvalidOperationException("Create the subscription before applying changes.");
        var server = Host;
        foreach (var item in _items) item.Attach(server);
    }

    public void Delete(bool silent)
    {
        foreach (var item in _items) item.Detach();
        _items.Clear();
        Created = false;
    }
}

public delegate void MonitoredItemNotificationEventHandler(MonitoredItem monitoredItem, MonitoredItemNotificationEventArgs e);

public sealed class MonitoredItemNotificationEventArgs : EventArgs;

public sealed class MonitoredItem
{
    private readonly Queue<DataValue> _values = new();
    private BaseDataVariableState? _node;
    private DataValue? _last;

    public MonitoredItem() { }

    public MonitoredItem(MonitoredItem template)
    {
        AttributeId = template.AttributeId;
        MonitoringMode = template.MonitoringMode;
        SamplingInterval = template.SamplingInterval;
        QueueSize = template.QueueSize;
        DiscardOldest = template.DiscardOldest;
    }

    public string? DisplayName { get; set; }
    public NodeId? StartNodeId { get; set; }
    public uint AttributeId { get; set; } = Attributes.Value;
    public MonitoringMode MonitoringMode { get; set; } = MonitoringMode.Reporting;
    public int SamplingInterval { get; set; }
    public uint QueueSize { get; set; } = 1;
    public bool DiscardOldest { get; set; } = true;
    public object? Handle { get; set; }

    /// <summary>Raised, on the thread that changed the node, when a new value is queued.</summary>
    public event MonitoredItemNotificationEventHandler? Notification;

    /// <summary>Takes the queued values, oldest first.</summary>
    public IList<DataValue> DequeueValues()
    {
        lock (_values)
        {
            var values = _values.ToList();
            _values.Clear();
            return values;
        }
    }

    internal void Attach(ServerInternal server)
    {
        lock (server.Lock)
        {
            if (_node is not null || server.Find(StartNodeId) is not BaseDataVariableState node) return;
            _node = node;
            node.Changed += OnChanged;
            OnChanged(node);
        }
    }

    internal void Detach()
    {
        if (_node is not null) _node.Changed -= OnChanged;
        _node = null;
    }

    /// <summary>Queues the node's value when it or its status differs from the last one queued.</summary>
    private void OnChanged(NodeState state)
    {
        var node = (BaseDataVariableState)state;
        lock (_values)
        {
            if (_last is not null && Equals(_last.Value, node.Value) && _last.StatusCode.Code == node.StatusCode.Code) return;
            // A full queue drops its oldest value, or the new one when DiscardOldest is off.
            if (_values.Count >= Math.Max(1, QueueSize))
            {
                if (!DiscardOldest) return;
                _values.Dequeue();
            }
            _last = new DataValue { Value = node.Value, StatusCode = node.StatusCode, SourceTimestamp = node.Timestamp };
            _values.Enqueue(_last);
        }
        // Here each queued value raises Notification at once, with no publishing interval. In the
        // library, notifications arrive with publish responses from the server.
        Notification?.Invoke(this, new MonitoredItemNotificationEventArgs());
    }
}
