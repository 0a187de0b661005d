using System.Globalization;
using RalmeLix.Core.Enums;
using Opc.Ua;
using Serilog;

namespace RalmeLix.Opc.Mapping;

/// <summary>
/// Converts values and types between the FMU world (<see cref="FmiType"/>) and the OPC UA
/// namespace.
///
/// <para>
/// FMI defines a small set of scalar types (Real, Integer, Boolean, String). The OPC
/// UA standard defines a far richer set (see <see cref="OpcDataType"/>).
/// <b>Default mappings</b> used here:
/// </para>
/// <list type="bullet">
///   <item><description>FMI Real    → OPC UA Double  (the key "Real↔Double" mapping).</description></item>
///   <item><description>FMI Integer → OPC UA Int32  (exact 32-bit integer mapping).</description></item>
///   <item><description>FMI Boolean → OPC UA Boolean(identity mapping).</description></item>
///   <item><description>FMI String  → OPC UA String (identity mapping, mainly testing).</description></item>
/// </list>
///
/// <para>
/// The OPC data type is a SEPARATE, user-chosen choice per variable, so a given
/// FMI type can be exposed to OPC clients in more than one way. The mapping applied is driven by
/// BOTH the FMI type and the chosen OPC type:
///   FMI Real    → Double (default), Float, or Int32 (with rounding).
///   FMI Integer → Int32 (default), Int16, Int64, UInt32, or Boolean (non-zero → true).
///   FMI Boolean → Boolean (default), or numeric (Int32) with true→1 / false→0.
///   FMI String  → String.
/// If the chosen integer OPC type cannot hold the value, a WARNING is logged.
/// </para>
/// </summary>
public static class OpcTypeConverter
{
    /// <summary>
    /// Returns the OPC UA <see cref="NodeId"/> that declares the data type of a built-in
    /// <see cref="OpcDataType"/>, for use in the <c>DataType</c> attribute of a variable node.
    /// Falls back to the UA <c>BaseDataType</c> for any value not present in the map.
    /// </summary>
    /// <param name="t">The OPC UA data type to look up.</param>
    /// <returns>The corresponding UA DataTypeIds node.</returns>
    public static NodeId DataTypeNodeId(OpcDataType t) => t switch
    {
        OpcDataType.Boolean => DataTypeIds.Boolean,
        OpcDataType.SByte   => DataTypeIds.SByte,
        OpcDataType.Byte    => DataTypeIds.Byte,
        OpcDataType.Int16   => DataTypeIds.Int16,
        OpcDataType.UInt16  => DataTypeIds.UInt16,
        OpcDataType.Int32   => DataTypeIds.Int32,
        OpcDataType.UInt32  => DataTypeIds.UInt32,
        OpcDataType.Int64   => DataTypeIds.Int64,
        OpcDataType.UInt64  => DataTypeIds.UInt64,
        OpcDataType.Float   => DataTypeIds.Float,
        OpcDataType.Double  => DataTypeIds.Double,
        OpcDataType.String  => DataTypeIds.String,
        _                   => DataTypeIds.BaseDataType   // safe default
    };

    /// <summary>
    /// Converts an FMU value (as read from the model) into a value suitable for
    /// writing to an OPC UA node whose data type is <paramref name="opcType"/>.
    /// <list type="bullet">
    ///   <item><description>FMI Boolean → Boolean (default) or numeric (Int32: true→1 / false→0).</description></item>
    ///   <item><description>FMI Real    → Double (default), Float, or Int32 (rounded).</description></item>
    ///   <item><description>FMI Integer → Int32 (default), Int16, Int64, UInt32; non-zero → true for a Boolean choice.</description></item>
    ///   <item><description>FMI String  → String (the sole representation).</description></item>
    /// </list>
    /// Values that do not fit their target integer type are clamped and a WARNING is logged.
    /// </summary>
    public static object? ToOpcValue(object? fmuValue, FmiType fmiType, OpcDataType opcType, ILogger log)
    {
        var raw = Unwrap(fmuValue);

        // String OPC nodes always carry strings, regardless of the FMI type.
        if (opcType == OpcDataType.String)
        {
            return raw?.ToString() ?? string.Empty;
        }

        // The user explicitly chose a Boolean representation.
        if (opcType == OpcDataType.Boolean)
        {
            return ToBool(raw);
        }

        var number = ToDouble(raw, fmiType);

        return opcType switch
        {
            OpcDataType.SByte  => (object)ClampToSByte (number, log),
            OpcDataType.Byte   => ClampToByte  (number, log),
            OpcDataType.Int16  => ClampToInt16 (number, log),
            OpcDataType.UInt16 => ClampToUInt16(number, log),
            OpcDataType.Int32  => ClampToInt32 (number, log),
            OpcDataType.UInt32 => ClampToUInt32(number, log),
            OpcDataType.Int64  => ClampToInt64 (number, log),
            OpcDataType.UInt64 => ClampToUInt64(number, log),
            OpcDataType.Float  => (float)number,
            OpcDataType.Double => number,
            // Defensive default: Double is the lossless general representation.
            _                  => number
        };
    }

    /// <summary>
    /// Converts an OPC UA value back into an FMU value (for write-back or diagnostics).
    /// <list type="bullet">
    ///   <item><description>FMI Boolean → Boolean</description></item>
    ///   <item><description>FMI Real    → Double</description></item>
    ///   <item><description>FMI Integer / Enumeration → Int32</description></item>
    ///   <item><description>FMI String  → String</description></item>
    /// </list>
    /// </summary>
    public static object? ToFmuValue(object? opcValue, FmiType fmiType, OpcDataType opcType, ILogger log)
    {
        var raw = Unwrap(opcValue);

        switch (fmiType)
        {
            case FmiType.Boolean: return ToBool(raw);
            case FmiType.String:  return raw?.ToString() ?? string.Empty;
            case FmiType.Integer:
            case FmiType.Enumeration: return ClampToInt32(ToDouble(raw, fmiType), log);
            case FmiType.Real:
            default:              return ToDouble(raw, fmiType);
        }
    }

    /// <summary>Unwraps an OPC UA <see cref="Variant"/> to its primitive value if needed.</summary>
    private static object? Unwrap(object? value) => value is Variant v ? v.Value : value;

    /// <summary>
    /// Normalises an FMI Boolean channel into a boolean: FMU bool, "true"/"false" string,
    /// or numeric 0/1. Unrecognised values are treated as false with no exception.
    /// </summary>
    private static bool ToBool(object? raw)
    {
        if (raw is null) return false;
        if (raw is bool bb) return bb;
        if (raw is string s)
            return bool.TryParse(s, out var b) ? b : !string.IsNullOrEmpty(s) && s != "0";

        try
        {
            return Convert.ToBoolean(raw, CultureInfo.InvariantCulture);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Normalises any FMI-typed channel into a double for further conversion.
    /// Note: FMI Boolean → 1.0/0.0 (double).
    /// </summary>
    private static double ToDouble(object? raw, FmiType fmiType)
    {
        if (raw is null) return 0.0;
        if (raw is bool bb) return bb ? 1.0 : 0.0;
        if (raw is double d) return d;
        if (raw is float  f) return f;
        if (raw is string s)
            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0.0;

        try
        {
            return Convert.ToDouble(raw, CultureInfo.InvariantCulture);
        }
        catch
        {
            return 0.0;
        }
    }

    // -------------------------------------------------------------------
    // Overflow detection / clamping: an overflow is logged as a WARNING.
    // -------------------------------------------------------------------

    private static void WarnClamp(ILogger log, double value, string targetType) =>
        log.Warning("OPC type conversion overflow: value {Value} does not fit {TargetType}; " +
                    "clamped to range.", value, targetType);

    private static sbyte ClampToSByte(double d, ILogger log)
    {
        var r = Math.Round(d);
        if (r < sbyte.MinValue || r > sbyte.MaxValue)
        {
            WarnClamp(log, d, nameof(SByte));
            r = Math.Clamp(r, sbyte.MinValue, sbyte.MaxValue);
        }
        return (sbyte)r;
    }

    private static byte ClampToByte(double d, ILogger log)
    {
        var r = Math.Round(d);
        if (r < byte.MinValue || r > byte.MaxValue)
        {
            WarnClamp(log, d, nameof(Byte));
            r = Math.Clamp(r, byte.MinValue, byte.MaxValue);
        }
        return (byte)r;
    }

    private static short ClampToInt16(double d, ILogger log)
    {
        var r = Math.Round(d);
        if (r < short.MinValue || r > short.MaxValue)
        {
            WarnClamp(log, d, nameof(Int16));
            r = Math.Clamp(r, short.MinValue, short.MaxValue);
        }
        return (short)r;
    }

    private static ushort ClampToUInt16(double d, ILogger log)
    {
        var r = Math.Round(d);
        if (r < ushort.MinValue || r > ushort.MaxValue)
        {
            WarnClamp(log, d, nameof(UInt16));
            r = Math.Clamp(r, ushort.MinValue, ushort.MaxValue);
        }
        return (ushort)r;
    }

    private static int ClampToInt32(double d, ILogger log)
    {
        var r = Math.Round(d);
        if (r < int.MinValue || r > int.MaxValue)
        {
            WarnClamp(log, d, nameof(Int32));
            r = Math.Clamp(r, int.MinValue, int.MaxValue);
        }
        return (int)r;
    }

    private static uint ClampToUInt32(double d, ILogger log)
    {
        var r = Math.Round(d);
        if (r < uint.MinValue || r > uint.MaxValue)
        {
            WarnClamp(log, d, nameof(UInt32));
            r = Math.Clamp(r, uint.MinValue, uint.MaxValue);
        }
        return (uint)r;
    }

    // long.MaxValue as a double rounds up to 2^63, which no long holds: from there on the limit is
    // returned directly.
    private static long ClampToInt64(double d, ILogger log)
    {
        if (d < long.MinValue || d >= long.MaxValue)
        {
            WarnClamp(log, d, nameof(Int64));
            return d < 0 ? long.MinValue : long.MaxValue;
        }
        return (long)Math.Round(d);
    }

    // ulong.MaxValue as a double rounds up to 2^64, so the same holds here.
    private static ulong ClampToUInt64(double d, ILogger log)
    {
        if (d < 0 || d >= ulong.MaxValue)
        {
            WarnClamp(log, d, nameof(UInt64));
            return d < 0 ? 0 : ulong.MaxValue;
        }
        return (ulong)Math.Round(d);
    }

    /// <summary>
    /// Returns the natural zero/false/empty value for an <see cref="OpcDataType"/>, used to seed
    /// a variable node's initial value before the first real FMU read.
    /// </summary>
    /// <param name="opcType">The OPC UA data type to look up.</param>
    /// <returns>A boxed zero value (or <c>false</c>/<c>string.Empty</c> as appropriate).</returns>
    public static object DefaultValue(OpcDataType opcType) => opcType switch
    {
        OpcDataType.Boolean => false,
        OpcDataType.SByte   => (sbyte)0,
        OpcDataType.Byte    => (byte)0,
        OpcDataType.Int16   => (short)0,
        OpcDataType.UInt16  => (ushort)0,
        OpcDataType.Int32   => 0,
        OpcDataType.UInt32  => 0u,
        OpcDataType.Int64   => 0L,
        OpcDataType.UInt64  => 0UL,
        OpcDataType.Float   => 0f,
        OpcDataType.Double  => 0d,
        OpcDataType.String  => string.Empty,
        _                   => 0
    };
}
