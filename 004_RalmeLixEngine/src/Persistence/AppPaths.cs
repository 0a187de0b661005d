/*
 * Builds the per-user folder and file paths under the roaming application-data folder. Every read
 * of AppDataDir or LogsDir creates the folder if it is missing, so callers can write there at
 * once.
 */
namespace RalmeLix.Engine.Persistence;

/// <summary>
/// Resolves per-user application data locations.
/// Project files live wherever the user saves them; persisted global settings
/// live under %AppData%\RalmeLix.
/// </summary>
public static class AppPaths
{
    public static string AppDataDir
    {
        get
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RalmeLix");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string AppSettingsFile => Path.Combine(AppDataDir, "appsettings.json");

    public static string LogsDir
    {
        get
        {
            var dir = Path.Combine(AppDataDir, "logs");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// With daily rolling, Serilog inserts the date before the extension of this pattern, so each
    /// day gets its own log file.
    /// </summary>
    public static string LogFilePattern => Path.Combine(LogsDir, "ralmelix-.log");
}
