using RalmeLix.Core.Enums;
using RalmeLix.Core.Models;

namespace RalmeLix.Core.Ports;

/// <summary>
/// Abstraction over OPC UA server and client endpoints.
/// Adapters implement this interface to read/write signals independent of the underlying stack.
/// </summary>
public interface IOpcEndpoint : IAsyncDisposable
{
    /// <summary>Role of this endpoint (Server or Client).</summary>
    OpcRole Role { get; }

    /// <summary>Current operational state.</summary>
    OpcConnectionState State { get; }

    /// <summary>Raised when State changes.</summary>
    event EventHandler<OpcConnectionState>? StateChanged;

    /// <summary>
    /// Starts the endpoint with the given signal mappings.
    /// </summary>
    Task StartAsync(IReadOnlyList<SignalMapping> signals, CancellationToken ct);

    /// <summary>
    /// Stops the endpoint and releases resources.
    /// </summary>
    Task StopAsync(CancellationToken ct);

    /// <summary>
    /// Writes FMU outputs to the OPC UA tags (server side) or host layer (client side).
    /// </summary>
    void PublishOutputs(IReadOnlyList<SignalValue> outputs);

    /// <summary>
    /// Reads remote inputs into the provided buffer.
    /// </summary>
    void ReadInputs(IList<SignalValue> inputs);

    /// <summary>
    /// Returns a live diagnostics snapshot.
    /// </summary>
    OpcDiagnostics GetDiagnostics();
}
