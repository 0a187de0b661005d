/*
 * Causality of a model variable; Input is zero, the default value.
 */
namespace RalmeLix.Core.Enums;

/// <summary>
/// FMI variable causality.
/// </summary>
public enum FmiCausality
{
    Input,
    Output,
    Parameter,
    Local
}
