/*
 * Hosts an OPC UA server with no message security and anonymous logins, through which the engine
 * exchanges signal values. StartAsync builds the configuration, prepares the instance certificate
 * and starts an application instance around the nested HvpServer. The SDK then calls its
 * CreateMasterNodeManager, which creates the HvpNodeManager and hands it back through a callback
 * that stores it in _nodeManager. PublishOutputs and ReadInputs route through that node manager
 * and do nothing while it is null, as before start and after StopAsync. State moves to Starting
 * and then Running or Faulted, and to Stopped on stop, raising StateChanged only when the value
 * actually changes.
 */
using RalmeLix.Core.Enums;
using RalmeLix.Core.Models;
using RalmeLix.Core.Ports;
using RalmeLix.Opc.Mapping;
using Opc.Ua;
using Opc.Ua.Configuration;
using Opc.Ua.Server;
using Serilog;
using ILogger = Serilog.ILogger;

namespace RalmeLix.Opc.Server;

/// <summary>
/// The IEC-61499 OPC UA <b>server</b> endpoint. The engine, per cycle and only when
/// playing: pushes output-FMU outputs to this server and reads input-FMU inputs from it. All node access remains in this OPC layer.
/// </summary>
public sealed class OpcUaServerEndpoint : IOpcEndpoint, IAsyncDisposable
{
    private readonly OpcEndpointOptions _options;
    private readonly ILogger _log;

    /// <summary>
    /// Only this field is guarded by _stateGate; the others are written without it.
    /// </summary>
    private OpcConnectionState _state = OpcConnectionState.Stopped;
    private ApplicationInstance? _application;
    private HvpServer? _server;
    private HvpNodeManager? _nodeManager;
    private string? _lastError;
    private DateTimeOffset? _startedAtUtc;
    /// <summary>
    /// Snapshot taken once at startup, so GetDiagnostics can report it without touching the node
    /// manager.
    /// </summary>
    private int _exposedNodeCount;

    private readonly object _stateGate = new();

    public OpcUaServerEndpoint(OpcEndpointOptions options, ILogger log)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _log = (log ?? Log.Logger).ForContext<OpcUaServerEndpoint>();
    }

    public OpcRole Role => OpcRole.Server;

    public OpcConnectionState State
    {
        get
        {
            lock (_stateGate) return _state;
        }
    }

    public event EventHandler<OpcConnectionState>? StateChanged;

    /// <summary>
    /// Compare and assign happen under the lock, but the event is raised after the lock is
    /// released, so handlers that read State do not run inside it; setting the same state again
    /// raises nothing.
    /// </summary>
    private void SetState(OpcConnectionState newState)
    {
        bool changed;
        lock (_stateGate)
        {
            changed = _state != newState;
            _state = newState;
        }

        if (changed)
        {
            _log.Debug("OPC server state -> {State}", newState);
            StateChanged?.Invoke(this, newState);
        }
    }

    public async Task StartAsync(IReadOnlyList<SignalMapping> signals, CancellationToken ct)
    {
        SetState(OpcConnectionState.Starting);
        try
        {
            // Only exposed signals reach the server, so the node manager's mapping table holds no
            // unexposed entries here.
            var exposed = signals.Where(s => s.Exposed).ToList();

            var config = BuildConfiguration();
            // An invalid configuration throws here, and the catch below reports the endpoint as
            // Faulted.
            await config.Validate(ApplicationType.Server).ConfigureAwait(false);

            // Local, no-security endpoint: a client certificate that is only untrusted is
            // accepted as the configuration allows; an invalid one (expired, bad signature) is not.
            config.CertificateValidator.CertificateValidation += (_, e) =>
                e.Accept = config.SecurityConfiguration?.AutoAcceptUntrustedCertificates == true
                           && e.Error.StatusCode.Code == StatusCodes.BadCertificateUntrusted;

            _application = new ApplicationInstance
            {
                ApplicationName = config.ApplicationName,
                ApplicationType = ApplicationType.Server,
                ApplicationConfiguration = config
            };

            // Creates/loads the (auto-generated, untrusted) instance certificate; tolerated here.
            if (!await _application.CheckApplicationInstanceCertificate(true, 0).ConfigureAwait(false))
            {
                // A false result becomes an exception so that the catch marks the endpoint
                // Faulted.
                throw new InvalidOperationException("Application instance certificate could not be created/validated.");
            }

            // The callback stores the node manager when the SDK builds it inside Start below, so
            // _nodeManager is set once Start returns.
            _server = new HvpServer(_options.NamespaceUri, exposed, _log, nm => _nodeManager = nm);

            // Opens the listener on the base address; a port conflict surfaces here as an
            // exception handled in the catch.
            await _application.Start(_server).ConfigureAwait(false);

            // Falls back to 0 if the callback never ran.
            _exposedNodeCount = _nodeManager?.ExposedNodeCount ?? 0;
            _startedAtUtc = DateTimeOffset.UtcNow;
            // Clears an error left by an earlier failed start or stop.
            _lastError = null;

            _log.Information("OPC UA server started at {Endpoint} (namespace {Ns}, {Count} node(s)).",
                _options.ServerEndpoint, _options.NamespaceUri, _exposedNodeCount);

            SetState(OpcConnectionState.Running);
        }
        catch (Exception ex)
        {
            // Faulted is set before rethrowing so StateChanged listeners see the failure even if
            // the caller drops the exception.
            _lastError = ex.Message;
            _log.Error(ex, "Failed to start OPC UA server at {Endpoint}.", _options.ServerEndpoint);
            SetState(OpcConnectionState.Faulted);

            var message = ex.Message ?? string.Empty;
            // Case-insensitive keyword match, e.g. a message containing "Socket" matches "socket";
            // the exception is then wrapped with port guidance, keeping the original as the inner
            // exception.
            if (message.Contains("listener", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("socket", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("address", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Could not open the OPC UA server on '{_options.ServerEndpoint}'. " +
                    "The port is most likely already in use (commonly by an OPC UA Local Discovery Server on port 4840, " +
                    "or by another running instance of this app). Pick a different port in the Server endpoint field " +
                    "(e.g. opc.tcp://localhost:4841) or stop the conflicting service.", ex);
            }

            // Any other failure is rethrown with its stack trace intact.
            throw;
        }
    }

    public Task StopAsync(CancellationToken ct)
    {
        try
        {
            // The null-conditional makes this a no-op when the server never started.
            _server?.Stop();
        }
        catch (Exception ex)
        {
            _lastError = ex.Message;
            _log.Warning(ex, "Error while stopping OPC UA server.");
        }
        finally
        {
            // Cleared even when Stop throws, so later publish and read calls become no-ops and a
            // new StartAsync begins from empty fields.
            _server = null;
            _nodeManager = null;
            _application = null;
            SetState(OpcConnectionState.Stopped);
            _log.Information("OPC UA server stopped.");
        }
        return Task.CompletedTask;
    }

    public void PublishOutputs(IReadOnlyList<SignalValue> outputs)
    {
        // A local copy keeps the loop on one instance even if StopAsync clears the field
        // meanwhile.
        var nm = _nodeManager;
        if (nm is null) return;

        foreach (var o in outputs)
        {
            // UpdateOutput ignores value references that have no node.
            nm.UpdateOutput(o.ValueReference, o.Value);
        }
    }

    public void ReadInputs(IList<SignalValue> inputs)
    {
        var nm = _nodeManager;
        if (nm is null) return;

        foreach (var i in inputs)
        {
            // Items whose value reference has no node keep their current Value; matching items are
            // updated in place in the caller's list.
            if (nm.TryReadInput(i.ValueReference, out var opcValue))
            {
                // Double is the fallback OPC type when no mapping is found.
                var opcType = nm.TryGetMapping(i.ValueReference, out var m) && m is not null
                    ? m.OpcType
                    : OpcDataType.Double;
                i.Value = OpcTypeConverter.ToFmuValue(opcValue, i.FmiType, opcType, _log);
            }
        }
    }

    public OpcDiagnostics GetDiagnostics()
    {
        // State goes through the locked getter; the other values are plain reads of startup
        // snapshots.
        var d = new OpcDiagnostics
        {
            Role = OpcRole.Server,
            State = State,
            Endpoint = _options.ServerEndpoint,
            NamespaceUri = _options.NamespaceUri,
            ExposedNodeCount = _exposedNodeCount,
            StartedAtUtc = _startedAtUtc,
            LastError = _lastError
        };

        // Best-effort client session discovery (ServerBase.CurrentInstance is populated while running).
        try
        {
            // A null anywhere in the chain, e.g. when not running, leaves the connected-client
            // fields at their defaults.
            var sessions = _server?.CurrentInstance?.SessionManager?.GetSessions();
            if (sessions is not null)
            {
                d.ConnectedClientCount = sessions.Count;
                // Each client is labelled by session name, else by session id text, else by the
                // literal "session".
                d.ConnectedClients = sessions.Select(s => s.SessionDiagnostics?.SessionName ?? s.Id?.ToString() ?? "session").ToList();
            }
        }
        catch
        {
            // Diagnostics must never throw into the engine.
        }

        return d;
    }

    public async ValueTask DisposeAsync()
    {
        // Disposal is just a stop; after an earlier stop the state is already Stopped, so no
        // second StateChanged is raised.
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
    }

    private ApplicationConfiguration BuildConfiguration()
    {
        // The %CommonApplicationData% store paths are expanded by the SDK; the own store holds the
        // instance certificate that CheckApplicationInstanceCertificate creates or loads, and
        // AutoAcceptUntrustedCertificates is the flag the validation handler in StartAsync checks.
        return new ApplicationConfiguration
        {
            ApplicationName = "Nornemex Virtual Plant",
            ApplicationUri = "urn:nornemex:virtualplant:server",
            ApplicationType = ApplicationType.Server,
            SecurityConfiguration = new SecurityConfiguration
            {
                AutoAcceptUntrustedCertificates = true,
                RejectSHA1SignedCertificates = false,
                AddAppCertToTrustedStore = true,
                ApplicationCertificate = new CertificateIdentifier
                {
                    StoreType = "Directory",
                    StorePath = "%CommonApplicationData%/NornemexVirtualPlant/pki/own",
                    SubjectName = "CN=Nornemex Virtual Plant, O=Nornemex, DC=localhost"
                },
                TrustedIssuerCertificates = new CertificateTrustList { StoreType = "Directory", StorePath = "%CommonApplicationData%/NornemexVirtualPlant/pki/issuer" },
                TrustedPeerCertificates = new CertificateTrustList { StoreType = "Directory", StorePath = "%CommonApplicationData%/NornemexVirtualPlant/pki/trusted" },
                RejectedCertificateStore = new CertificateStoreIdentifier { StoreType = "Directory", StorePath = "%CommonApplicationData%/NornemexVirtualPlant/pki/rejected" }
            },
            TransportConfigurations = new TransportConfigurationCollection(),
            TransportQuotas = new TransportQuotas { OperationTimeout = 15000 },
            ServerConfiguration = new ServerConfiguration
            {
                BaseAddresses = { _options.ServerEndpoint },
                SecurityPolicies = new ServerSecurityPolicyCollection
                {
                    new ServerSecurityPolicy
                    {
                        // The single policy uses no signing or encryption, and together with the
                        // anonymous token policy below, clients connect without credentials.
                        SecurityMode = MessageSecurityMode.None,
                        SecurityPolicyUri = SecurityPolicies.None
                    }
                },
                UserTokenPolicies = new UserTokenPolicyCollection { new UserTokenPolicy(UserTokenType.Anonymous) },
                DiagnosticsEnabled = true,
                MaxSessionCount = 100,
                MinSessionTimeout = 10000,
                MaxSessionTimeout = 3600000,
                MaxBrowseContinuationPoints = 10,
                MaxQueryContinuationPoints = 10,
                MaxHistoryContinuationPoints = 100,
                MaxRequestAge = 600000,
                MinPublishingInterval = 100,
                MaxPublishingInterval = 3600000,
                PublishingResolution = 50
            },
            TraceConfiguration = new TraceConfiguration()
        };
    }

    /// <summary>
    /// Concrete <see cref="StandardServer"/> that wires in our node manager.
    /// </summary>
    private sealed class HvpServer : StandardServer
    {
        private readonly string _namespaceUri;
        private readonly IReadOnlyList<SignalMapping> _signals;
        private readonly ILogger _log;
        /// <summary>
        /// Called from CreateMasterNodeManager to hand the new node manager back to the endpoint.
        /// </summary>
        private readonly Action<HvpNodeManager> _onCreated;

        public HvpServer(string namespaceUri, IReadOnlyList<SignalMapping> signals, ILogger log, Action<HvpNodeManager> onCreated)
        {
            _namespaceUri = namespaceUri;
            _signals = signals;
            _log = log;
            _onCreated = onCreated;
        }

        /// <summary>
        /// The SDK calls this during startup, and the signal nodes are then built through
        /// HvpNodeManager.CreateAddressSpace.
        /// </summary>
        protected override MasterNodeManager CreateMasterNodeManager(IServerInternal server,
                                                                     ApplicationConfiguration configuration)
        {
            var nodeManager = new HvpNodeManager(server, configuration, _namespaceUri, _signals, _log);
            // The callback runs before the MasterNodeManager exists; the endpoint only stores the
            // reference at this point.
            _onCreated(nodeManager);

            var nodeManagers = new INodeManager[] { nodeManager };
            // The array lists HvpNodeManager as the only custom node manager, so all signal nodes
            // live in its namespace.
            return new MasterNodeManager(server, configuration, null, nodeManagers);
        }
    }
}
