/*
 * Exports the signal list to CSV or XLSX and imports it back. Both formats hold a header row and
 * one row per signal with the columns ValueReference, Name, Causality, FmiType, OpcType, Exposed and
 * RemoteNodeId; Name, Causality and FmiType are there for the reader, and import finds the columns
 * it reads by their header names, in any order. Apply then writes the imported fields onto the
 * signals with the same value reference.
 */
using System.Globalization;
using System.Text;
using ClosedXML.Excel;
using RalmeLix.Core.Enums;
using RalmeLix.Core.Models;

namespace RalmeLix.Engine.Io;

/// <summary>Signal list export and import (CSV and XLSX).</summary>
public static class SignalTableIo
{
    private static readonly string[] Columns =
        ["ValueReference", "Name", "Causality", "FmiType", "OpcType", "Exposed", "RemoteNodeId"];

    /// <summary>Writes UTF-8 CSV; a field holding a comma, a quote or a line break is quoted.</summary>
    public static void ExportCsv(string path, IEnumerable<SignalMapping> signals)
    {
        var sb = new StringBuilder();
        foreach (var fields in signals.Select(Fields).Prepend(Columns))
        {
            sb.AppendJoin(',', fields.Select(f => f.IndexOfAny([',', '"', '\r', '\n']) < 0
                ? f
                : "\"" + f.Replace("\"", "\"\"") + "\""));
            sb.Append("\r\n");
        }
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    /// <summary>Writes one worksheet with the same columns as the CSV.</summary>
    public static void ExportXlsx(string path, IEnumerable<SignalMapping> signals)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("Signals");
        for (var c = 0; c < Columns.Length; c++) sheet.Cell(1, c + 1).Value = Columns[c];

        var row = 2;
        foreach (var s in signals)
        {
            var fields = Fields(s);
            // Numbers and flags are stored as such, so a spreadsheet shows them as values.
            for (var c = 0; c < fields.Length; c++)
                sheet.Cell(row, c + 1).Value = c switch { 0 => s.ValueReference, 5 => s.Exposed, _ => fields[c] };
            row++;
        }
        workbook.SaveAs(path);
    }

    public static IReadOnlyList<SignalIoRow> ImportCsv(string path)
        => ToRows(ParseCsv(File.ReadAllText(path, Encoding.UTF8)).Select((cells, i) => (i + 1, cells)));

    public static IReadOnlyList<SignalIoRow> ImportXlsx(string path)
    {
        using var workbook = new XLWorkbook(path);
        var sheet = workbook.Worksheet(1);
        var lastColumn = sheet.LastColumnUsed()?.ColumnNumber() ?? 0;
        return ToRows(sheet.RowsUsed().Select(r => (r.RowNumber(),
            Enumerable.Range(1, lastColumn).Select(c => r.Cell(c).Value.ToString(CultureInfo.InvariantCulture)).ToArray())));
    }

    /// <summary>
    /// Writes each row's fields onto the signal with its value reference: a null field, or an
    /// OpcType that does not parse, leaves the signal's value as it is, and a row with no matching
    /// signal is skipped. Returns how many signals changed.
    /// </summary>
    public static int Apply(IEnumerable<SignalIoRow> rows, IList<SignalMapping> signals)
    {
        var changed = new HashSet<SignalMapping>();
        foreach (var row in rows)
        {
            var signal = signals.FirstOrDefault(s => s.ValueReference == row.ValueReference);
            if (signal is null) continue;

            if (Enum.TryParse<OpcDataType>(row.OpcType, true, out var opcType) && opcType != signal.OpcType)
            {
                signal.OpcType = opcType;
                changed.Add(signal);
            }
            if (row.Exposed is { } exposed && exposed != signal.Exposed)
            {
                signal.Exposed = exposed;
                changed.Add(signal);
            }
            if (row.RemoteNodeId is { } nodeId && nodeId != signal.RemoteNodeId)
            {
                signal.RemoteNodeId = nodeId;
                changed.Add(signal);
            }
        }
        return changed.Count;
    }

    private static string[] Fields(SignalMapping s) =>
    [
        s.ValueReference.ToString(CultureInfo.InvariantCulture), s.Name, s.Causality.ToString(),
        s.FmiType.ToString(), s.OpcType.ToString(), s.Exposed ? "true" : "false", s.RemoteNodeId ?? string.Empty
    ];

    /// <summary>Reads the header row, then one SignalIoRow per non-empty row; rows are numbered from 1.</summary>
    private static List<SignalIoRow> ToRows(IEnumerable<(int Number, string[] Cells)> table)
    {
        var rows = table.Where(r => r.Cells.Any(c => c.Trim().Length > 0)).ToList();
        var header = rows.Count > 0 ? rows[0].Cells.Select(h => h.Trim()).ToList() : [];
        int Find(string name) => header.FindIndex(h => string.Equals(h, name, StringComparison.OrdinalIgnoreCase));
        var vrColumn = Find("ValueReference");
        if (vrColumn < 0)
        {
            throw new InvalidDataException("The signal file has no ValueReference column.");
        }
        var opcColumn = Find("OpcType");
        var exposedColumn = Find("Exposed");
        var nodeColumn = Find("RemoteNodeId");

        var result = new List<SignalIoRow>();
        foreach (var (number, cells) in rows.Skip(1))
        {
            string? Cell(int column) => column >= 0 && column < cells.Length && cells[column].Trim().Length > 0
                ? cells[column].Trim()
                : null;

            if (!uint.TryParse(Cell(vrColumn), NumberStyles.Integer, CultureInfo.InvariantCulture, out var vr))
            {
                throw new InvalidDataException(
                    $"Row {number}: ValueReference '{Cell(vrColumn)}' is not a whole number.");
            }
            result.Add(new SignalIoRow(
                vr,
                Cell(opcColumn) ?? string.Empty,
                bool.TryParse(Cell(exposedColumn), out var exposed) ? exposed : null,
                Cell(nodeColumn)));
        }
        return result;
    }

    /// <summary>Splits CSV text into records of fields; quoted fields may hold commas, quotes and line breaks.</summary>
    private static List<string[]> ParseCsv(string text)
    {
        var records = new List<string[]>();
        var fields = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (quoted)
            {
                if (ch != '"') field.Append(ch);
                else if (i + 1 < text.Length && text[i + 1] == '"') field.Append(text[++i]);
                else quoted = false;
            }
            else if (ch == '"') quoted = true;
            else if (ch == ',')
            {
                fields.Add(field.ToString());
                field.Clear();
            }
            else if (ch is '\r' or '\n')
            {
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                fields.Add(field.ToString());
                field.Clear();
                records.Add([.. fields]);
                fields.Clear();
            }
            else field.Append(ch);
        }
        if (field.Length > 0 || fields.Count > 0)
        {
            fields.Add(field.ToString());
            records.Add([.. fields]);
        }
        return records;
    }
}
