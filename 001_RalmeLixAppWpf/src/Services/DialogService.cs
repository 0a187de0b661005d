/*
 * Implements IDialogService with Win32 file and folder dialogs, WPF message boxes and the app's
 * own modal windows. Each picker builds a dialog, shows it modally and returns the chosen path
 * only when ShowDialog returns true; cancelling or closing yields null, so every caller must
 * handle null. Save dialogs prefill the suggested name and append the default extension when the
 * user types none. The custom windows are owned by the current main window when there is one, and
 * their result is read from the window only after it closes.
 */
using Microsoft.Win32;

namespace RalmeLix.App.Wpf.Services;

/// <summary>Implementación WPF de los diálogos de archivo / confirmación.</summary>
public sealed class DialogService : IDialogService
{
    /// <inheritdoc />
    public string? OpenFmu()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Load FMU",
            Filter = "FMU files (*.fmu)|*.fmu|All files (*.*)|*.*",
            CheckFileExists = true
        };
        // ShowDialog returns bool?, so comparing with true treats both false and null as a cancel.
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }

    /// <inheritdoc />
    public string? OpenProject()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Open project",
            Filter = "Nornemex Virtual Plant project (*.hvp)|*.hvp|All files (*.*)|*.*",
            CheckFileExists = true
        };
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }

    /// <inheritdoc />
    public string? SaveProjectAs(string suggestedName)
    {
        // With AddExtension and DefaultExt set, typing "plant" returns a path ending in
        // "plant.hvp".
        var dlg = new SaveFileDialog
        {
            Title = "New project",
            Filter = "Nornemex Virtual Plant project (*.hvp)|*.hvp",
            FileName = suggestedName,
            DefaultExt = ".hvp",
            AddExtension = true
        };
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }

    /// <inheritdoc />
    public string? SaveScl(string suggestedName)
    {
        var dlg = new SaveFileDialog
        {
            Title = "Generate PLC blocks (SCL)",
            Filter = "SCL source (*.scl)|*.scl|All files (*.*)|*.*",
            FileName = suggestedName,
            DefaultExt = ".scl",
            AddExtension = true
        };
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }

    /// <inheritdoc />
    public string? SaveSignalsFile(string suggestedName)
    {
        // Excel is both the first filter and the default extension, so a bare name such as
        // "signals" comes back as "signals.xlsx".
        var dlg = new SaveFileDialog
        {
            Title = "Export signals",
            Filter = "Excel workbook (*.xlsx)|*.xlsx|CSV file (*.csv)|*.csv",
            FileName = suggestedName,
            DefaultExt = ".xlsx",
            AddExtension = true
        };
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }

    /// <inheritdoc />
    public string? OpenSignalsFile()
    {
        // The first filter combines both formats, so either kind of file shows without switching
        // filters.
        var dlg = new OpenFileDialog
        {
            Title = "Import signals",
            Filter = "Signal files (*.xlsx;*.csv)|*.xlsx;*.csv|Excel workbook (*.xlsx)|*.xlsx|CSV file (*.csv)|*.csv|All files (*.*)|*.*",
            CheckFileExists = true
        };
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }

    /// <inheritdoc />
    public string? PickFolder(string title)
    {
        var dlg = new OpenFolderDialog { Title = title };
        return dlg.ShowDialog() == true ? dlg.FolderName : null;
    }

    /// <inheritdoc />
    public void ShowAbout()
    {
        // If Application.Current or its MainWindow is null, the null-conditional leaves Owner null
        // and the window opens without an owner.
        var dlg = new AboutWindow { Owner = System.Windows.Application.Current?.MainWindow };
        dlg.ShowDialog();
    }

    /// <inheritdoc />
    public string? ShowOptions(string currentLanguage)
    {
        var dlg = new OptionsWindow(currentLanguage) { Owner = System.Windows.Application.Current?.MainWindow };
        // SelectedLanguage is read only when the window closed with true; otherwise null is
        // returned and the current language is left to the caller.
        return dlg.ShowDialog() == true ? dlg.SelectedLanguage : null;
    }

    /// <inheritdoc />
    public string? ShowBrowse(RalmeLix.Core.Ports.IOpcBrowser connectedBrowser)
    {
        var dlg = new OpcBrowseWindow(connectedBrowser) { Owner = System.Windows.Application.Current?.MainWindow };
        return dlg.ShowDialog() == true ? dlg.SelectedNodeId : null;
    }

    /// <inheritdoc />
    public bool Confirm(string message, string title) =>
        System.Windows.MessageBox.Show(
            message, title,
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes;

    /// <inheritdoc />
    public void Info(string message, string title) =>
        System.Windows.MessageBox.Show(
            message, title,
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information);
}
