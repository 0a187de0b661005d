/*
 * Holds optional default experiment settings, where null means the value was never set.
 */
namespace RalmeLix.Core.Models;

/// <summary>
/// Default experiment settings embedded in an FMU's modelDescription.
/// </summary>
public sealed class DefaultExperiment
{
    public double? StartTime { get; init; }
    public double? StopTime { get; init; }
    public double? Tolerance { get; init; }
    public double? StepSize { get; init; }
}
