/*
 * The browse window's code-behind: fills the tree from the Objects folder of the connected
 * browser, loads a node's children when it is first expanded, and offers the chosen variable's
 * node id as SelectedNodeId.
 */
using System.Windows;
using System.Windows.Controls;
using RalmeLix.Core.Models;
using RalmeLix.Core.Ports;

namespace RalmeLix.App.Wpf;

/// <summary>Modal picker of a remote OPC UA variable.</summary>
public partial class OpcBrowseWindow : Window
{
    /// <summary>Stands in a node with children until it is expanded and they are loaded.</summary>
    private const string Pending = "…";

    private readonly IOpcBrowser _browser;

    public OpcBrowseWindow(IOpcBrowser browser)
    {
        _browser = browser;
        InitializeComponent();
    }

    /// <summary>Node id of the chosen variable, read after the window closed with OK.</summary>
    public string? SelectedNodeId { get; private set; }

    private async void OnLoaded(object sender, RoutedEventArgs e) => await FillAsync(Tree.Items, string.Empty);

    private async Task FillAsync(ItemCollection items, string parentNodeId)
    {
        items.Clear();
        foreach (var node in await _browser.BrowseAsync(parentNodeId, CancellationToken.None))
        {
            var item = new TreeViewItem { Header = $"{node.DisplayName}  ({node.NodeId})", Tag = node };
            if (node.HasChildren) item.Items.Add(Pending);
            items.Add(item);
        }
    }

    private async void OnExpanded(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is TreeViewItem { Tag: OpcBrowseNode node } item
            && item.Items.Count == 1 && Equals(item.Items[0], Pending))
        {
            await FillAsync(item.Items, node.NodeId);
        }
    }

    private void OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        var node = (e.NewValue as TreeViewItem)?.Tag as OpcBrowseNode;
        SelectedNodeId = node is { IsVariable: true } ? node.NodeId : null;
        OkButton.IsEnabled = SelectedNodeId is not null;
    }

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
}
