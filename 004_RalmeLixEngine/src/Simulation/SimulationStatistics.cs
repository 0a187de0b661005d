/*
 * Collects live counters that the step loop and the OPC exchange loop write and the session's
 * consumers read; the setters are internal, so only the engine assembly updates them.
 */
namespace RalmeLix.Engine.Simulation;

/// <summary>Live counters published by the simulation step loop and the OPC exchange loop.</summary>
public sealed class SimulationStatistics
{
    public double SimTime { get; internal set; }
    public long StepCount { get; internal set; }
    public double LoopHz { get; internal set; }
    public double SpeedFactor { get; internal set; }
    public double StepSize { get; internal set; }
    public long OpcWriteCount { get; internal set; }
    public long OpcReadCount { get; internal set; }
    public DateTimeOffset LastUpdate { get; internal set; }

    /// <summary>
    /// Leaves SpeedFactor and StepSize untouched.
    /// </summary>
    public void Reset()
    {
        SimTime = 0;
        StepCount = 0;
        LoopHz = 0;
        OpcWriteCount = 0;
        OpcReadCount = 0;
        LastUpdate = DateTimeOffset.Now;
    }
}
