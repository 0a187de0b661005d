/*
 * Drives the main window by mirroring the session's model, simulation and OPC state into bindable
 * properties and turning UI commands into session calls. Loading a model or project fills the
 * identification fields and rebuilds the input and output signal rows. Row edits and every
 * configuration change are written back to the current project file and to the application
 * defaults, except while a project load holds the save guard. A 100 ms UI-thread timer pulls live
 * values, statistics and OPC diagnostics, while session events and log entries from other threads
 * are marshalled onto the dispatcher. Log entries are kept in a bounded list, counted by category
 * and filtered into the visible collection.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using RalmeLix.Core.Enums;
using RalmeLix.Core.Models;
using RalmeLix.Engine.Logging;
using RalmeLix.Engine.Persistence;
using RalmeLix.Engine.Scl;
using RalmeLix.Engine.Session;
using System.Threading;
using RalmeLix.Core.Ports;
using Serilog.Events;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace RalmeLix.App.Wpf.ViewModels;

/// <summary>
/// Main window view model. Hosts the live signal rows, the OPC/simulation
/// controls and the localized log list.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private readonly SessionService _session;
    private readonly SettingsStore _settingsStore;
    private readonly ProjectStore _projectStore;
    private readonly SclGenerator _scl;
    private readonly UiLogSink _uiSink;
    private readonly Services.IDialogService _dialogs;
    private readonly IOpcBrowserFactory _browserFactory;
    private readonly Serilog.ILogger _log;
    private readonly AppSettings _settings;
    /// <summary>
    /// Background-priority timer created and started in the constructor; it ticks on the UI thread,
    /// so RefreshLive can touch bound collections without dispatching.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _refreshTimer;
    /// <summary>
    /// Set only by LoadProjectFile, for the length of the load. While true, AutoSave and
    /// PersistDefaults return at once, and OnExposeParametersChanged leaves the signal list alone,
    /// so restoring properties one by one neither rewrites the file being read nor replaces its
    /// signal mapping with defaults.
    /// </summary>
    private bool _suppressSave;
    /// <summary>
    /// Null until a project is created, opened or saved; while null, AutoSave does nothing and
    /// SaveProject falls through to SaveProjectAs.
    /// </summary>
    private string? _currentProjectPath;
    /// <summary>
    /// Path of the loaded model, written into the project by BuildProjectFile only when HasFmu is
    /// true and no opened project is still without its model.
    /// </summary>
    private string _fmuPath = "";
    /// <summary>
    /// The opened project while its model file is missing or failed to load; BuildProjectFile keeps
    /// its stored model path and signals until a model is loaded, so auto-save does not lose them.
    /// </summary>
    private ProjectFile? _projectWithoutModel;

    public MainViewModel(
        SessionService session,
        SettingsStore settingsStore,
        ProjectStore projectStore,
        SclGenerator scl,
        UiLogSink uiSink,
        Services.IDialogService dialogs,
        IOpcBrowserFactory browserFactory,
        AppSettings settings,
        Serilog.ILogger log)
    {
        _session = session;
        _settingsStore = settingsStore;
        _projectStore = projectStore;
        _scl = scl;
        _uiSink = uiSink;
        _dialogs = dialogs;
        _browserFactory = browserFactory;
        _settings = settings;
        _log = log.ForContext<MainViewModel>();

        // Backing fields are assigned directly rather than through the generated properties, so
        // the On...Changed hooks do not fire during construction and nothing is saved back before
        // the window exists.
        _selectedLanguage = settings.Language;
        _serverEndpoint = settings.OpcDefaults.ServerEndpoint;
        _clientEndpoint = settings.OpcDefaults.ClientEndpoint;
        _namespaceUri = settings.OpcDefaults.NamespaceUri;
        // An unparsable or empty stored role falls back to Server; parsing ignores case, so
        // "client" yields Client.
        _selectedOpcRole = Enum.TryParse<OpcRole>(settings.OpcDefaults.Role, ignoreCase: true, out var role) ? role : OpcRole.Server;
        // Non-positive stored values are replaced: a saved step size of 0 becomes 0.01, a speed
        // factor of -2 becomes 1.0. The text mirrors are formatted with the invariant culture, so
        // 0.01 shows as "0.01" whatever the OS locale.
        _stepSize = settings.StepSize > 0 ? settings.StepSize : 0.01;
        _stepSizeText = _stepSize.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _speedFactor = settings.SpeedFactor > 0 ? settings.SpeedFactor : 1.0;
        _speedFactorText = _speedFactor.ToString(System.Globalization.CultureInfo.InvariantCulture);

        foreach (var p in settings.RecentProjects)
        {
            RecentProjects.Add(p);
        }

        // StateChanged may be raised off the UI thread, so the sync is routed through Dispatch.
        _session.StateChanged += (_, _) => Dispatch(SyncFromSession);
        _uiSink.EntryEmitted += OnLogEntry;
        // Entries emitted before this view model existed are replayed from the sink's snapshot so
        // the log starts complete; the subscription above is made first.
        foreach (var entry in _uiSink.Snapshot())
        {
            AppendLog(entry);
        }

        _refreshTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = System.TimeSpan.FromMilliseconds(100)
        };
        _refreshTimer.Tick += (_, _) => RefreshLive();
        _refreshTimer.Start();
    }

    /// <summary>
    /// RebuildSignalRows puts rows whose causality is Output here and every other signal,
    /// parameters included, into InputSignals.
    /// </summary>
    public ObservableCollection<SignalRowViewModel> InputSignals { get; } = [];
    public ObservableCollection<SignalRowViewModel> OutputSignals { get; } = [];

    /// <summary>Log entries currently shown (after the category filter).</summary>
    public ObservableCollection<Engine.Logging.UiLogEntry> LogEntries { get; } = [];

    public ObservableCollection<string> RecentProjects { get; } = [];

    /// <summary>Supported interface languages.</summary>
    public IReadOnlyList<string> Languages { get; } = ["hr", "en", "de"];

    /// <summary>OPC roles offered in the toolbar.</summary>
    public IReadOnlyList<OpcRole> OpcRoles { get; } = [OpcRole.Server, OpcRole.Client];

    // FMU identification – populated when a model is loaded.
    [ObservableProperty]
    private bool _hasFmu;

    #region Log filter

    /// <summary>
    /// Maps Serilog levels onto the three filter categories: Warning stays Warning, Error and Fatal
    /// become Error, and Verbose, Debug and Information all count as Message.
    /// </summary>
    private static LogCategory Categorize(LogEventLevel level) => level switch
    {
        LogEventLevel.Warning => LogCategory.Warning,
        LogEventLevel.Error or LogEventLevel.Fatal => LogCategory.Error,
        _ => LogCategory.Message
    };

    /// <summary>
    /// Decides visibility of an entry from the checkbox for its category; used both when appending
    /// and when rebuilding the view.
    /// </summary>
    private bool PassesFilter(UiLogEntry e) => Categorize(e.Level) switch
    {
        LogCategory.Error => ShowErrors,
        LogCategory.Warning => ShowWarnings,
        _ => ShowMessages
    };

    #endregion

    [ObservableProperty]
    private string _fmuModelName = "";
    [ObservableProperty]
    private string _fmuFmiVersion = "";
    [ObservableProperty]
    private string _fmuGuid = "";
    [ObservableProperty]
    private string _fmuModelIdentifier = "";
    [ObservableProperty]
    private string _fmuGenerationTool = "";
    [ObservableProperty]
    private string _fmuGenerationDate = "";
    [ObservableProperty]
    private string _fmuDescription = "";
    [ObservableProperty]
    private string _fmuPlatforms = "";
    [ObservableProperty]
    private string _fmuVarCounts = "";
    [ObservableProperty]
    private string _fmuDefaultExperiment = "";
    [ObservableProperty]
    private string _fmuCapabilities = "";
    [ObservableProperty]
    private OpcRole _selectedOpcRole;
    [ObservableProperty]
    private string _serverEndpoint;
    [ObservableProperty]
    private string _clientEndpoint;
    [ObservableProperty]
    private string _namespaceUri;
    [ObservableProperty]
    private double _stepSize = 0.01;
    [ObservableProperty]
    private string _stepSizeText = "0.01";
    [ObservableProperty]
    private double _speedFactor = 1.0;

    /// <summary>
    /// Simulation-speed textbox mirror of <see cref="SpeedFactor"/>; like
    /// <see cref="StepSizeText"/> a valid positive value updates the factor.
    /// </summary>
    [ObservableProperty]
    private string _speedFactorText = "1.0";
    [ObservableProperty]
    private bool _exposeParameters;
    [ObservableProperty]
    private string _selectedLanguage;

    // Commands / state
    [ObservableProperty]
    private bool _isSimulationRunning;
    [ObservableProperty]
    private bool _isOpcRunning;
    /// <summary>
    /// Initial text until Initialize or a model load replaces it.
    /// </summary>
    [ObservableProperty]
    private string _statusText = Resources.Strings.NoFmuLoaded;
    /// <summary>
    /// Starts as the text of the enum's default member, before the first refresh reads the real
    /// state.
    /// </summary>
    [ObservableProperty]
    private string _opcStateText = default(OpcConnectionState).ToString();
    [ObservableProperty]
    private string _opcDiagnostics = "";
    [ObservableProperty]
    private string _rtSimTime = "0";
    [ObservableProperty]
    private string _rtSteps = "0";
    [ObservableProperty]
    private string _rtLoopHz = "0";
    [ObservableProperty]
    private string _rtReads = "0";
    [ObservableProperty]
    private string _rtWrites = "0";
    [ObservableProperty]
    private string _rtLastUpdate = "";

    // Log category filter checkboxes (Errors / Warnings / Messages).
    [ObservableProperty]
    private bool _showErrors = true;
    [ObservableProperty]
    private bool _showWarnings = true;
    [ObservableProperty]
    private bool _showMessages = true;

    /// <summary>
    /// Counts cover every retained entry in the full log, not just those visible through the
    /// filter.
    /// </summary>
    [ObservableProperty]
    private int _errorCount;
    [ObservableProperty]
    private int _warningCount;
    [ObservableProperty]
    private int _messageCount;

    [ObservableProperty]
    private bool _isSimulationPaused;
    /// <summary>
    /// Computed properties have no change notification of their own; NotifyCommandStates raises
    /// them whenever HasFmu, IsSimulationRunning or IsOpcRunning changes.
    /// </summary>
    public bool CanStartOpc => HasFmu && !IsOpcRunning;

    public bool CanStopOpc => IsOpcRunning;

    public bool CanGenerateScl => HasFmu;

    /// <summary>True while the OPC connection is not running (import only allowed then).</summary>
    public bool IsOpcStopped => !IsOpcRunning;

    /// <summary>Auto-map is only meaningful in Client mode.</summary>
    public bool IsClientMode => SelectedOpcRole == OpcRole.Client;

    /// <summary>
    /// Also re-raised from OnSelectedOpcRoleChanged, because a role switch alters IsClientMode
    /// without touching the other inputs.
    /// </summary>
    public bool CanAutoMap => HasFmu && IsClientMode && IsOpcStopped;

    /// <summary>
    /// Shared by all the OPC and step-size hooks: the same change updates both the project file and
    /// the global defaults.
    /// </summary>
    private void OnConfigChanged()
    {
        AutoSave();
        PersistDefaults();
    }

    /// <summary>
    /// OPC/simulation widget changes persist as application defaults so a fresh
    /// install (no model loaded yet) still shows the last-used values.
    /// </summary>
    private void PersistDefaults()
    {
        if (_suppressSave)
        {
            return;
        }

        // Values are copied into the shared settings object before saving, so the in-memory
        // settings reflect them even when the save below throws.
        _settings.OpcDefaults.ServerEndpoint = ServerEndpoint;
        _settings.OpcDefaults.ClientEndpoint = ClientEndpoint;
        _settings.OpcDefaults.NamespaceUri = NamespaceUri;
        _settings.OpcDefaults.Role = SelectedOpcRole.ToString();
        _settings.StepSize = StepSize;
        _settings.SpeedFactor = SpeedFactor;
        try
        {
            _settingsStore.Save(_settings);
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Failed to persist app defaults");
        }
    }

    /// <summary>
    /// HasFmu feeds both the command guards and CanPlayPause, so both groups are re-raised.
    /// </summary>
    partial void OnHasFmuChanged(bool value)
    {
        NotifyCommandStates();
        NotifyTransportStates();
    }

    partial void OnSelectedOpcRoleChanged(OpcRole value)
    {
        OnConfigChanged();
        OnPropertyChanged(nameof(IsClientMode));
        OnPropertyChanged(nameof(CanAutoMap));
    }

    /// <summary>
    /// Fires per keystroke in a bound textbox, so each edit triggers an auto-save and a settings
    /// save.
    /// </summary>
    partial void OnServerEndpointChanged(string value)
    {
        OnConfigChanged();
    }

    partial void OnClientEndpointChanged(string value)
    {
        OnConfigChanged();
    }

    partial void OnNamespaceUriChanged(string value)
    {
        OnConfigChanged();
    }

    partial void OnStepSizeChanged(double value)
    {
        OnConfigChanged();
    }

    /// <summary>
    /// The invariant culture is tried first, without group separators, so text both cultures accept
    /// takes its invariant meaning while a decimal comma such as "0,05" falls through to the current
    /// culture; the current culture is only a fallback. Zero, negatives and unparsable text leave
    /// StepSize unchanged, e.g. "0" or "abc" keep the previous 0.01, while "0.05" sets 0.05 and so
    /// triggers OnStepSizeChanged.
    /// </summary>
    partial void OnStepSizeTextChanged(string value)
    {
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            || double.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out parsed))
        {
            if (parsed > 0)
            {
                StepSize = parsed;
            }
        }
    }

    /// <summary>
    /// The new factor goes to the session immediately, even during a project load, so a running
    /// simulation changes pace at once; only the saving part is held back by the guard.
    /// </summary>
    partial void OnSpeedFactorChanged(double value)
    {
        _session.SpeedFactor = value;
        OnConfigChanged();
    }

    /// <summary>
    /// Same parsing rules as the step-size text: invariant first, then the current culture, and
    /// only positive results are applied.
    /// </summary>
    partial void OnSpeedFactorTextChanged(string value)
    {
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            || double.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out parsed))
        {
            if (parsed > 0)
            {
                SpeedFactor = parsed;
            }
        }
    }

    /// <summary>
    /// Toggling regenerates the default signal list from the loaded model's metadata with the new
    /// flag, discarding any per-signal edits. During a project load this is skipped so the signals
    /// stored in the file can be applied afterwards.
    /// </summary>
    partial void OnExposeParametersChanged(bool value)
    {
        if (HasFmu && !_suppressSave)
        {
            _session.SetSignals(SessionService.BuildDefaultSignals(_session.Meta, value));
            RebuildSignalRows();
        }

        // Called even when no rebuild happened; AutoSave itself returns while a load is
        // suppressing saves or no project is open.
        AutoSave();
    }

    partial void OnIsSimulationRunningChanged(bool value)
    {
        NotifyCommandStates();
        NotifyTransportStates();
    }

    /// <summary>
    /// IsOpcStopped is derived from this flag and drives the import and auto-map guards, so it is
    /// re-raised here alongside the command states.
    /// </summary>
    partial void OnIsOpcRunningChanged(bool value)
    {
        NotifyCommandStates();
        OnPropertyChanged(nameof(IsOpcStopped));
    }

    /// <summary>
    /// Any checkbox change rebuilds the visible list from the full retained log rather than
    /// patching it.
    /// </summary>
    partial void OnShowErrorsChanged(bool value)
    {
        RebuildLogView();
    }

    partial void OnShowWarningsChanged(bool value)
    {
        RebuildLogView();
    }

    partial void OnShowMessagesChanged(bool value)
    {
        RebuildLogView();
    }

    partial void OnIsSimulationPausedChanged(bool value)
    {
        NotifyTransportStates();
    }

    /// <summary>
    /// A cancelled dialog returns null and leaves everything unchanged. The current
    /// ExposeParameters value decides whether parameters become signals. On failure the previous
    /// model and rows stay in place, and the error is logged and shown.
    /// </summary>
    [RelayCommand]
    private void LoadFmu()
    {
        var path = _dialogs.OpenFmu();
        if (path is null)
        {
            return;
        }

        try
        {
            var meta = _session.LoadFmu(path, ExposeParameters);
            _fmuPath = path;
            _projectWithoutModel = null;
            PopulateFmuInfo(meta);
            RebuildSignalRows();
            // HasFmu is set after the rows are built, so the command guards it raises see a
            // populated model.
            HasFmu = true;
            StatusText = meta.ModelName;
            AutoSave();
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Failed to load FMU {Path}", path);
            _dialogs.Info(ex.Message, "FMU");
        }
    }

    /// <summary>
    /// Creates and immediately writes an empty project named after the chosen file, e.g.
    /// "C:\p\Line1.hvp" gives the name "Line1", and makes it the auto-save target. The loaded model
    /// and signals stay in memory and go into the file on the next auto-save.
    /// </summary>
    [RelayCommand]
    private void NewProject()
    {
        var path = _dialogs.SaveProjectAs("model.hvp");
        if (path is null)
        {
            return;
        }

        try
        {
            var file = new ProjectFile { Name = Path.GetFileNameWithoutExtension(path) };
            _projectStore.Save(path, file);
            _currentProjectPath = path;
            _projectWithoutModel = null;
            RegisterRecent(path);
            StatusText = file.Name;
        }
        catch (Exception ex)
        {
            _log.Error(ex, "New project failed");
            _dialogs.Info(ex.Message, Resources.Strings.NewProject);
        }
    }

    [RelayCommand]
    private void OpenProject()
    {
        var path = _dialogs.OpenProject();
        if (path is null)
        {
            return;
        }

        LoadProjectFile(path);
    }

    /// <summary>
    /// Entries from the recent list whose file no longer exists are ignored silently.
    /// </summary>
    [RelayCommand]
    private void OpenRecent(string? path)
    {
        if (!string.IsNullOrEmpty(path) && File.Exists(path))
        {
            LoadProjectFile(path);
        }
    }

    /// <summary>Play/pause (and stop) transport buttons follow the FMU state.</summary>
    public bool CanPlayPause => HasFmu;

    /// <summary>
    /// True in both the running and the paused state, so Stop can reset a paused run.
    /// </summary>
    public bool CanStopSimulation => IsSimulationRunning || IsSimulationPaused;

    /// <summary>Contextual label for the combined play/pause button.</summary>
    public string SimulationActionText
        => IsSimulationRunning ? Resources.Strings.SimPause
         : IsSimulationPaused ? Resources.Strings.SimResume
         : Resources.Strings.SimStart;

    /// <summary>Pause glyph while running, play glyph when paused/stopped.</summary>
    public object? SimulationActionIcon
        => System.Windows.Application.Current?.TryFindResource(
            IsSimulationRunning ? "Icon.Pause" : "Icon.StartSim");

    /// <summary>
    /// The transport properties are computed, so they are raised together whenever HasFmu,
    /// IsSimulationRunning or IsSimulationPaused changes.
    /// </summary>
    private void NotifyTransportStates()
    {
        OnPropertyChanged(nameof(CanPlayPause));
        OnPropertyChanged(nameof(CanStopSimulation));
        OnPropertyChanged(nameof(SimulationActionText));
        OnPropertyChanged(nameof(SimulationActionIcon));
    }

    /// <summary>
    /// Paused is read from the session's ability to resume, so after a reset both flags fall back
    /// to false.
    /// </summary>
    private void SyncSimStates()
    {
        IsSimulationRunning = _session.IsSimulationRunning;
        IsSimulationPaused = _session.CanResumeSimulation;
    }

    /// <summary>
    /// One command toggles between three states: running leads to pause; paused or stopped leads to
    /// start, with resume set when the session can continue, so a paused run picks up where it
    /// stopped instead of restarting.
    /// </summary>
    [RelayCommand]
    private void PlayPauseSimulation()
    {
        if (!HasFmu)
        {
            return;
        }

        try
        {
            if (_session.IsSimulationRunning)
            {
                _session.PauseSimulation();
            }
            else
            {
                _session.StartSimulation(StepSize, resume: _session.CanResumeSimulation);
            }
            SyncSimStates();
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Simulation transport action failed");
            _dialogs.Info(ex.Message, Resources.Strings.SimStart);
        }
    }

    /// <summary>
    /// Runs without a try block and re-reads the state afterwards so the buttons follow the
    /// session.
    /// </summary>
    [RelayCommand]
    private void StopSimulation()
    {
        _session.StopAndResetSimulation();
        SyncSimStates();
    }

    /// <summary>
    /// Returns at once unless a model is loaded and OPC is idle. The publishing interval is fixed
    /// at 100 ms, matching the UI refresh period. ConfigureAwait(true) resumes on the UI thread so
    /// IsOpcRunning and its notifications are raised there.
    /// </summary>
    [RelayCommand]
    private async Task StartOpc()
    {
        if (!CanStartOpc)
        {
            return;
        }

        try
        {
            var options = new OpcEndpointOptions
            {
                Role = SelectedOpcRole,
                ServerEndpoint = ServerEndpoint,
                NamespaceUri = NamespaceUri,
                ClientEndpoint = ClientEndpoint,
                PublishingIntervalMs = 100
            };
            await _session.StartOpcAsync(options, CancellationToken.None).ConfigureAwait(true);
            IsOpcRunning = _session.IsOpcRunning;
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Failed to start OPC");
            _dialogs.Info(ex.Message, Resources.Strings.StartOpc);
            // After a failed start the session is stopped, so any partly opened connection is
            // closed before the flag is re-read from the session.
            _session.StopOpc();
            IsOpcRunning = _session.IsOpcRunning;
        }
    }

    [RelayCommand]
    private void StopOpc()
    {
        _session.StopOpc();
        IsOpcRunning = _session.IsOpcRunning;
    }

    [RelayCommand]
    private void GenerateScl()
    {
        if (!HasFmu)
        {
            return;
        }

        // The file name comes from the project, e.g. "Plant.hvp" suggests "Plant_DBs.scl"; with no
        // project it is "RalmeLix_DBs.scl".
        var suggested = (string.IsNullOrEmpty(_currentProjectPath) ? "RalmeLix" : Path.GetFileNameWithoutExtension(_currentProjectPath)) + "_DBs.scl";
        var path = _dialogs.SaveScl(suggested);
        if (path is null)
        {
            return;
        }

        try
        {
            // A snapshot of the current signals is passed in, and the returned text is shown to
            // the user as the result.
            var written = _scl.WriteCombinedFile(path, _session.Signals.ToList());
            _dialogs.Info(written, Resources.Strings.GenerateScl);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "SCL generation failed");
            _dialogs.Info(ex.Message, Resources.Strings.GenerateScl);
        }
    }

    public bool CanExportSignals => HasFmu;

    /// <summary>Signal import rewrites the mapping, so it is only safe while stopped.</summary>
    public bool CanImportSignals => HasFmu && IsOpcStopped;

    [RelayCommand]
    private void ExportSignals()
    {
        if (!HasFmu)
        {
            return;
        }

        // Same naming scheme as the SCL export: "Plant.hvp" suggests "Plant_signals.xlsx"; with no
        // project it is "signals_signals.xlsx".
        var suggestedName = (string.IsNullOrEmpty(_currentProjectPath)
            ? "signals"
            : Path.GetFileNameWithoutExtension(_currentProjectPath)) + "_signals.xlsx";

        var path = _dialogs.SaveSignalsFile(suggestedName);
        if (path is null)
        {
            return;
        }

        try
        {
            var signals = _session.Signals.ToList();
            // The format follows the chosen extension, case-insensitively: ".csv" or ".CSV" writes
            // CSV, and any other extension writes XLSX.
            if (path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            {
                Engine.Io.SignalTableIo.ExportCsv(path, signals);
            }
            else
            {
                Engine.Io.SignalTableIo.ExportXlsx(path, signals);
            }

            _dialogs.Info(path, Resources.Strings.ExportSignals);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Signal export failed");
            _dialogs.Info(ex.Message, Resources.Strings.ExportSignals);
        }
    }

    /// <summary>
    /// Checks the same guard as the button, so a command invoked while OPC runs does nothing.
    /// </summary>
    [RelayCommand]
    private void ImportSignals()
    {
        if (!CanImportSignals)
        {
            return;
        }

        var path = _dialogs.OpenSignalsFile();
        if (path is null)
        {
            return;
        }

        try
        {
            var rows = path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
                ? Engine.Io.SignalTableIo.ImportCsv(path)
                : Engine.Io.SignalTableIo.ImportXlsx(path);

            // Apply works on a copied list that is then handed back through SetSignals, and its
            // return value is reported as the number of updated signals. Rows are rebuilt from the
            // session afterwards, so the UI shows exactly what was stored.
            var working = _session.Signals.ToList();
            var updated = Engine.Io.SignalTableIo.Apply(rows, working);
            _session.SetSignals(working);
            RebuildSignalRows();
            AutoSave();

            _log.Information("Imported signal configuration: {Count} signal(s) updated.", updated);
            _dialogs.Info($"{updated}", Resources.Strings.ImportSignals);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Signal import failed");
            _dialogs.Info(ex.Message, Resources.Strings.ImportSignals);
        }
    }

    [RelayCommand]
    private void About()
    {
        _dialogs.ShowAbout();
    }

    /// <summary>
    /// Opens the options dialog (interface language) and applies the result.
    /// The language change triggers the restart prompt via
    /// <see cref="SetLanguage"/>.
    /// </summary>
    [RelayCommand]
    private void Options()
    {
        // Only a non-empty result that differs from the stored language is applied; cancelling or
        // keeping the same language does nothing.
        var language = _dialogs.ShowOptions(_settings.Language);
        if (!string.IsNullOrEmpty(language) && language != _settings.Language)
        {
            SetLanguage(language);
        }
    }

    /// <summary>
    /// Only reachable in client mode with an endpoint set. A fresh browser is created per call,
    /// connected, and handed to the browse dialog; a non-empty node id chosen there is written to
    /// the row. The browser is always disposed afterwards, and disposal errors are swallowed so
    /// they never hide the real outcome.
    /// </summary>
    [RelayCommand]
    private async Task BrowseNode(SignalRowViewModel? row)
    {
        if (row is null || !IsClientMode)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(ClientEndpoint))
        {
            _dialogs.Info(Resources.Strings.ClientEndpointMissing, Resources.Strings.BrowseServer);
            return;
        }

        var browser = _browserFactory.Create();
        try
        {
            await browser.ConnectAsync(ClientEndpoint, CancellationToken.None).ConfigureAwait(true);
            var nodeId = _dialogs.ShowBrowse(browser);
            if (!string.IsNullOrEmpty(nodeId))
            {
                row.RemoteNodeId = nodeId;
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, "OPC browse failed");
            _dialogs.Info(ex.Message, Resources.Strings.BrowseServer);
        }
        finally
        {
            try
            {
                await browser.DisposeAsync();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Client mode: browse the OPC server and bind every exposed signal to a
    /// server variable whose browse name matches the canonical signal name.
    /// </summary>
    [RelayCommand]
    private async Task AutoMap()
    {
        if (!CanAutoMap)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(ClientEndpoint))
        {
            _dialogs.Info(Resources.Strings.ClientEndpointMissing, Resources.Strings.AutoMap);
            return;
        }

        var browser = _browserFactory.Create();
        try
        {
            await browser.ConnectAsync(ClientEndpoint, CancellationToken.None).ConfigureAwait(true);
            var nodes = await browser.CollectVariablesAsync(CancellationToken.None).ConfigureAwait(true);

            // Browse names are matched case-insensitively, and TryAdd keeps the first node seen
            // for a name, so when two server variables share a browse name the one collected first
            // wins.
            var byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var n in nodes)
            {
                if (!string.IsNullOrEmpty(n.BrowseName))
                {
                    byName.TryAdd(n.BrowseName, n.NodeId);
                }
            }

            var rows = InputSignals.Concat(OutputSignals).ToList();
            var overwrite = false;
            // The overwrite question appears only when at least one exposed row already has a node
            // id. Without it, or if the user declines, rows that are already mapped are skipped.
            if (rows.Any(r => r.Exposed && !string.IsNullOrWhiteSpace(r.RemoteNodeId)))
            {
                overwrite = _dialogs.Confirm(Resources.Strings.AutoMapOverwrite, Resources.Strings.AutoMap);
            }

            var matched = 0;
            foreach (var row in rows)
            {
                if (!row.Exposed || (!overwrite && !string.IsNullOrWhiteSpace(row.RemoteNodeId)))
                {
                    continue;
                }

                // The sanitized signal name is looked up first and the raw name second, so a
                // server that uses either spelling is matched.
                var key = Engine.Scl.SclGenerator.Sanitize(row.Name);
                if (byName.TryGetValue(key, out var nodeId) || byName.TryGetValue(row.Name, out nodeId))
                {
                    row.RemoteNodeId = nodeId;
                    matched++;
                }
            }

            AutoSave();
            // The total counts all exposed rows, including skipped ones, e.g. 12 exposed rows with
            // 3 already mapped, no overwrite and 7 name hits logs "7 of 12".
            _log.Information("Auto-map: {Matched} of {Total} exposed signal(s) mapped by name.", matched, rows.Count(r => r.Exposed));
            _dialogs.Info(string.Format(Resources.Strings.AutoMapResult, matched), Resources.Strings.AutoMap);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Auto-map failed");
            _dialogs.Info(ex.Message, Resources.Strings.AutoMap);
        }
        finally
        {
            try
            {
                await browser.DisposeAsync();
            }
            catch
            {
                // ignore disposal failures after a failed connect
            }
        }
    }

    /// <summary>
    /// Switches the UI language: persists the choice, updates the checkmark and
    /// offers to restart the application so the change takes effect.
    /// </summary>
    [RelayCommand]
    private void SetLanguage(string? culture)
    {
        if (string.IsNullOrEmpty(culture) || culture == _settings.Language)
        {
            return;
        }

        _settings.Language = culture;
        _settingsStore.Save(_settings);
        SelectedLanguage = culture;

        if (_dialogs.Confirm(Resources.Strings.RestartRequired, Resources.Strings.RestartTitle))
        {
            RestartApplication();
        }
    }

    /// <summary>
    /// Empties both the retained and the visible log and recomputes the counts, which all become
    /// zero.
    /// </summary>
    [RelayCommand]
    private void ClearLog()
    {
        _allLog.Clear();
        LogEntries.Clear();
        UpdateLogCounts();
    }

    /// <summary>
    /// Properties are assigned in order with saving suppressed. Any role string other than
    /// "Client", compared case-insensitively, becomes Server. The model is reloaded only if its
    /// path still exists, and stored signals replace the defaults only when the file has any. The
    /// finally block clears the guard even when loading throws.
    /// </summary>
    private void LoadProjectFile(string path)
    {
        try
        {
            _suppressSave = true;
            var file = _projectStore.Load(path);
            _currentProjectPath = path;
            _projectWithoutModel = string.IsNullOrEmpty(file.FmuPath) ? null : file;

            SelectedOpcRole = string.Equals(file.Opc.Role, "Client", StringComparison.OrdinalIgnoreCase) ? OpcRole.Client : OpcRole.Server;
            ServerEndpoint = file.Opc.ServerEndpoint;
            ClientEndpoint = file.Opc.ClientEndpoint;
            ExposeParameters = file.Opc.ExposeParameters;
            StepSize = file.Simulation.StepSize;
            // The text mirrors are set after their numbers so the textboxes show the loaded
            // values; parsing that text back yields the same number, so no further change fires.
            StepSizeText = StepSize.ToString(CultureInfo.InvariantCulture);
            SpeedFactor = file.Simulation.SpeedFactor;
            SpeedFactorText = SpeedFactor.ToString(CultureInfo.InvariantCulture);

            // A project whose model file is missing still loads its settings and is registered as
            // recent, but the previous model state stays in place; the project keeps its own model
            // path and signals on save.
            if (!string.IsNullOrEmpty(file.FmuPath) && File.Exists(file.FmuPath))
            {
                var meta = _session.LoadFmu(file.FmuPath, ExposeParameters);
                _fmuPath = file.FmuPath;
                PopulateFmuInfo(meta);
                if (file.Signals.Count > 0)
                {
                    _session.SetSignals(file.ToSignalMappings());
                }

                RebuildSignalRows();
                HasFmu = true;
                StatusText = meta.ModelName;
                _projectWithoutModel = null;
            }

            RegisterRecent(path);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Failed to open project {Path}", path);
            _dialogs.Info(ex.Message, Resources.Strings.OpenProject);
        }
        finally
        {
            _suppressSave = false;
        }
    }

    /// <summary>
    /// Collects the current UI settings and the session's signals into a new project object; the
    /// name comes from the project path, or "model" when none is set.
    /// </summary>
    private ProjectFile BuildProjectFile()
    {
        var name = _currentProjectPath is null ? "model" : Path.GetFileNameWithoutExtension(_currentProjectPath);
        var file = new ProjectFile
        {
            Name = name,
            FmuPath = _projectWithoutModel?.FmuPath ?? (HasFmu ? _fmuPath : ""),
            Simulation = new SimSettings { StepSize = StepSize, SpeedFactor = SpeedFactor },
            Opc = new OpcSettings
            {
                Role = SelectedOpcRole.ToString(),
                ServerEndpoint = ServerEndpoint,
                ClientEndpoint = ClientEndpoint,
                ExposeParameters = ExposeParameters
            }
        };
        file.SetSignals(_projectWithoutModel?.ToSignalMappings() ?? _session.Signals);
        return file;
    }

    /// <summary>
    /// Called from config hooks, row edits and commands. Failures are only logged as warnings so a
    /// bad disk never interrupts editing.
    /// </summary>
    private void AutoSave()
    {
        if (_suppressSave || _currentProjectPath is null)
        {
            return;
        }

        try
        {
            _projectStore.Save(_currentProjectPath, BuildProjectFile());
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Auto-save failed");
        }
    }

    /// <summary>
    /// With no project path this behaves as Save As; otherwise it overwrites the current file and
    /// shows its name.
    /// </summary>
    [RelayCommand]
    private void SaveProject()
    {
        if (_currentProjectPath is null)
        {
            SaveProjectAs();
            return;
        }

        try
        {
            _projectStore.Save(_currentProjectPath, BuildProjectFile());
            StatusText = Path.GetFileNameWithoutExtension(_currentProjectPath);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Save failed");
            _dialogs.Info(ex.Message, Resources.Strings.Save);
        }
    }

    /// <summary>Saves the project under a new name/location; keeps it as the working file.</summary>
    [RelayCommand]
    private void SaveProjectAs()
    {
        var suggested = _currentProjectPath is null ? "model.hvp" : Path.GetFileName(_currentProjectPath);
        var path = _dialogs.SaveProjectAs(suggested);
        if (path is null)
        {
            return;
        }

        try
        {
            // The path is assigned before saving so BuildProjectFile takes the project name from
            // the new file.
            _currentProjectPath = path;
            _projectStore.Save(path, BuildProjectFile());
            RegisterRecent(path);
            StatusText = Path.GetFileNameWithoutExtension(path);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Save As failed");
            _dialogs.Info(ex.Message, Resources.Strings.SaveAs);
        }
    }

    /// <summary>
    /// The recent list is rebuilt from the settings after AddRecent, so the UI shows the same order
    /// and contents that were stored.
    /// </summary>
    private void RegisterRecent(string path)
    {
        _settings.AddRecent(path);
        _settingsStore.Save(_settings);
        RecentProjects.Clear();
        foreach (var p in _settings.RecentProjects)
        {
            RecentProjects.Add(p);
        }
    }

    /// <summary>
    /// Each row's Changed callback is AutoSave, so an edit in the grid writes the project file
    /// immediately. Rows are recreated from scratch, so any row state not held in the signal is
    /// lost.
    /// </summary>
    private void RebuildSignalRows()
    {
        InputSignals.Clear();
        OutputSignals.Clear();
        foreach (var signal in _session.Signals)
        {
            var row = new SignalRowViewModel(signal) { Changed = AutoSave };
            if (signal.Causality == FmiCausality.Output)
            {
                OutputSignals.Add(row);
            }
            else
            {
                InputSignals.Add(row);
            }
        }
    }

    /// <summary>
    /// Optional metadata that is null shows as an empty string, platforms are joined with ", ", and
    /// a missing default experiment shows as "-".
    /// </summary>
    private void PopulateFmuInfo(FmuMeta meta)
    {
        FmuModelName = meta.ModelName;
        FmuFmiVersion = meta.FmiVersion;
        FmuGuid = meta.Guid;
        FmuModelIdentifier = meta.ModelIdentifier;
        FmuGenerationTool = meta.GenerationTool ?? "";
        FmuGenerationDate = meta.GenerationDate ?? "";
        FmuDescription = meta.Description ?? "";
        FmuPlatforms = string.Join(", ", meta.Platforms);
        FmuVarCounts = $"{Resources.Strings.Inputs}: {meta.Inputs.Count()}   {Resources.Strings.Outputs}: {meta.Outputs.Count()}   {Resources.Strings.Parameters}: {meta.Parameters.Count()}";
        FmuDefaultExperiment = meta.DefaultExperiment is { } de
            ? $"start={Fmt(de.StartTime)}  stop={Fmt(de.StopTime)}  tol={Fmt(de.Tolerance)}  step={Fmt(de.StepSize)}"
            : "-";
        var cap = meta.Capabilities;
        FmuCapabilities =
            $"varStep={cap.CanHandleVariableCommunicationStepSize}, interp={cap.CanInterpolateInputs}, " +
            $"getSetState={cap.CanGetAndSetFMUstate}, serialize={cap.CanSerializeFMUstate}, " +
            $"oncePerProcess={cap.CanBeInstantiatedOnlyOncePerProcess}";
    }

    /// <summary>
    /// Prints up to six decimals with the invariant culture, e.g. 1.23456789 becomes "1.234568" and
    /// 2.5 becomes "2.5"; null prints "-".
    /// </summary>
    private static string Fmt(double? d) => d is null ? "-" : d.Value.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>
    /// Runs on every 100 ms tick. Live values are looked up by value reference, and rows with no
    /// entry keep their last shown value. Statistics, simulation and OPC state are refreshed even
    /// with no model loaded.
    /// </summary>
    private void RefreshLive()
    {
        if (HasFmu)
        {
            var values = _session.ReadLiveValues();
            foreach (var row in InputSignals)
            {
                if (values.TryGetValue(row.ValueReference, out var v))
                {
                    row.UpdateLive(v);
                }
            }

            foreach (var row in OutputSignals)
            {
                if (values.TryGetValue(row.ValueReference, out var v))
                {
                    row.UpdateLive(v);
                }
            }
        }

        var stats = _session.Statistics;
        RtSimTime = stats.SimTime.ToString("0.###", CultureInfo.InvariantCulture);
        RtSteps = stats.StepCount.ToString();
        RtLoopHz = stats.LoopHz.ToString("0.#", CultureInfo.InvariantCulture);
        RtReads = stats.OpcReadCount.ToString();
        RtWrites = stats.OpcWriteCount.ToString();
        // The last-update time is formatted with the current culture, unlike the numeric fields.
        RtLastUpdate = stats.LastUpdate.ToString("HH:mm:ss.fff");

        SyncSimStates();
        IsOpcRunning = _session.IsOpcRunning;
        OpcStateText = _session.OpcState.ToString();
        OpcDiagnostics = FormatDiagnostics(_session.GetOpcDiagnostics());
    }

    /// <summary>
    /// Lighter than RefreshLive: it updates only the state flags and the OPC state text in response
    /// to session events, without touching values or statistics.
    /// </summary>
    private void SyncFromSession()
    {
        SyncSimStates();
        IsOpcRunning = _session.IsOpcRunning;
        OpcStateText = _session.OpcState.ToString();
    }

    /// <summary>
    /// Returns an empty string when there is no diagnostics object. Server and client roles show
    /// different field sets, one per line, with labels from the localized resources.
    /// </summary>
    private static string FormatDiagnostics(OpcDiagnostics? diag)
    {
        if (diag is null)
        {
            return "";
        }

        if (diag.Role == OpcRole.Server)
        {
            return $"{Resources.Strings.State}: {diag.State}\n{Resources.Strings.Endpoint}: {diag.Endpoint}\n{Resources.Strings.Namespace}: {diag.NamespaceUri}\n{Resources.Strings.ExposedNodes}: {diag.ExposedNodeCount}\n{Resources.Strings.ConnectedClients}: {diag.ConnectedClientCount}\n{Resources.Strings.Uptime}: {diag.Uptime:hh\\:mm\\:ss}\n{Resources.Strings.LastError}: {diag.LastError}";
        }

        return $"{Resources.Strings.State}: {diag.State}\n{Resources.Strings.Endpoint}: {diag.Endpoint}\n{Resources.Strings.ServerInfo}: {diag.ServerInfo}\n{Resources.Strings.Session}: {diag.SessionId}\n{Resources.Strings.MonitoredItems}: {diag.MonitoredItemCount}\n{Resources.Strings.Reconnects}: {diag.ReconnectCount}\n{Resources.Strings.LastError}: {diag.LastError}";
    }

    /// <summary>
    /// May be raised on a logging thread, so appending is dispatched to the UI thread where the
    /// collections are bound.
    /// </summary>
    private void OnLogEntry(object? sender, UiLogEntry e)
    {
        Dispatch(() => AppendLog(e));
    }

    /// <summary>
    /// Full retained log, capped at 500 entries; the visible collection is always rebuilt from it,
    /// so hidden entries reappear when their category is switched back on.
    /// </summary>
    private readonly System.Collections.Generic.List<UiLogEntry> _allLog = [];

    /// <summary>
    /// Drops the oldest entries until 500 remain, e.g. the 501st entry evicts the first. Counts are
    /// recomputed over the full list every time. The visible list has its own 500 cap because it
    /// only grows through this path.
    /// </summary>
    private void AppendLog(UiLogEntry e)
    {
        _allLog.Add(e);
        while (_allLog.Count > 500)
        {
            _allLog.RemoveAt(0);
        }

        UpdateLogCounts();
        if (PassesFilter(e))
        {
            LogEntries.Add(e);
            while (LogEntries.Count > 500)
            {
                LogEntries.RemoveAt(0);
            }
        }
    }

    /// <summary>
    /// Visible entries keep their original order, and since the full log never exceeds 500 entries
    /// the rebuilt view stays within the same bound.
    /// </summary>
    private void RebuildLogView()
    {
        LogEntries.Clear();
        foreach (var e in _allLog)
        {
            if (PassesFilter(e))
            {
                LogEntries.Add(e);
            }
        }
    }

    private void UpdateLogCounts()
    {
        var errors = 0;
        var warnings = 0;
        var messages = 0;
        foreach (var e in _allLog)
        {
            switch (Categorize(e.Level))
            {
                case LogCategory.Error:
                    errors++;
                    break;
                case LogCategory.Warning:
                    warnings++;
                    break;
                default:
                    messages++;
                    break;
            }
        }

        ErrorCount = errors;
        WarningCount = warnings;
        MessageCount = messages;
    }

    private void NotifyCommandStates()
    {
        OnPropertyChanged(nameof(CanStartOpc));
        OnPropertyChanged(nameof(CanStopOpc));
        OnPropertyChanged(nameof(CanGenerateScl));
        OnPropertyChanged(nameof(CanExportSignals));
        OnPropertyChanged(nameof(CanImportSignals));
        OnPropertyChanged(nameof(CanAutoMap));
    }

    /// <summary>
    /// Runs the action inline when there is no application (design time or tests) or when already
    /// on the UI thread. Otherwise it is queued asynchronously, so the caller never blocks on the
    /// dispatcher.
    /// </summary>
    private static void Dispatch(Action action)
    {
        var app = System.Windows.Application.Current;
        if (app is null || app.Dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            app.Dispatcher.BeginInvoke(action);
        }
    }

    /// <summary>
    /// Starts a new instance of the same executable before shutting down this one. If the process
    /// path is unknown, the application just shuts down.
    /// </summary>
    private static void RestartApplication()
    {
        var exe = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(exe))
        {
            System.Diagnostics.Process.Start(exe);
        }
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>Called after window load to restore the last project.</summary>
    public void Initialize()
    {
        // Restores the last project only if its file still exists; otherwise the status is set to
        // ready and nothing else is loaded.
        if (!string.IsNullOrEmpty(_settings.LastProjectPath) && File.Exists(_settings.LastProjectPath))
        {
            LoadProjectFile(_settings.LastProjectPath);
            return;
        }

        StatusText = Resources.Strings.Ready;
    }

    /// <summary>
    /// Private filter category used by Categorize, the log filter and the counters.
    /// </summary>
    private enum LogCategory
    {
        Error,
        Warning,
        Message
    }
}
