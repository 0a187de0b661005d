using RalmeLix.Core.Models;

namespace RalmeLix.Core.Ports;

/// <summary>
/// Browses and reads nodes from a remote OPC UA server.
/// </summary>
public interface IOpcBrowser : IAsyncDisposable
{
    /// <summary>
    /// Connects to the remote endpoint.
    /// </summary>
    Task ConnectAsync(string endpointUrl, CancellationToken ct);

    /// <summary>
    /// Browses child nodes under the specified parent.
    /// </summary>
    Task<IReadOnlyList<OpcBrowseNode>> BrowseAsync(string parentNodeId, CancellationToken ct);

    /// <summary>
    /// Recursively collects all variable nodes reachable from Objects.
    /// </summary>
    Task<IReadOnlyList<OpcBrowseNode>> CollectVariablesAsync(CancellationToken ct);
}
