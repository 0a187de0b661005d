/*
 * Data type of a model variable; an unset field defaults to Real.
 */
namespace RalmeLix.Core.Enums;

/// <summary>
/// FMI data type for a variable.
/// </summary>
public enum FmiType
{
    Real,
    Integer,
    Boolean,
    String,
    Enumeration
}
