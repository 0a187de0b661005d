/*
 * OPC UA scalar types that a mapping may use; an unset field defaults to Boolean.
 */
namespace RalmeLix.Core.Enums;

/// <summary>
/// OPC UA simple data types supported for signal mapping.
/// </summary>
public enum OpcDataType
{
    Boolean,
    SByte,
    Byte,
    Int16,
    UInt16,
    Int32,
    UInt32,
    Int64,
    UInt64,
    Float,
    Double,
    String,
    /// <summary>Not a choice: the signal grid leaves it out of its list.</summary>
    Unknown
}
