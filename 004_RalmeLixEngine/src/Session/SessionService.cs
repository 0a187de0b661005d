/*
 * Coordinates one simulation session: loading a model into a new instance, starting, pausing,
 * resuming and resetting the fixed-step loop, and running an OPC endpoint with a periodic exchange
 * task. The two loops meet only through the shared signal table. The step loop reads inputs from
 * it and writes outputs to it, while the exchange task publishes outputs to the endpoint and
 * writes received inputs back. A model must be loaded before a simulation starts, and every state
 * change raises StateChanged.
 */
using System.Globalization;
using RalmeLix.Core.Enums;
using RalmeLix.Core.Models;
using RalmeLix.Core.Ports;
using RalmeLix.Engine.Simulation;
using Serilog;

namespace RalmeLix.Engine.Session;

/// <summary>
/// Owns the session lifecycle: FMU instantiation, the fixed-step master loop and the OPC data
/// exchange loop.
/// </summary>
public sealed class SessionService : IAsyncDisposable, IDisposable
{
    private readonly IFmuLoader _fmuLoader;
    private readonly IOpcEndpointFactory _opcFactory;
    private readonly ILogger _log;

    private IFmuInstance? _fmu;
    private SimulationLoop? _loop;
    private IOpcEndpoint? _opc;
    private CancellationTokenSource? _exchangeCts;
    private Task? _exchangeTask;

    /// <summary>
    /// Instantiate is called once per loaded instance, and later fresh starts call Reset instead;
    /// the flag is cleared only when the instance is disposed.
    /// </summary>
    private bool _fmuInstantiated;
    private bool _simInitialized;

    private readonly SignalTable _table = new();
    private readonly SimulationStatistics _stats = new();
    private readonly List<SignalMapping> _signals = [];
    private double _speedFactor = 1.0;

    public SessionService(IFmuLoader fmuLoader, IOpcEndpointFactory opcFactory, ILogger log)
    {
        _fmuLoader = fmuLoader;
        _opcFactory = opcFactory;
        _log = log.ForContext<SessionService>();
    }

    public FmuMeta? Meta { get; private set; }

    public IReadOnlyList<SignalMapping> Signals => _signals;
    public SimulationStatistics Statistics => _stats;

    public bool IsSimulationRunning => _loop?.IsRunning == true;
    public bool CanResumeSimulation => _simInitialized && _loop?.IsRunning != true;
    public bool IsOpcRunning => _opc is not null;
    public OpcConnectionState OpcState => _opc?.State ?? OpcConnectionState.Stopped;

    public event EventHandler? StateChanged;
    public event EventHandler<OpcConnectionState>? OpcStateChanged;

    public double SpeedFactor
    {
        get => _speedFactor;
        set
        {
            // Non-positive values fall back to 1.0, and the value reaches a live loop at once;
            // otherwise it is used at the next start or resume.
            _speedFactor = value <= 0 ? 1.0 : value;
            if (_loop is not null) _loop.SpeedFactor = _speedFactor;
        }
    }

    /// <summary>Loads the FMU, builds a fresh instance and publishes the default signal set.</summary>
    public FmuMeta LoadFmu(string fmuPath, bool exposeParameters = false)
    {
        // The loop thread uses the instance while running, so OPC and the loop are stopped and the
        // instance terminated before it is disposed and replaced.
        StopInternal();
        DisposeFmu();

        _log.Information("Loading FMU {Path}", fmuPath);
        _fmu = _fmuLoader.Load(fmuPath);
        Meta = _fmu.Meta;
        // Reconfiguring resets every table value to the new model's start values and rebuilds the
        // input and output lists.
        _table.Configure(Meta.Variables);

        _signals.Clear();
        _signals.AddRange(BuildDefaultSignals(Meta, exposeParameters));
        RaiseState();
        return Meta;
    }

    public void SetSignals(IEnumerable<SignalMapping> signals)
    {
        // Only replaces the list; a running OPC endpoint and its exchange task keep the signals
        // chosen when OPC started.
        _signals.Clear();
        _signals.AddRange(signals);
        RaiseState();
    }

    /// <summary>Starts (or resumes) the master loop with the FMU's DefaultExperiment unless overridden.</summary>
    public void StartSimulation(double stepSize, bool resume)
    {
        if (_fmu is null || Meta is null) throw new InvalidOperationException("No FMU loaded");
        if (IsSimulationRunning) return;

        // Resume continues the paused loop at its simulated time without reinitializing the
        // instance; this path is taken only when requested and a prior start exists.
        if (resume && _simInitialized && _loop is not null)
        {
            _loop.SpeedFactor = _speedFactor;
            _loop.Resume();
            RaiseState();
            return;
        }

        var start = Meta.DefaultExperiment?.StartTime ?? 0.0;
        var tolerance = Meta.DefaultExperiment?.Tolerance;
        // A positive argument wins, then the model's default experiment step, then 0.01 s; for
        // example, 0 with a default step of 0.002 gives 0.002.
        var dt = stepSize > 0 ? stepSize : Meta.DefaultExperiment?.StepSize ?? 0.01;

        if (!_fmuInstantiated)
        {
            _fmu.Instantiate();
            _fmuInstantiated = true;
        }
        else
        {
            _fmu.Reset();
        }

        // Start values are applied inside initialization mode. The loop then pushes the table's
        // input values before its first step, so for inputs those table values take over.
        _fmu.SetupExperiment(start, null, tolerance);
        _fmu.EnterInitializationMode();
        ApplyInitialValues();
        _fmu.ExitInitializationMode();

        _loop = new SimulationLoop(_fmu, _table, _stats, _log);
        _loop.Start(start, dt, _speedFactor);
        _simInitialized = true;
        _log.Information("Simulation started (dt={Dt}s)", dt);
        RaiseState();
    }

    public void PauseSimulation()
    {
        // Stops the thread but keeps the loop and the instance state, so a later start with resume
        // continues from the same simulated time.
        _loop?.Stop();
        RaiseState();
    }

    public void StopAndResetSimulation()
    {
        _loop?.Stop();
        _loop?.Dispose();
        _loop = null;
        try
        {
            // Termination failures are logged rather than thrown, so the session still reaches a
            // reset state; the next start resets the instance instead of instantiating it again.
            _fmu?.Terminate();
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Error terminating FMU");
        }
        _simInitialized = false;
        RaiseState();
    }

    public async Task StartOpcAsync(OpcEndpointOptions opcOptions, CancellationToken ct = default)
    {
        // Starting twice does nothing; only exposed signals are served, and that set is fixed for
        // this endpoint's lifetime.
        if (_opc is not null) return;

        var exposed = _signals.Where(s => s.Exposed).ToList();
        var endpoint = _opcFactory.Create(opcOptions);
        // The handler is subscribed before StartAsync, so state changes during startup are
        // forwarded. On failure the handler is removed, the endpoint disposed and the exception
        // rethrown, and no endpoint is recorded.
        endpoint.StateChanged += OnOpcStateChanged;
        try
        {
            await endpoint.StartAsync(exposed, ct).ConfigureAwait(false);
        }
        catch
        {
            endpoint.StateChanged -= OnOpcStateChanged;
            try { await endpoint.DisposeAsync().ConfigureAwait(false); } catch { /* ignore */ }
            throw;
        }
        _opc = endpoint;
        StartExchangeLoop(exposed, opcOptions.PublishingIntervalMs);
        _log.Information("OPC started (role={Role})", opcOptions.Role);
        RaiseState();
    }

    public void StopOpc()
    {
        // The exchange task stops first so it no longer calls the endpoint being shut down; errors
        // in the blocking stop and dispose are logged, and the endpoint is dropped anyway.
        StopExchangeLoop();
        if (_opc is not null)
        {
            try
            {
                _opc.StateChanged -= OnOpcStateChanged;
                _opc.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
                _opc.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _log.Warning(ex, "Error while stopping OPC endpoint");
            }
            _opc = null;
        }
        RaiseState();
    }

    /// <summary>Snapshot of current signal values from the live simulation.</summary>
    public IReadOnlyDictionary<uint, object?> ReadLiveValues() => _table.Snapshot();

    public OpcDiagnostics? GetOpcDiagnostics() => _opc?.GetDiagnostics();

    // -- OPC exchange loop ----------------------------------------------------------------------

    private void StartExchangeLoop(IReadOnlyList<SignalMapping> exposed, double intervalMs)
    {
        // Exposed parameters fall into neither list, so they are not exchanged; a non-positive
        // interval falls back to 50 ms.
        var outputs = exposed.Where(s => s.Causality == FmiCausality.Output).ToList();
        var inputs = exposed.Where(s => s.Causality == FmiCausality.Input).ToList();
        var period = TimeSpan.FromMilliseconds(intervalMs <= 0 ? 50 : intervalMs);

        _exchangeCts = new CancellationTokenSource();
        var ct = _exchangeCts.Token;

        _exchangeTask = Task.Run(async () =>
        {
            var outBuffer = outputs.Select(s => new SignalValue(s.ValueReference, s.FmiType, null)).ToList();
            var inBuffer = inputs.Select(s => new SignalValue(s.ValueReference, s.FmiType, null)).ToList();
            var failing = false;
            using var timer = new PeriodicTimer(period);
            try
            {
                while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                {
                    // The field is read once per tick, so a concurrent StopOpc clearing it cannot
                    // change the endpoint between publishing and reading.
                    var opc = _opc;
                    if (opc is null) continue;

                    // A tick whose endpoint call throws is logged once per run of failures, and the
                    // next tick tries again.
                    try
                    {
                        if (outBuffer.Count > 0)
                        {
                            foreach (var sv in outBuffer)
                                sv.Value = _table.Get(sv.ValueReference);
                            opc.PublishOutputs(outBuffer);
                            _stats.OpcWriteCount++;
                        }

                        if (inBuffer.Count > 0)
                        {
                            opc.ReadInputs(inBuffer);
                            // Inputs the endpoint left null keep their previous table value; the
                            // counters count ticks, not signals.
                            foreach (var sv in inBuffer)
                                if (sv.Value is not null) _table.Set(sv.ValueReference, sv.Value);
                            _stats.OpcReadCount++;
                        }
                        failing = false;
                    }
                    catch (Exception ex)
                    {
                        if (!failing) _log.Error(ex, "OPC exchange tick failed");
                        failing = true;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _log.Error(ex, "OPC exchange loop faulted");
            }
        }, ct);
    }

    private void StopExchangeLoop()
    {
        // Cancelling and the wait of at most two seconds are guarded, so teardown continues even
        // if the task faulted or never started.
        try { _exchangeCts?.Cancel(); } catch { /* ignore */ }
        try { _exchangeTask?.Wait(TimeSpan.FromSeconds(2)); } catch { /* ignore */ }
        _exchangeTask = null;
        _exchangeCts?.Dispose();
        _exchangeCts = null;
    }

    // -- internals ------------------------------------------------------------------------------

    private void StopInternal()
    {
        StopOpc();
        _loop?.Stop();
        _loop?.Dispose();
        _loop = null;
        _simInitialized = false;
        try
        {
            _fmu?.Terminate();
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Error terminating FMU");
        }
    }

    private void ApplyInitialValues()
    {
        if (_fmu is null || Meta is null) return;
        foreach (var v in Meta.Variables)
        {
            // Only inputs and parameters with a start value are written. Invariant culture makes a
            // string start such as "1.5" parse the same on every locale, and a value that fails to
            // convert is logged and skipped.
            if (v.Causality != FmiCausality.Input && v.Causality != FmiCausality.Parameter) continue;
            if (v.Start is null) continue;
            try
            {
                switch (v.Type)
                {
                    case FmiType.Real:
                        _fmu.SetReal(v.ValueReference, Convert.ToDouble(v.Start, CultureInfo.InvariantCulture));
                        break;
                    case FmiType.Integer:
                    case FmiType.Enumeration:
                        _fmu.SetInteger(v.ValueReference, Convert.ToInt32(v.Start, CultureInfo.InvariantCulture));
                        break;
                    case FmiType.Boolean:
                        _fmu.SetBoolean(v.ValueReference, Convert.ToBoolean(v.Start, CultureInfo.InvariantCulture));
                        break;
                    case FmiType.String:
                        _fmu.SetString(v.ValueReference, Convert.ToString(v.Start, CultureInfo.InvariantCulture) ?? string.Empty);
                        break;
                }
            }
            catch (Exception ex)
            {
                _log.Warning(ex, "Failed to set initial value for {Name} (vr {Vr})", v.Name, v.ValueReference);
            }
        }
    }

    private void OnOpcStateChanged(object? sender, OpcConnectionState state)
    {
        OpcStateChanged?.Invoke(this, state);
        RaiseState();
    }

    private void RaiseState() => StateChanged?.Invoke(this, EventArgs.Empty);

    private void DisposeFmu()
    {
        _fmu?.Dispose();
        _fmu = null;
        Meta = null;
        _fmuInstantiated = false;
    }

    public static IEnumerable<SignalMapping> BuildDefaultSignals(FmuMeta meta, bool exposeParameters)
    {
        foreach (var v in meta.Variables)
        {
            var isSignal = v.Causality is FmiCausality.Input or FmiCausality.Output;
            var isParameter = v.Causality == FmiCausality.Parameter;
            // Inputs and outputs are always included, and parameters only on request; every
            // mapping starts exposed, with its default OPC type and no remote node.
            if (!isSignal && !(isParameter && exposeParameters)) continue;

            yield return new SignalMapping
            {
                ValueReference = v.ValueReference,
                Name = v.Name,
                Causality = v.Causality,
                FmiType = v.Type,
                Exposed = true,
                OpcType = DefaultOpcType(v.Type),
                RemoteNodeId = null
            };
        }
    }

    public static OpcDataType DefaultOpcType(FmiType type) => type switch
    {
        FmiType.Real => OpcDataType.Double,
        FmiType.Integer => OpcDataType.Int32,
        FmiType.Enumeration => OpcDataType.Int32,
        FmiType.Boolean => OpcDataType.Boolean,
        FmiType.String => OpcDataType.String,
        _ => OpcDataType.Double
    };

    public async ValueTask DisposeAsync()
    {
        Dispose();
        await Task.CompletedTask;
    }

    public void Dispose()
    {
        // Same teardown as loading a new model: stop OPC and the loop, terminate, then release the
        // instance.
        StopInternal();
        DisposeFmu();
    }
}
