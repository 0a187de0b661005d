/*
 * Loads and saves project files through JsonStore and loads and saves the per-user settings file,
 * logging each outcome. Project operations let I/O and JSON errors reach the caller, while the
 * settings store catches them, logs them and carries on with defaults.
 */
using Serilog;

namespace RalmeLix.Engine.Persistence;

public sealed class ProjectStore
{
    public const string Extension = ".hvp";

    private readonly ILogger _log;

    public ProjectStore(ILogger log) => _log = log.ForContext<ProjectStore>();

    /// <summary>Loads a project file from the given path.</summary>
    public ProjectFile Load(string path)
    {
        // JsonStore returns null both for a missing file and for a file that holds the JSON
        // literal null, and both cases become a FileNotFoundException here.
        var project = JsonStore.Read<ProjectFile>(path)
                      ?? throw new FileNotFoundException("Project file not found or empty", path);

        _log.Information("Loaded project {Path}", path);
        return project;
    }

    /// <summary>Saves the given project file to the specified path.</summary>
    public void Save(string path, ProjectFile project)
    {
        JsonStore.Write(path, project);
        _log.Debug("Saved project {Path}", path);
    }
}

public sealed class SettingsStore
{
    private readonly ILogger _log;

    public SettingsStore(ILogger log) => _log = log.ForContext<SettingsStore>();

    /// <summary>Gets the file path where global application settings are stored.</summary>
    public string Path => AppPaths.AppSettingsFile;

    /// <summary>Loads the global application settings, or returns defaults if not found.</summary>
    public AppSettings Load()
    {
        try
        {
            var existing = JsonStore.Read<AppSettings>(AppPaths.AppSettingsFile);
            // A file that is missing, holds null, or fails to read or parse falls through to the
            // defaults below. These are then saved, so an unreadable settings file is overwritten
            // with defaults.
            if (existing != null) return existing;
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Failed to read app settings; using defaults");
        }

        var defaults = new AppSettings();
        Save(defaults);
        return defaults;
    }

    /// <summary>Saves the global application settings to disk.</summary>
    public void Save(AppSettings settings)
    {
        try
        {
            JsonStore.Write(AppPaths.AppSettingsFile, settings);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Failed to write app settings");
        }
    }
}
