/*
 * Holds the per-user preferences that SettingsStore reads and writes as JSON, and a recent-project
 * list that AddRecent keeps ordered newest first.
 */
namespace RalmeLix.Engine.Persistence;

/// <summary>Global, per-user preferences persisted under %AppData%\RalmeLix.</summary>
public sealed class AppSettings
{
    public string Language { get; set; } = "hr";
    public string? LastProjectPath { get; set; }
    public List<string> RecentProjects { get; set; } = new();

    public OpcDefaults OpcDefaults { get; set; } = new();

    public string LogLevel { get; set; } = "Information";

    /// <summary>Default simulation step size in seconds.</summary>
    public double StepSize { get; set; } = 0.01;

    /// <summary>Real-time factor (1.0 = real time).</summary>
    public double SpeedFactor { get; set; } = 1.0;

    /// <summary>
    /// Moves path to the front and drops earlier entries that differ from it only in case, then
    /// trims the list to ten. Example: with ten entries, adding a new path drops the oldest one,
    /// while re-adding the third entry just moves it to the top.
    /// </summary>
    public void AddRecent(string path)
    {
        RecentProjects.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        RecentProjects.Insert(0, path);
        if (RecentProjects.Count > 10) RecentProjects.RemoveRange(10, RecentProjects.Count - 10);
        LastProjectPath = path;
    }
}

public sealed class OpcDefaults
{
    public string ServerEndpoint { get; set; } = "opc.tcp://localhost:4841";
    public string NamespaceUri { get; set; } = "urn:nornemex:virtualplant";
    public string Role { get; set; } = "Server";
    public string? ClientEndpoint { get; set; }
}
