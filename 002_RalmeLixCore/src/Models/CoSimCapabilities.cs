/*
 * Holds one model's FMI 2.0 Co-Simulation capability flags as init-only values, so they stay fixed
 * once the object is built, and any unset flag is false.
 */
namespace RalmeLix.Core.Models;

/// <summary>
/// FMI 2.0 Co-Simulation capability flags read from the FMU modelDescription.
/// </summary>
public sealed class CoSimCapabilities
{
    public bool CanHandleVariableCommunicationStepSize { get; init; }
    public bool CanInterpolateInputs { get; init; }
    public bool CanGetAndSetFMUstate { get; init; }
    public bool CanSerializeFMUstate { get; init; }
    public bool CanBeInstantiatedOnlyOncePerProcess { get; init; }
    public bool CanNotUseMemoryManagementFunctions { get; init; }
    /// <summary>
    /// Zero when the initializer leaves it unset.
    /// </summary>
    public int MaxOutputDerivativeOrder { get; init; }
}
