/*
 * The Options window's code-behind: offers the interface languages with the current one chosen,
 * and on OK keeps the choice in SelectedLanguage for DialogService to read.
 */
using System.Windows;

namespace RalmeLix.App.Wpf;

/// <summary>Modal options window (interface language).</summary>
public partial class OptionsWindow : Window
{
    public OptionsWindow(string currentLanguage)
    {
        InitializeComponent();
        LanguageBox.ItemsSource = new[] { "hr", "en", "de" };
        LanguageBox.SelectedItem = currentLanguage;
        SelectedLanguage = currentLanguage;
    }

    /// <summary>The chosen language code, read after the window closed with OK.</summary>
    public string SelectedLanguage { get; private set; }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        SelectedLanguage = LanguageBox.SelectedItem as string ?? SelectedLanguage;
        DialogResult = true;
    }
}
