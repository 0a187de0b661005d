/*
 * The main window's code-behind: its content is bound to MainViewModel, which App sets as the
 * DataContext.
 */
using System.Windows;

namespace RalmeLix.App.Wpf;

/// <summary>Main window of the program.</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
