/*
 * Advances the model in fixed steps on a dedicated background thread and paces each step against a
 * stopwatch, so simulated time tracks wall-clock time multiplied by the speed factor. Each
 * iteration pushes the table's input values into the model, steps it, reads the outputs back into
 * the table and updates the shared statistics. Start sets time, step size and speed and resets the
 * statistics; Stop ends the thread; Resume launches a new thread that continues from the current
 * simulated time.
 */
using System.Diagnostics;
using System.Threading;
using RalmeLix.Core.Enums;
using RalmeLix.Core.Ports;
using Serilog;

namespace RalmeLix.Engine.Simulation;

/// <summary>
/// Fixed-step master loop stepping the loaded FMU instance at real time
/// (speed factor = simulation seconds per wall-clock second). It owns the FMU instance
/// exclusively while running; OPC reads/writes go through the shared <see cref="SignalTable"/>.
/// </summary>
public sealed class SimulationLoop : IDisposable
{
    private readonly IFmuInstance _fmu;
    private readonly SignalTable _table;
    private readonly SimulationStatistics _stats;
    private readonly ILogger _log;

    private Thread? _thread;
    private CancellationTokenSource? _cts;
    private volatile bool _running;
    /// <summary>
    /// The factor is kept as the bit pattern of a double, so Interlocked can read and replace it
    /// atomically between the caller's thread and the loop thread.
    /// </summary>
    private long _speedFactorBits = BitConverter.DoubleToInt64Bits(1.0);
    private double _startTime;
    private double _simTime;
    private double _stepSize = 0.01;

    public SimulationLoop(IFmuInstance fmu, SignalTable table, SimulationStatistics stats, ILogger log)
    {
        _fmu = fmu;
        _table = table;
        _stats = stats;
        _log = log.ForContext<SimulationLoop>();
    }

    public bool IsRunning => _running;

    public double SpeedFactor
    {
        get => BitConverter.Int64BitsToDouble(Interlocked.Read(ref _speedFactorBits));
        set
        {
            var v = value <= 0 ? 1.0 : value;
            Interlocked.Exchange(ref _speedFactorBits, BitConverter.DoubleToInt64Bits(v));
            _stats.SpeedFactor = v;
        }
    }

    public double SimTime => _simTime;

    public void Start(double startTime, double stepSize, double speedFactor)
    {
        if (_running) return;
        _startTime = startTime;
        // A non-positive step falls back to 0.01 s. Reset runs after StepSize is set, because it
        // clears the counters but leaves StepSize and SpeedFactor alone.
        _stepSize = stepSize <= 0 ? 0.01 : stepSize;
        _simTime = startTime;
        SpeedFactor = speedFactor;
        _stats.StepSize = _stepSize;
        _stats.Reset();
        Launch();
        _log.Information("Simulation loop started (dt={StepSize}s, speed={Speed}x)", _stepSize, SpeedFactor);
    }

    public void Resume()
    {
        if (_running) return;
        Launch();
        _log.Information("Simulation loop resumed at t={SimTime}s", _simTime);
    }

    private void Launch()
    {
        _cts = new CancellationTokenSource();
        _running = true;
        _thread = new Thread(() => Run(_cts.Token))
        {
            Name = "RalmeLix.SimulationLoop",
            IsBackground = true,
            Priority = ThreadPriority.AboveNormal
        };
        _thread.Start();
    }

    public void Stop()
    {
        if (!_running) return;
        _running = false;
        _cts?.Cancel();
        // Waits at most two seconds for the step in progress, and skips the wait on the loop
        // thread itself, where Join would never return.
        if (_thread is not null && _thread.IsAlive && _thread != Thread.CurrentThread)
            _thread.Join(TimeSpan.FromSeconds(2));
        _log.Information("Simulation loop stopped at t={SimTime}s ({Steps} steps)", _stats.SimTime, _stats.StepCount);
    }

    private void Run(CancellationToken ct)
    {
        // The pacing anchor is the simulated time at launch plus a fresh stopwatch, so after a
        // Resume the loop does not catch up on time spent paused; the step count continues from
        // the statistics.
        var anchorSim = _simTime;
        var anchorSpeed = SpeedFactor;
        var stepCount = _stats.StepCount;
        var sw = Stopwatch.StartNew();
        var rateAnchor = sw.Elapsed;
        var rateSteps = 0L;

        try
        {
            while (_running && !ct.IsCancellationRequested)
            {
                PushInputs();

                // Inputs are pushed before the step and outputs read after it, so the table's
                // outputs always belong to the latest completed step.
                _fmu.DoStep(_simTime, _stepSize);
                _simTime += _stepSize;
                stepCount++;

                ReadOutputs();

                _stats.SimTime = _simTime;
                _stats.StepCount = stepCount;
                _stats.LastUpdate = DateTimeOffset.Now;

                rateSteps++;
                var sinceRate = sw.Elapsed - rateAnchor;
                // The rate is measured over windows of at least half a second; for example, 52
                // steps in 0.52 s give 100 Hz.
                if (sinceRate.TotalSeconds >= 0.5)
                {
                    _stats.LoopHz = rateSteps / sinceRate.TotalSeconds;
                    rateSteps = 0;
                    rateAnchor = sw.Elapsed;
                }

                AlignToWallClock(ref anchorSim, ref anchorSpeed, sw, ct);
            }
        }
        catch (OperationCanceledException)
        {
            // normal shutdown
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Simulation loop faulted");
        }
        finally
        {
            // Cleared on every exit, including a fault, so IsRunning reports false and a later
            // Start or Resume can launch again.
            _running = false;
        }
    }

    private void PushInputs()
    {
        foreach (var (vr, type) in _table.Inputs)
        {
            var v = _table.Get(vr);
            if (v is null) continue;
            switch (type)
            {
                case FmiType.Real: _fmu.SetReal(vr, Convert.ToDouble(v)); break;
                case FmiType.Integer:
                case FmiType.Enumeration: _fmu.SetInteger(vr, Convert.ToInt32(v)); break;
                case FmiType.Boolean: _fmu.SetBoolean(vr, Convert.ToBoolean(v)); break;
                case FmiType.String: _fmu.SetString(vr, Convert.ToString(v) ?? string.Empty); break;
            }
        }
    }

    private void ReadOutputs()
    {
        foreach (var (vr, type) in _table.Outputs)
        {
            object? value = type switch
            {
                FmiType.Real => _fmu.GetReal(vr),
                FmiType.Integer => _fmu.GetInteger(vr),
                FmiType.Enumeration => _fmu.GetInteger(vr),
                FmiType.Boolean => _fmu.GetBoolean(vr),
                FmiType.String => _fmu.GetString(vr),
                _ => 0.0
            };
            _table.Set(vr, value);
        }
    }

    // Sleeps in short slices until wall-clock catches up with the simulated timeline scaled by the
    // speed factor.
    private void AlignToWallClock(ref double anchorSim, ref double anchorSpeed, Stopwatch sw, CancellationToken ct)
    {
        // The speed scales the simulated span since the anchor. At speed 2 with dt 0.01 s, 100 steps
        // give a target of 0.5 s of wall time. A new speed moves the anchor so that the current step
        // lands on the current wall time: only later steps are paced at it, and the span already
        // run neither stalls nor hurries the loop.
        var speed = SpeedFactor;
        if (speed != anchorSpeed)
        {
            anchorSim = _simTime - sw.Elapsed.TotalSeconds * speed;
            anchorSpeed = speed;
        }
        var targetSeconds = (_simTime - anchorSim) / speed;
        while (_running && !ct.IsCancellationRequested)
        {
            var remaining = targetSeconds - sw.Elapsed.TotalSeconds;
            if (remaining <= 0) break;
            // Sleeps in 1 ms slices while more than 4 ms remain, then spins briefly to land close
            // to the target without oversleeping.
            if (remaining > 0.004)
                Thread.Sleep(1);
            else
                Thread.SpinWait(200);
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
