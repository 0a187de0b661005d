/*
 * Exports the default signals to CSV and XLSX and reads them back, applies an edited CSV to
 * signals, and checks import errors. A row carries the value reference, the OPC type name, the
 * exposed flag and the remote node id. Apply returns the number of signals it changed.
 */
using RalmeLix.Core.Enums;
using RalmeLix.Engine.Io;
using RalmeLix.Engine.Session;
using RalmeLix.Fmi.Fmi2;

namespace RalmeLix.Tests;

/// <summary>J11 (export the signal list) and J12 (import it).</summary>
public class SignalTableIoTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temporary folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    private static List<Core.Models.SignalMapping> Signals() => SessionService.BuildDefaultSignals(
        ModelDescriptionParser.Parse(ModelDescriptionTests.DataFile, []), exposeParameters: true).ToList();

    [Theory]
    [InlineData("signals.csv")]
    [InlineData("signals.xlsx")]
    public void Export_then_import_gives_the_same_rows(string name)
    {
        var signals = Signals();
        // The comma and the quotes in the node id exercise CSV quoting on export and import.
        signals[0].RemoteNodeId = "ns=2;s=a,\"b\"";
        signals[1].Exposed = false;
        var path = Path.Combine(_dir, name);

        if (name.EndsWith(".csv")) SignalTableIo.ExportCsv(path, signals);
        else SignalTableIo.ExportXlsx(path, signals);
        var rows = name.EndsWith(".csv") ? SignalTableIo.ImportCsv(path) : SignalTableIo.ImportXlsx(path);

        Assert.Equal(signals.Select(s => new SignalIoRow(s.ValueReference, s.OpcType.ToString(), s.Exposed, s.RemoteNodeId)), rows);
        // Applying rows that match the signals changes nothing, so the count is 0.
        Assert.Equal(0, SignalTableIo.Apply(rows, signals));
    }

    [Fact]
    public void Edited_file_changes_the_named_fields()
    {
        var signals = Signals();
        var path = Path.Combine(_dir, "edited.csv");
        // Columns are matched by header name in any order. An empty cell leaves its field
        // unchanged, and type names ignore case ("float").
        File.WriteAllText(path,
            "RemoteNodeId,Exposed,OpcType,ValueReference\n" +
            "\"ns=2;s=a,b\",,float,1\n" +   // node id and type change
            ",false,Double,2\n" +           // exposed off; Double is a change from Boolean
            ",,NotAType,3\n" +              // nothing that parses
            "ns=2;i=9,true,Int32,999\n");   // no such signal

        var updated = SignalTableIo.Apply(SignalTableIo.ImportCsv(path), signals);

        // Only value references 1 and 2 change. NotAType leaves value reference 3 at Int32, and
        // value reference 999 matches no signal and is ignored.
        Assert.Equal(2, updated);
        var byVr = signals.ToDictionary(s => s.ValueReference);
        Assert.Equal((OpcDataType.Float, true, "ns=2;s=a,b"), (byVr[1].OpcType, byVr[1].Exposed, byVr[1].RemoteNodeId));
        Assert.Equal((OpcDataType.Double, false, null), (byVr[2].OpcType, byVr[2].Exposed, byVr[2].RemoteNodeId));
        Assert.Equal((OpcDataType.Int32, true, null), (byVr[3].OpcType, byVr[3].Exposed, byVr[3].RemoteNodeId));
    }

    [Fact]
    public void Import_rejects_a_missing_column_and_a_bad_value_reference()
    {
        var path = Path.Combine(_dir, "bad.csv");
        File.WriteAllText(path, "Name,OpcType\nlevel,Double\n");
        Assert.Contains("ValueReference", Assert.Throws<InvalidDataException>(() => SignalTableIo.ImportCsv(path)).Message);

        // 2.5 is not an integer value reference. "Row 3" counts the header as row 1.
        File.WriteAllText(path, "ValueReference,OpcType\n1,Double\n2.5,Double\n");
        Assert.Contains("Row 3", Assert.Throws<InvalidDataException>(() => SignalTableIo.ImportCsv(path)).Message);
    }
}
