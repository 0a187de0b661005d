/*
 * Starts the program: the UI log sink, the per-user settings, the interface language, the logger,
 * the services and the main window, whose view model restores the last project once the window
 * has loaded. On exit the session is torn down and the log flushed.
 */
using System.Globalization;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using RalmeLix.App.Wpf.Resources;
using RalmeLix.App.Wpf.Services;
using RalmeLix.App.Wpf.ViewModels;
using RalmeLix.Core.Ports;
using RalmeLix.Engine;
using RalmeLix.Engine.Logging;
using RalmeLix.Engine.Persistence;
using RalmeLix.Engine.Session;
using RalmeLix.Fmi.Fmi2;
using RalmeLix.Opc;
using RalmeLix.Opc.Client;
using Serilog;

namespace RalmeLix.App.Wpf;

/// <summary>Application entry: composition root and main window.</summary>
public partial class App : Application
{
    private ServiceProvider? _services;
    private Serilog.Core.Logger? _log;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var sink = new UiLogSink();
        // The settings are read before the logger exists, since they hold its level and the language.
        var settings = new SettingsStore(Serilog.Core.Logger.None).Load();
        var culture = CultureInfo.GetCultureInfo(settings.Language);
        Strings.Culture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;

        _log = LoggingSetup.CreateLogger(settings.LogLevel, sink);
        Log.Logger = _log;

        _services = new ServiceCollection()
            .AddNornemexEngine()
            .AddSingleton<IFmuLoader, NativeFmuLoader>()
            .AddSingleton<IOpcEndpointFactory, OpcEndpointFactory>()
            .AddSingleton<IOpcBrowserFactory, OpcBrowserFactory>()
            .AddSingleton<IDialogService, DialogService>()
            .AddSingleton<ILogger>(_log)
            .AddSingleton(sink)
            .AddSingleton(settings)
            .AddSingleton<MainViewModel>()
            .AddSingleton<MainWindow>()
            .BuildServiceProvider();

        var viewModel = _services.GetRequiredService<MainViewModel>();
        var window = _services.GetRequiredService<MainWindow>();
        window.DataContext = viewModel;
        window.Loaded += (_, _) => viewModel.Initialize();
        MainWindow = window;
        _log.Information("Started (language {Language})", settings.Language);
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _services?.GetService<SessionService>()?.Dispose();
        _log?.Dispose();
        base.OnExit(e);
    }
}
