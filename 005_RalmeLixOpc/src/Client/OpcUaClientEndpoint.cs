/*
 * Connects as an OPC UA client that feeds the simulation's inputs from server values and writes
 * its outputs back. StartAsync snapshots the exposed input and output mappings, opens a secured
 * session, subscribes to each input's remote node, then reads every mapped node once and logs
 * which ones fail. Notification callbacks on OPC worker threads convert incoming values into a
 * cache keyed by value reference, which ReadInputs copies into the caller's list, while
 * PublishOutputs converts outputs and sends them in one batched write. Keep-alive results switch
 * the state between Running and Reconnecting, and StopAsync or DisposeAsync remove the
 * subscription before closing the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Opc.Ua;
using Opc.Ua.Client;
using Opc.Ua.Configuration;
using RalmeLix.Core.Enums;
using RalmeLix.Core.Models;
using RalmeLix.Core.Ports;

namespace RalmeLix.Opc.Client
{
    /// <summary>
    /// The expected call order is StartAsync, then ReadInputs and PublishOutputs once per step,
    /// then StopAsync or DisposeAsync. Three separate locks guard the connection state, the input
    /// cache and the mapping data, and no OPC service call is made while the cache lock is held.
    /// </summary>
    public sealed class OpcUaClientEndpoint : IOpcEndpoint, IAsyncDisposable
    {
        private readonly OpcEndpointOptions _options;
        private readonly Serilog.ILogger _log;

        // ---- observable state ----
        private OpcConnectionState _state;
        /// <summary>
        /// Null before connect and after Cleanup. Methods that use it copy it to a local first, so
        /// a concurrent Cleanup cannot null it partway through the method.
        /// </summary>
        private ISession? _session;
        private Subscription? _subscription;
        private string? _lastError;
        private DateTimeOffset? _startedAtUtc;
        /// <summary>
        /// Incremented atomically once per bad keep-alive and never reset in this class, so it
        /// counts bad keep-alives rather than completed reconnects.
        /// </summary>
        private int _reconnectCount;
        /// <summary>
        /// Set to the number of items CreateSubscription requested and zeroed by Cleanup.
        /// </summary>
        private int _monitoredItemCount;
        private string? _serverInfo;
        private string? _sessionId;

        private readonly object _stateGate = new();   // guards State

        // ---- change cache filled by OPC notification callbacks ----
        // Separate lock: notification callbacks run on OPC worker threads.
        // Never holds an OPC session call inside it.
        private readonly object _cacheGate = new();
        /// <summary>
        /// Maps value reference to an already converted value, and the newest notification wins.
        /// Neither StartAsync nor Cleanup clears it, so values from an earlier session stay until a
        /// new notification overwrites them.
        /// </summary>
        private readonly Dictionary<uint, object> _inputCache = new();

        // Mapping snapshot — replaced wholesale on (re)start, never mutated in place.
        private readonly object _signalGate = new();
        /// <summary>
        /// Only exposed Output-causality signals; the list is replaced by StartAsync, and readers
        /// copy it under _signalGate.
        /// </summary>
        private List<SignalMapping> _outputs = new();
        /// <summary>
        /// Only exposed Input-causality signals, used for the subscription and for validation.
        /// </summary>
        private List<SignalMapping> _inputs = new();
        // Outputs already warned about (no or an invalid NodeId) / that keep failing to write — one log per transition.
        private readonly HashSet<uint> _warnedMissingNode = new();
        /// <summary>
        /// Keyed by the NodeId string. An entry is added on the first bad write and removed on the
        /// first good one, which gives one log line per transition.
        /// </summary>
        private readonly HashSet<string> _writeBadNodes = new();

        public OpcUaClientEndpoint(OpcEndpointOptions options, Serilog.ILogger log)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            // Falls back to the global Serilog logger when none is given, and tags entries with
            // this class as the source context.
            _log = (log ?? Serilog.Log.Logger).ForContext<OpcUaClientEndpoint>();
        }

        public OpcRole Role => OpcRole.Client;

        public OpcConnectionState State
        {
            get { lock (_stateGate) return _state; }
        }

        public event EventHandler<OpcConnectionState>? StateChanged;

        /// <summary>
        /// The compare and assign run under the lock, but the event is raised outside it, so
        /// handlers may read State without deadlocking. Setting the same state twice raises
        /// nothing.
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
                _log.Debug("OPC client state -> {State}", newState);
                StateChanged?.Invoke(this, newState);
            }
        }

        /// <summary>
        /// The steps run in order: Starting, mapping snapshot, configuration and certificate,
        /// endpoint selection, session, subscription, validation, Running. Any exception closes
        /// what was opened, sets Faulted, records the message and is rethrown to the caller.
        /// </summary>
        public async Task StartAsync(IReadOnlyList<SignalMapping> signals, CancellationToken ct)
        {
            SetState(OpcConnectionState.Starting);

            try
            {
                // This throw is caught by the handler below like any other failure, so a missing
                // endpoint also ends in the Faulted state.
                if (string.IsNullOrWhiteSpace(_options.ClientEndpoint))
                    throw new InvalidOperationException(
                        "Client mode requires OpcEndpointOptions.ClientEndpoint.");

                // Keep our own copies.
                lock (_signalGate)
                {
                    _outputs = signals
                        .Where(s => s.Exposed && s.Causality == FmiCausality.Output)
                        .ToList();
                    _inputs = signals
                        .Where(s => s.Exposed && s.Causality == FmiCausality.Input)
                        .ToList();
                    // Clearing both sets lets missing-node and write-failure warnings be logged
                    // again after a restart.
                    _warnedMissingNode.Clear();
                    _writeBadNodes.Clear();
                }

                var config = BuildConfiguration();
                await config.Validate(ApplicationType.Client).ConfigureAwait(false);

                var appInstance = new ApplicationInstance
                {
                    ApplicationName = config.ApplicationName,
                    ApplicationType = ApplicationType.Client,
                    ApplicationConfiguration = config
                };
                // Loads the application certificate, or creates it, without prompting.
                await appInstance.CheckApplicationInstanceCertificate(
                    silent: true, minimumKeySize: 0).ConfigureAwait(false);

                // With useSecurity true, an endpoint that uses message security is chosen from
                // those the server offers.
                var endpointDescription = CoreClientUtils.SelectEndpoint(
                    _options.ClientEndpoint!, useSecurity: true);
                var endpointConfiguration = EndpointConfiguration.Create(config);
                var ep = new ConfiguredEndpoint(null, endpointDescription, endpointConfiguration);

                // Arguments are: no endpoint refresh before connecting, a 60,000 ms session
                // timeout, and an anonymous identity.
                var session = await Session.Create(
                    config,
                    ep,
                    false,
                    "RalmeLix",
                    60_000,
                    new UserIdentity(new AnonymousIdentityToken()),
                    null).ConfigureAwait(false);

                _session = session;
                // The handler is attached before the subscription exists, so keep-alive failures
                // during setup already change state; Cleanup detaches it.
                _session.KeepAlive += OnKeepAlive;

                // Falls back to the configured endpoint URL when the server description carries no
                // application name.
                _serverInfo = endpointDescription.Server?.ApplicationName?.Text
                              ?? _options.ClientEndpoint;
                _sessionId = _session.SessionId?.ToString();

                CreateSubscription();
                // Validation only logs problems, so unreadable nodes never stop the client from
                // reaching Running.
                ValidateMappedNodes();

                _startedAtUtc = DateTimeOffset.UtcNow;
                _lastError = null;
                _log.Information(
                    "OPC UA client connected to {Endpoint} (session {Session}, {Items} monitored item(s)).",
                    _options.ClientEndpoint, _sessionId, _monitoredItemCount);

                SetState(OpcConnectionState.Running);
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                _log.Error(ex, "Failed to connect OPC UA client to {Endpoint}.", _options.ClientEndpoint);
                // A session opened before the failure is closed and its keep-alive handler detached.
                Cleanup();
                SetState(OpcConnectionState.Faulted);
                throw;
            }
        }

        /// <summary>
        /// The inputs are copied under the lock so that no OPC call runs while _signalGate is held.
        /// </summary>
        private void CreateSubscription()
        {
            if (_session is null) return;

            List<SignalMapping> inputs;
            lock (_signalGate)
                inputs = _inputs.ToList();

            // Under the OPC UA rules, the server sends a keep-alive after KeepAliveCount idle
            // publishing intervals and drops the subscription after LifetimeCount intervals
            // without publish requests. At a 100 ms interval that is 1 s and 10 s.
            var subscription = new Subscription(_session.DefaultSubscription)
            {
                DisplayName = "RalmeLix-Inputs",
                PublishingInterval = (int)_options.PublishingIntervalMs,
                PublishingEnabled = true,
                KeepAliveCount = 10,
                LifetimeCount = 100,
                MaxNotificationsPerPublish = 1000,
                Priority = 0
            };

            _session.AddSubscription(subscription);
            // The subscription must exist on the server before items can be added to it below.
            subscription.Create();

            var added = new List<MonitoredItem>();
            foreach (var mapping in inputs)
            {
                // An input with no node is skipped and keeps whatever value ReadInputs finds for
                // it; the warning repeats on every start.
                if (string.IsNullOrWhiteSpace(mapping.RemoteNodeId))
                {
                    _log.Warning(
                        "Input signal {Name} (vr {Vr}) has no RemoteNodeId; skipped in client mode.",
                        mapping.Name, mapping.ValueReference);
                    continue;
                }

                // QueueSize 1 with DiscardOldest keeps only the newest sample. Handle carries the
                // mapping so the callback can find the value reference without a lookup. A
                // malformed RemoteNodeId makes NodeId.Parse throw here, which fails the whole
                // start and closes the session again.
                var item = new MonitoredItem(subscription.DefaultItem)
                {
                    DisplayName = mapping.Name,
                    StartNodeId = NodeId.Parse(mapping.RemoteNodeId!),
                    AttributeId = Attributes.Value,
                    MonitoringMode = MonitoringMode.Reporting,
                    SamplingInterval = (int)_options.PublishingIntervalMs,
                    QueueSize = 1,
                    DiscardOldest = true,
                    Handle = mapping
                };
                item.Notification += OnMonitoredItemNotification;
                added.Add(item);
            }

            subscription.AddItems(added);
            // ApplyChanges creates the queued monitored items on the server in one request.
            subscription.ApplyChanges();

            _subscription = subscription;
            // Counts the items requested, not those the server accepted.
            _monitoredItemCount = added.Count;
        }

        // Read the mapped RemoteNodeIds once at connect and verify they resolve — catches a
        // wrong node mapping at startup instead of silently.
        private void ValidateMappedNodes()
        {
            var session = _session;
            if (session is null) return;

            List<SignalMapping> mapped;
            lock (_signalGate)
                mapped = _inputs.Concat(_outputs).Where(s => !string.IsNullOrWhiteSpace(s.RemoteNodeId)).ToList();
            if (mapped.Count == 0) return;

            var bad = new List<string>();
            var toRead = new List<SignalMapping>();
            var nodesToRead = new ReadValueIdCollection();
            foreach (var m in mapped)
            {
                NodeId? nodeId = null;
                // A parse failure is recorded as bad instead of aborting, so the other nodes are
                // still read.
                try { nodeId = NodeId.Parse(m.RemoteNodeId); } catch { }
                if (nodeId is null) { bad.Add($"{m.Name} ({m.RemoteNodeId})"); continue; }
                toRead.Add(m);
                nodesToRead.Add(new ReadValueId { NodeId = nodeId, AttributeId = Attributes.Value });
            }

            try
            {
                if (nodesToRead.Count > 0)
                {
                    // Results come back in request order. toRead parallels nodesToRead, so for
                    // three mappings with one unparseable, results[0] and results[1] match
                    // toRead[0] and toRead[1].
                    session.Read(null, 0, TimestampsToReturn.Neither, nodesToRead,
                        out var results, out _);
                    for (int i = 0; i < results.Count && i < toRead.Count; i++)
                        if (results[i] is null || StatusCode.IsBad(results[i].StatusCode))
                            bad.Add($"{toRead[i].Name} ({toRead[i].RemoteNodeId})");
                }

                if (bad.Count == 0)
                    _log.Information("OPC client: all {Count} mapped node(s) validated OK.", mapped.Count);
                else
                    _log.Warning("OPC client: {Bad} of {Total} mapped node(s) invalid/unreadable: {Nodes}",
                        bad.Count, mapped.Count, string.Join(", ", bad));
            }
            catch (Exception ex)
            {
                _log.Warning(ex, "OPC client: node validation read failed.");
            }
        }

        /// <summary>
        /// Runs on OPC worker threads. All queued values are drained and converted in turn, so the
        /// cache ends with the newest one. Exceptions are caught so that a conversion error never
        /// reaches the client library's thread.
        /// </summary>
        private void OnMonitoredItemNotification(MonitoredItem monitoredItem, MonitoredItemNotificationEventArgs e)
        {
            try
            {
                // Items whose handle is not a mapping are ignored.
                if (monitoredItem.Handle is not SignalMapping mapping) return;
                foreach (var raw in monitoredItem.DequeueValues())
                {
                    var value = Mapping.OpcTypeConverter.ToFmuValue(
                        raw.Value, mapping.FmiType, mapping.OpcType, _log);
                    lock (_cacheGate)
                    {
                        _inputCache[mapping.ValueReference] = value;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Warning(ex, "Error processing monitored item notification for {Name}.", monitoredItem.DisplayName);
            }
        }

        /// <summary>
        /// A bad status marks Reconnecting and counts it. A good status changes state only when it
        /// was Reconnecting, so Starting, Faulted or Stopped are not overridden. No reconnect call
        /// is made here.
        /// </summary>
        private void OnKeepAlive(ISession session, KeepAliveEventArgs e)
        {
            if (ServiceResult.IsBad(e.Status))
            {
                Interlocked.Increment(ref _reconnectCount);
                _lastError = e.Status?.ToString();
                _log.Warning("OPC client keep-alive bad: {Status}. Marking Reconnecting.", e.Status);
                SetState(OpcConnectionState.Reconnecting);
            }
            else if (State == OpcConnectionState.Reconnecting)
            {
                _log.Information("OPC client keep-alive recovered. Marking Running.");
                SetState(OpcConnectionState.Running);
            }
        }

        // Write failures are caught and logged. Bad writes are logged at the transition only
        // (first failure per node / recovery) so a failing node does not flood the log.
        public void PublishOutputs(IReadOnlyList<SignalValue> outputs)
        {
            // Nothing is written before connect, after Cleanup, or for an empty batch.
            var session = _session;
            if (session is null || outputs.Count == 0) return;

            Dictionary<uint, SignalMapping> outputsByVr;
            // A fresh lookup by value reference is built from the current snapshot on every call.
            lock (_signalGate)
                outputsByVr = _outputs.ToDictionary(s => s.ValueReference);

            var nodesToWrite = new WriteValueCollection();

            foreach (var sv in outputs)
            {
                // Values with no exposed output mapping are dropped without logging.
                if (!outputsByVr.TryGetValue(sv.ValueReference, out var mapping)) continue;
                if (string.IsNullOrWhiteSpace(mapping.RemoteNodeId))
                {
                    lock (_signalGate)
                        if (_warnedMissingNode.Add(mapping.ValueReference))
                            _log.Warning(
                                "Output signal {Name} (vr {Vr}) has no RemoteNodeId; not written until one is assigned.",
                                mapping.Name, mapping.ValueReference);
                    continue;
                }

                // A malformed node id is logged once and skipped, like a missing one, so the other
                // outputs are still written.
                NodeId nodeId;
                try { nodeId = NodeId.Parse(mapping.RemoteNodeId); }
                catch (Exception ex)
                {
                    lock (_signalGate)
                        if (_warnedMissingNode.Add(mapping.ValueReference))
                            _log.Warning(ex, "Output signal {Name} (vr {Vr}) has an invalid RemoteNodeId {NodeId}; not written.",
                                mapping.Name, mapping.ValueReference, mapping.RemoteNodeId);
                    continue;
                }

                var opcValue = Mapping.OpcTypeConverter.ToOpcValue(
                    sv.Value, mapping.FmiType, mapping.OpcType, _log);
                // One WriteValue per mapped output; all of them go to the server in a single Write
                // call.
                nodesToWrite.Add(new WriteValue
                {
                    NodeId = nodeId,
                    AttributeId = Attributes.Value,
                    Value = new DataValue(new Variant(opcValue))
                });
            }

            if (nodesToWrite.Count == 0)
                return;

            try
            {
                // Results match nodesToWrite by position, so index i identifies the node written.
                session.Write(null, nodesToWrite, out var results, out _);
                for (int i = 0; i < results.Count; i++)
                {
                    var nodeStr = nodesToWrite[i].NodeId?.ToString() ?? string.Empty;
                    if (StatusCode.IsBad(results[i]))
                    {
                        lock (_signalGate)
                            if (_writeBadNodes.Add(nodeStr))
                                _log.Warning("OPC write to {NodeId} failing: {Status}", nodeStr, results[i]);
                        // Overwritten for each bad result, so it keeps the last failure in the
                        // batch.
                        _lastError = results[i].ToString();
                    }
                    else
                    {
                        lock (_signalGate)
                            if (_writeBadNodes.Remove(nodeStr))
                                _log.Information("OPC write to {NodeId} recovered.", nodeStr);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed batch leaves _writeBadNodes unchanged, so per-node recovery is logged
                // only after a later batch succeeds.
                _lastError = ex.Message;
                _log.Warning(ex, "OPC client write batch failed.");
            }
        }

        /// <summary>
        /// Updates the caller's SignalValue objects in place. The cache lock is held for the whole
        /// loop, so notifications wait until every input has been copied.
        /// </summary>
        public void ReadInputs(IList<SignalValue> inputs)
        {
            // Notifications fill _inputCache; anything not yet notified keeps its current value.
            lock (_cacheGate)
            {
                foreach (var v in inputs)
                {
                    if (_inputCache.TryGetValue(v.ValueReference, out var cached))
                        v.Value = cached;
                }
            }
        }

        /// <summary>
        /// Sampling interval is reported as the publishing interval because the monitored items use
        /// the same value. Fields other than State are read without a lock.
        /// </summary>
        public OpcDiagnostics GetDiagnostics() => new OpcDiagnostics
        {
            Role = OpcRole.Client,
            State = State,
            Endpoint = _options.ClientEndpoint,
            ServerInfo = _serverInfo,
            SessionId = _sessionId,
            PublishingIntervalMs = _options.PublishingIntervalMs,
            SamplingIntervalMs = _options.PublishingIntervalMs,
            MonitoredItemCount = _monitoredItemCount,
            ReconnectCount = _reconnectCount,
            StartedAtUtc = _startedAtUtc,
            LastError = _lastError
        };

        /// <summary>
        /// Teardown is synchronous; the returned task is already complete.
        /// </summary>
        public Task StopAsync(CancellationToken ct)
        {
            Cleanup();
            SetState(OpcConnectionState.Stopped);
            _log.Information("OPC UA client stopped.");
            return Task.CompletedTask;
        }

        /// <summary>
        /// The subscription is deleted before the session closes because deleting it needs the
        /// session. Each step has its own try block, so the session still closes if the delete
        /// fails. The null checks make repeated calls harmless.
        /// </summary>
        private void Cleanup()
        {
            try
            {
                if (_subscription is not null)
                {
                    _subscription.Delete(true);
                    _session?.RemoveSubscription(_subscription);
                    _subscription = null;
                }
            }
            catch (Exception ex) { _log.Warning(ex, "Error deleting OPC subscription."); }

            try
            {
                if (_session is not null)
                {
                    // Detaching first stops keep-alive callbacks from changing state once teardown
                    // has begun.
                    _session.KeepAlive -= OnKeepAlive;
                    _session.Close();
                    _session.Dispose();
                    _session = null;
                }
            }
            catch (Exception ex) { _log.Warning(ex, "Error closing OPC session."); }

            _monitoredItemCount = 0;
        }

        /// <summary>
        /// Same teardown as StopAsync, minus the stop log line.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            Cleanup();
            SetState(OpcConnectionState.Stopped);
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Untrusted server certificates are not auto-accepted, so the server's certificate must
        /// already be in the trusted peer store. Service calls time out after 15 s, and the 60 s
        /// default session timeout matches the value passed to Session.Create.
        /// </summary>
        private ApplicationConfiguration BuildConfiguration()
        {
            return new ApplicationConfiguration
            {
                ApplicationName = "Nornemex Virtual Plant Client",
                ApplicationUri = "urn:nornemex:virtualplant:client",
                ApplicationType = ApplicationType.Client,
                SecurityConfiguration = new SecurityConfiguration
                {
                    AutoAcceptUntrustedCertificates = false,
                    RejectSHA1SignedCertificates = false,
                    AddAppCertToTrustedStore = true,
                    ApplicationCertificate = new CertificateIdentifier
                    {
                        StoreType = "Directory",
                        StorePath = "%CommonApplicationData%/NornemexVirtualPlant/pki/own",
                        SubjectName = "CN=Nornemex Virtual Plant Client, O=Nornemex, DC=localhost"
                    },
                    TrustedIssuerCertificates = new CertificateTrustList
                    {
                        StoreType = "Directory",
                        StorePath = "%CommonApplicationData%/NornemexVirtualPlant/pki/issuer"
                    },
                    TrustedPeerCertificates = new CertificateTrustList
                    {
                        StoreType = "Directory",
                        StorePath = "%CommonApplicationData%/NornemexVirtualPlant/pki/trusted"
                    },
                    RejectedCertificateStore = new CertificateStoreIdentifier
                    {
                        StoreType = "Directory",
                        StorePath = "%CommonApplicationData%/NornemexVirtualPlant/pki/rejected"
                    }
                },
                TransportConfigurations = new TransportConfigurationCollection(),
                TransportQuotas = new TransportQuotas { OperationTimeout = 15000 },
                ClientConfiguration = new ClientConfiguration { DefaultSessionTimeout = 60000 },
                TraceConfiguration = new TraceConfiguration()
            };
        }
    }
}
