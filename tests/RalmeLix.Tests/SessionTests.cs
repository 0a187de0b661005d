/*
 * Loads the tank FMU through a session with the native loader and runs it. Loading fills the
 * metadata and default signals and replaces the previous model. The simulation starts, pauses,
 * resumes and resets, with live values that match the model's step count and time. Lowering the
 * speed mid-run paces from the current step. Broken archives and starting without a model both
 * throw. TankFmu, NewSession and WaitFor are also used by the OPC and project tests.
 */
using System.IO.Compression;
using RalmeLix.Core.Enums;
using RalmeLix.Engine.Session;
using RalmeLix.Fmi.Fmi2;
using RalmeLix.Opc;
using Serilog.Core;

namespace RalmeLix.Tests;

/// <summary>J2 (load a model) and J3 (run it) through the session with the native loader.</summary>
public class SessionTests
{
    internal static string TankFmu => Path.Combine(AppContext.BaseDirectory, "Tank.fmu");

    internal static SessionService NewSession() => new(new NativeFmuLoader(), new OpcEndpointFactory(Logger.None), Logger.None);

    /// <summary>
    /// Polls every 10 ms and fails with "timed out" only if the condition is still false after 15
    /// s.
    /// </summary>
    internal static void WaitFor(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(15);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Thread.Sleep(10);
        }
    }

    [Fact]
    public void LoadFmu_fills_meta_and_default_signals_and_replaces_the_previous_model()
    {
        using var session = NewSession();

        // With exposeParameters the list has eight signals, including the parameter
        // outflowCoefficient, and all of them are exposed. The integer stepCount maps to Int32.
        var first = session.LoadFmu(TankFmu, exposeParameters: true);
        Assert.Equal("Tank", first.ModelIdentifier);
        Assert.Equal(0.01, first.DefaultExperiment!.StepSize);
        Assert.Equal(["inflow", "valveOpen", "label", "outflowCoefficient", "level", "stepCount", "overflow", "labelEcho"],
            session.Signals.Select(s => s.Name));
        Assert.All(session.Signals, s => Assert.True(s.Exposed));
        Assert.Equal(OpcDataType.Int32, session.Signals.Single(s => s.Name == "stepCount").OpcType);

        // Reloading without the flag gives new metadata and seven signals with no parameter.
        // Inflow's live value is back at its start value, 1.0.
        var second = session.LoadFmu(TankFmu);
        Assert.NotSame(first, second);
        Assert.Same(second, session.Meta);
        Assert.DoesNotContain(session.Signals, s => s.Causality == FmiCausality.Parameter);
        Assert.Equal(7, session.Signals.Count);
        Assert.Equal(1.0, session.ReadLiveValues()[0]);
    }

    [Fact]
    public void Simulation_starts_pauses_resumes_and_resets()
    {
        using var session = NewSession();
        session.LoadFmu(TankFmu);
        session.SpeedFactor = 50;
        var stats = session.Statistics;

        session.StartSimulation(0, resume: false);
        Assert.True(session.IsSimulationRunning);
        WaitFor(() => stats.StepCount >= 20);
        session.PauseSimulation();
        Assert.True(session.CanResumeSimulation);
        var pausedAt = stats.SimTime;
        var live = session.ReadLiveValues();
        // Inflow 1 with the valve closed: the level rises with time; the model counts its steps.
        Assert.Equal(pausedAt, (double)live[4]!, 6);
        Assert.Equal((int)stats.StepCount, live[5]);
        Assert.Equal(false, live[6]);
        Assert.Equal("tank", live[7]);

        // Resuming continues from the paused time; the next wait needs the time to move past
        // pausedAt.
        session.StartSimulation(0, resume: true);
        WaitFor(() => stats.SimTime > pausedAt + 0.2);
        session.PauseSimulation();
        live = session.ReadLiveValues();
        Assert.Equal(stats.SimTime, (double)live[4]!, 6);
        Assert.Equal((int)stats.StepCount, live[5]);

        session.StopAndResetSimulation();
        Assert.False(session.CanResumeSimulation);
        // After a reset a new step size takes effect: 0.02 instead of the model's 0.01. So sim
        // time equals steps × 0.02; for example, 5 steps give 0.1.
        session.StartSimulation(0.02, resume: false);
        WaitFor(() => stats.StepCount >= 5);
        session.PauseSimulation();
        live = session.ReadLiveValues();
        Assert.Equal(0.02, stats.StepSize);
        Assert.Equal(stats.StepCount * 0.02, stats.SimTime, 6);
        Assert.Equal((int)stats.StepCount, live[5]);
        Assert.Equal(stats.SimTime, (double)live[4]!, 6);
    }

    [Fact]
    public void Lowering_the_speed_while_running_paces_from_the_current_step()
    {
        using var session = NewSession();
        session.LoadFmu(TankFmu);
        session.SpeedFactor = 100;
        var stats = session.Statistics;
        session.StartSimulation(0, resume: false);
        // At 100x, 30 simulated seconds take roughly 0.3 s of wall time.
        WaitFor(() => stats.SimTime >= 30);

        // At 1x the loop steps on at once rather than waiting until wall time reaches the 30 s run.
        session.SpeedFactor = 1;
        var steps = stats.StepCount;
        // Twenty more 0.01 s steps need about 0.2 s at 1x, well inside WaitFor's 15 s limit.
        WaitFor(() => stats.StepCount >= steps + 20);
        session.PauseSimulation();
    }

    [Fact]
    public void Load_and_start_fail_on_bad_input()
    {
        using var session = NewSession();
        var dir = Directory.CreateTempSubdirectory().FullName;
        var notFmu = Path.Combine(dir, "text.fmu");
        // A text file with an .fmu name is not a zip, so loading throws InvalidDataException.
        File.WriteAllText(notFmu, "not a zip");
        Assert.Throws<InvalidDataException>(() => session.LoadFmu(notFmu));

        // This archive has the tank's model description but only an empty linux64 folder. The
        // error names the library path it looked for and the platform that was found.
        var noBinary = Path.Combine(dir, "nobinary.fmu");
        using (var zip = ZipFile.Open(noBinary, ZipArchiveMode.Create))
        using (var source = ZipFile.OpenRead(TankFmu))
        {
            zip.CreateEntry("binaries/linux64/");
            using var md = zip.CreateEntry("modelDescription.xml").Open();
            source.GetEntry("modelDescription.xml")!.Open().CopyTo(md);
        }
        var ex = Assert.Throws<FileNotFoundException>(() => session.LoadFmu(noBinary));
        Assert.Contains(Path.Combine("binaries", "win64", "Tank.dll"), ex.Message);
        Assert.Contains("linux64", ex.Message);

        // No model is loaded after both failed loads, so starting throws.
        Assert.Throws<InvalidOperationException>(() => session.StartSimulation(0, resume: false));
    }
}
