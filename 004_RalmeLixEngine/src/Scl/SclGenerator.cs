/*
 * Turns signal mappings into SCL data-block source text. The two public generators keep only
 * exposed signals of one causality and pass them to GenerateBlock, which writes the block header,
 * one member line per signal and the closing lines. Member names come from Sanitize and then
 * UniqueName; member types come from SclType, where any type it does not list becomes LReal. The
 * write methods save the text as UTF-8 without a byte-order mark, either as two files named after
 * the block constants or as one combined file.
 */
using System.Text;
using RalmeLix.Core.Enums;
using RalmeLix.Core.Models;
using Serilog;

namespace RalmeLix.Engine.Scl;

/// <summary>
/// Generates TIA Portal-importable SCL source for the PLC side of the
/// co-simulation package.
///
/// Two data blocks with fixed names are produced:
///   HVP_FromPLC — exposed FMU inputs.
///   HVP_ToPLC   — exposed FMU outputs.
///
/// Each data block is a structured DB with one member per exposed signal;
/// every member carries a comment with its FMU causality and value reference.
///
/// Example output (HVP_FromPLC):
///   DATA_BLOCK "HVP_FromPLC"
///   { S7_Optimized_Access := 'TRUE' }
///   VERSION : 0.1
///      STRUCT
///         pump_speed              : Real   ; // FMU input vr=1
///      END_STRUCT;
///   BEGIN
///   END_DATA_BLOCK
/// </summary>
public sealed class SclGenerator
{
    /// <summary>
    /// These names serve as the DATA_BLOCK names inside the source and, in WriteFiles, as the file
    /// names, e.g. HVP_FromPLC.scl.
    /// </summary>
    public const string FromPlcBlockName = "HVP_FromPLC";
    public const string ToPlcBlockName = "HVP_ToPLC";

    private readonly ILogger _log;

    public SclGenerator(ILogger log)
    {
        _log = log.ForContext<SclGenerator>();
    }

    /// <summary>SCL source for the FromPLC block — exposed inputs.</summary>
    public string GenerateFromPlc(IEnumerable<SignalMapping> signals)
        => GenerateBlock(FromPlcBlockName,
            signals.Where(s => s.Exposed && s.Causality is FmiCausality.Input));

    /// <summary>SCL source for the ToPLC block — exposed outputs.</summary>
    public string GenerateToPlc(IEnumerable<SignalMapping> signals)
        => GenerateBlock(ToPlcBlockName,
            signals.Where(s => s.Exposed && s.Causality is FmiCausality.Output));

    /// <summary>Both blocks concatenated (single-file export).</summary>
    public string GenerateBoth(IReadOnlyList<SignalMapping> signals)
    {
        // Copied once so that both generator calls filter the same sequence; the FromPLC block
        // always comes first in the combined text.
        var list = signals.ToList();
        return GenerateFromPlc(list) + Environment.NewLine + GenerateToPlc(list);
    }

    /// <summary>Writes a single combined .scl file at the given path.</summary>
    public string WriteCombinedFile(string targetFilePath,
        IReadOnlyList<SignalMapping> signals)
    {
        var dir = Path.GetDirectoryName(targetFilePath);
        // A bare file name has an empty directory part, so no folder is created and the file is
        // written relative to the current directory.
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        File.WriteAllText(targetFilePath, GenerateBoth(signals),
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        _log.Information("Generated combined SCL: {Path}", targetFilePath);
        return targetFilePath;
    }

    /// <summary>Writes both SCL blocks into a directory using the fixed names.</summary>
    public (string FromPlcPath, string ToPlcPath) WriteFiles(string targetDirectory,
        IReadOnlyList<SignalMapping> signals)
    {
        Directory.CreateDirectory(targetDirectory);

        var fromPath = Path.Combine(targetDirectory, $"{FromPlcBlockName}.scl");
        var toPath = Path.Combine(targetDirectory, $"{ToPlcBlockName}.scl");

        File.WriteAllText(fromPath, GenerateFromPlc(signals),
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        File.WriteAllText(toPath, GenerateToPlc(signals),
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

        _log.Information("Generated SCL: {From} and {To}", fromPath, toPath);
        return (fromPath, toPath);
    }

    /// <summary>Emits one TIA Portal DATA_BLOCK with one member per signal; each
    /// member line ends with a comment naming the FMU causality and value reference.</summary>
    private static string GenerateBlock(string blockName, IEnumerable<SignalMapping> members)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"DATA_BLOCK \"{blockName}\"");
        sb.AppendLine("{ S7_Optimized_Access := 'TRUE' }");
        sb.AppendLine("VERSION : 0.1");
        sb.AppendLine("   STRUCT");

        // The set ignores case, so names that differ only in case, such as Pump and pump, still
        // get distinct members. It is created per block, so the same name may appear in both
        // blocks.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in members)
        {
            var memberName = UniqueName(Sanitize(s.Name), used);
            var type = SclType(s.OpcType);
            // The name column is padded to 24 characters and the type column to 7, both
            // left-aligned. Longer values are not cut; they push the rest of the line right. The
            // trailing comment shows the causality in lower case, e.g. "// FMU output vr=7".
            sb.AppendLine($"      {memberName,-24}: {type,-7}; " +
                          $"// FMU {s.Causality.ToString().ToLowerInvariant()} vr={s.ValueReference}");
        }

        sb.AppendLine("   END_STRUCT;");
        sb.AppendLine("BEGIN");
        sb.AppendLine("END_DATA_BLOCK");
        return sb.ToString();
    }

    /// <summary>Maps an OPC UA data type to the closest SCL type.</summary>
    public static string SclType(OpcDataType t) => t switch
    {
        OpcDataType.Boolean => "Bool",
        OpcDataType.SByte => "SInt",
        OpcDataType.Byte => "USInt",
        OpcDataType.Int16 => "Int",
        OpcDataType.UInt16 => "UInt",
        OpcDataType.Int32 => "DInt",
        OpcDataType.UInt32 => "UDInt",
        OpcDataType.Int64 => "LInt",
        OpcDataType.UInt64 => "ULInt",
        OpcDataType.Float => "Real",
        OpcDataType.Double => "LReal",
        OpcDataType.String => "String",
        _ => "LReal",
    };

    /// <summary>SCL identifiers must not contain spaces/dots; sanitise FMU variable names.</summary>
    public static string Sanitize(string name)
    {
        // Null or empty names map to _unnamed. A second empty name in the same block then becomes
        // _unnamed_1 through UniqueName.
        if (string.IsNullOrEmpty(name)) return "_unnamed";
        var sb = new StringBuilder(name.Length);
        // Each character that is not a letter, digit or underscore becomes one underscore, so the
        // length stays the same: "pump speed.sp" gives "pump_speed_sp". char.IsLetterOrDigit also
        // accepts non-ASCII letters, and these pass through unchanged.
        foreach (var ch in name)
            sb.Append(char.IsLetterOrDigit(ch) || ch == '_' ? ch : '_');
        // SCL identifiers must not start with a digit.
        var result = sb.ToString();
        // result cannot be empty here because name was not empty. A leading digit gets an
        // underscore prefix, e.g. "2nd_valve" becomes "_2nd_valve".
        if (!char.IsLetter(result[0]) && result[0] != '_') result = "_" + result;
        return result;
    }

    /// <summary>
    /// Returns baseName if it is unused; otherwise it tries the suffixes _1, _2 and so on, and
    /// records the winning name in used. Example: the names a, a, a_1 yield a and a_1, and then the
    /// third collides with a_1 and becomes a_1_1.
    /// </summary>
    private static string UniqueName(string baseName, HashSet<string> used)
    {
        var candidate = baseName;
        var i = 1;
        while (!used.Add(candidate))
            candidate = $"{baseName}_{i++}";
        return candidate;
    }
}
