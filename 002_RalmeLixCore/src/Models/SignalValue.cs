/*
 * Pairs a value reference and FMI type with a boxed value; the parameterless constructor leaves
 * Value null, while the other one sets all three properties.
 */
using RalmeLix.Core.Enums;

namespace RalmeLix.Core.Models;

/// <summary>
/// Runtime value for a single signal after or before an FMU DoStep.
/// </summary>
public sealed class SignalValue
{
    public SignalValue()
    {
    }

    public SignalValue(uint valueReference, FmiType fmiType, object value)
    {
        ValueReference = valueReference;
        FmiType = fmiType;
        Value = value;
    }

    public uint ValueReference { get; set; }
    public FmiType FmiType { get; set; }
    public object? Value { get; set; }
}
