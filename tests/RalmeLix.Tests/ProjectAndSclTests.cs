/*
 * Round-trips a project through ProjectStore and checks SettingsStore on a broken file and its
 * recent-projects list. It checks that the logger from LoggingSetup filters by level into both a
 * bounded UI sink and a daily log file. It also checks the SCL file built from the default
 * signals. The settings and logging tests set XDG_CONFIG_HOME to a fresh temporary folder before
 * building the store or logger, and the store's path follows it.
 */
using RalmeLix.Core.Enums;
using RalmeLix.Engine.Logging;
using RalmeLix.Engine.Persistence;
using RalmeLix.Engine.Scl;
using RalmeLix.Engine.Session;
using RalmeLix.Fmi.Fmi2;
using Serilog.Core;

namespace RalmeLix.Tests;

/// <summary>J9 (projects and settings), J10 (SCL data blocks) and J15 (logging); the per-user folder is
/// pointed at a temporary one, so the tests that use it share this class.</summary>
public class ProjectAndSclTests
{
    /// <summary>
    /// No platforms are passed, and parameters stay unexposed, so the parameter variable is not
    /// exposed here.
    /// </summary>
    private static List<Core.Models.SignalMapping> DefaultSignals() => SessionService.BuildDefaultSignals(
        ModelDescriptionParser.Parse(ModelDescriptionTests.DataFile, []), exposeParameters: false).ToList();

    [Fact]
    public void Project_round_trips_settings_and_signals()
    {
        var store = new ProjectStore(Logger.None);
        var signals = DefaultSignals();
        // The first two signals are moved off their defaults, so the load must bring back saved
        // values rather than rebuilt ones. The node id holds a comma and a semicolon.
        signals[0].Exposed = false;
        signals[0].OpcType = OpcDataType.Float;
        signals[1].RemoteNodeId = "ns=2;s=a,b";
        var file = new ProjectFile
        {
            Name = "plant", FmuPath = "/x/plant.fmu",
            Simulation = new SimSettings { StepSize = 0.05, SpeedFactor = 2 },
            Opc = new OpcSettings { Role = "Client", ClientEndpoint = "opc.tcp://localhost:4850", ExposeParameters = true },
        };
        file.SetSignals(signals);
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "p" + ProjectStore.Extension);

        store.Save(path, file);
        var back = store.Load(path);

        Assert.Equal(("plant", "/x/plant.fmu", 0.05, 2.0), (back.Name, back.FmuPath, back.Simulation.StepSize, back.Simulation.SpeedFactor));
        Assert.Equal(("Client", "opc.tcp://localhost:4850", true), (back.Opc.Role, back.Opc.ClientEndpoint, back.Opc.ExposeParameters));
        // ToSignalMappings rebuilds the list in the saved order, which lets the loop compare rows
        // by index.
        var read = back.ToSignalMappings();
        Assert.Equal(signals.Count, read.Count);
        for (var i = 0; i < signals.Count; i++)
        {
            Assert.Equal((signals[i].ValueReference, signals[i].Name, signals[i].Causality, signals[i].FmiType, signals[i].OpcType, signals[i].Exposed, signals[i].RemoteNodeId),
                (read[i].ValueReference, read[i].Name, read[i].Causality, read[i].FmiType, read[i].OpcType, read[i].Exposed, read[i].RemoteNodeId));
        }
        Assert.Throws<FileNotFoundException>(() => store.Load(path + ".missing"));
    }

    [Fact]
    public void Settings_fall_back_to_defaults_and_recent_list_keeps_ten()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        var store = new SettingsStore(Logger.None);
        // Writing invalid JSON forces Load down its fallback path.
        File.WriteAllText(store.Path, "{ broken");

        // The fallback returns defaults (language "hr", step size 0.01) and writes them back to
        // the file, which the check on the file text confirms.
        var settings = store.Load();

        Assert.Equal("hr", settings.Language);
        Assert.Equal(0.01, settings.StepSize);
        Assert.StartsWith(home, store.Path);
        Assert.Contains("\"language\": \"hr\"", File.ReadAllText(store.Path));

        // Twelve paths go in, then "/P/5.HVP". Matching ignores case, so the older "/p/5.hvp" is
        // dropped and the new spelling goes to the front. The list is capped at ten, newest first,
        // and LastProjectPath follows the latest one added.
        for (var i = 0; i < 12; i++) settings.AddRecent($"/p/{i}.hvp");
        settings.AddRecent("/P/5.HVP");
        Assert.Equal(10, settings.RecentProjects.Count);
        Assert.Equal(["/P/5.HVP", "/p/11.hvp", "/p/10.hvp"], settings.RecentProjects.Take(3));
        Assert.DoesNotContain("/p/5.hvp", settings.RecentProjects);
        Assert.Equal("/P/5.HVP", settings.LastProjectPath);
    }

    [Fact]
    public void Logger_feeds_the_ui_sink_and_the_daily_file_above_its_level()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        // Capacity 2 keeps only the last two entries for Snapshot, while EntryEmitted still fires
        // for every entry that passes the level.
        var sink = new UiLogSink(capacity: 2);
        var entries = new List<UiLogEntry>();
        sink.EntryEmitted += (_, e) => entries.Add(e);

        // The "warning" level drops the Information line. Disposing the logger at the end of the
        // block lets the file be read afterwards.
        using (var log = LoggingSetup.CreateLogger("warning", sink))
        {
            log.Information("hidden");
            log.Warning("first {N}", 1);
            log.Error("second");
            log.Error("third");
        }

        Assert.Equal(["first 1", "second", "third"], entries.Select(e => e.Message));
        Assert.Equal(["second", "third"], sink.Snapshot().Select(e => e.Message));
        // The log file sits in a logs folder under the configured home and is named with today's
        // local date.
        var file = Path.Combine(home, "RalmeLix", "logs", $"ralmelix-{DateTime.Now:yyyyMMdd}.log");
        var text = File.ReadAllText(file);
        Assert.Contains("[WRN] first 1", text);
        Assert.DoesNotContain("hidden", text);
        // An unknown level name falls back to Information.
        Assert.Equal(Serilog.Events.LogEventLevel.Information, LoggingSetup.ParseLevel("loud"));
    }

    [Fact]
    public void Scl_blocks_hold_exposed_signals_with_unique_names_and_types()
    {
        var signals = DefaultSignals();
        // Turning off 2nd.valve checks that unexposed signals are left out. The Float override on
        // level checks that the OPC type chooses the SCL type.
        signals.Single(s => s.Name == "2nd.valve").Exposed = false;
        signals.Single(s => s.Name == "level").OpcType = OpcDataType.Float;
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "out", "plant.scl");

        // The out folder does not exist yet; the generator creates it, since the file is read back
        // afterwards.
        new SclGenerator(Logger.None).WriteCombinedFile(path, signals);

        var text = File.ReadAllText(path);
        // The text is split at the ToPLC header: the FromPLC block comes first and holds FMU
        // inputs, and ToPLC holds outputs.
        var from = text[..text.IndexOf("DATA_BLOCK \"HVP_ToPLC\"")];
        var to = text[from.Length..];
        Assert.StartsWith("DATA_BLOCK \"HVP_FromPLC\"", from);
        // "pump speed" becomes pump_speed, and the later variable that would get the same name
        // becomes pump_speed_1. A real maps to LReal and an integer to DInt. Names are padded to a
        // fixed column, and the comment records causality and value reference.
        Assert.Contains("pump_speed              : LReal  ; // FMU input vr=1", from);
        Assert.Contains("pump_speed_1            : DInt   ; // FMU input vr=3", from);
        Assert.DoesNotContain("valve", from);
        Assert.DoesNotContain("output", from);
        Assert.Contains("level                   : Real   ; // FMU output vr=4", to);
        Assert.Contains("count                   : DInt   ; // FMU output vr=5", to);
        Assert.Contains("label                   : String ; // FMU output vr=6", to);
        Assert.DoesNotContain("input", to);
        // The parameter mode appears in neither block, since parameters were not exposed.
        Assert.DoesNotContain("mode", text);
    }
}
