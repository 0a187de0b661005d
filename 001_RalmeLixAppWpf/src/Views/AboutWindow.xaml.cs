/*
 * The About window's code-behind: shows the program's assembly version beside the Version label.
 */
using System.Windows;
using RalmeLix.App.Wpf.Resources;

namespace RalmeLix.App.Wpf;

/// <summary>Modal About window.</summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        VersionText.Text = $"{Strings.Version}: {typeof(AboutWindow).Assembly.GetName().Version}";
    }
}
