/*
 * Describes one OPC UA endpoint's status as a mutable snapshot. Some properties apply only in
 * server role and others only in client role, and the unused ones keep their defaults. Uptime is
 * not stored but computed on every read from StartedAtUtc against the current UTC clock, so two
 * reads taken one second apart differ by one second, and it stays zero while StartedAtUtc is null.
 */
using RalmeLix.Core.Enums;

namespace RalmeLix.Core.Models;

/// <summary>
/// Live diagnostics snapshot for an OPC UA endpoint (server or client).
/// </summary>
public sealed class OpcDiagnostics
{
    /// <summary>
    /// Role shows which of the server-mode or client-mode properties below carry meaning.
    /// </summary>
    public OpcRole Role { get; set; }
    /// <summary>
    /// Defaults to Stopped, the first enum member, when never assigned.
    /// </summary>
    public OpcConnectionState State { get; set; }
    public string? Endpoint { get; set; }

    /// <summary>Last error message, or null if none.</summary>
    public string? LastError { get; set; }

    /// <summary>UTC timestamp when the endpoint was started, or null if never.</summary>
    public DateTimeOffset? StartedAtUtc { get; set; }

    /// <summary>Uptime since start, or zero if not started.</summary>
    public TimeSpan Uptime => StartedAtUtc.HasValue
        ? DateTimeOffset.UtcNow - StartedAtUtc.Value
        : TimeSpan.Zero;

    /// <summary>Session namespace URI.</summary>
    public string? NamespaceUri { get; set; }

    /// <summary>Number of nodes currently exposed as signals.</summary>
    public int ExposedNodeCount { get; set; }

    /// <summary>Number of connected clients (server mode only).</summary>
    public int ConnectedClientCount { get; set; }

    /// <summary>Connected client identifiers (server mode only).</summary>
    public IReadOnlyList<string> ConnectedClients { get; set; } = Array.Empty<string>();

    /// <summary>Server build/info string if available.</summary>
    public string? ServerInfo { get; set; }

    /// <summary>OPC UA session identifier if applicable.</summary>
    public string? SessionId { get; set; }

    /// <summary>Publishing interval in milliseconds (server mode).</summary>
    public double PublishingIntervalMs { get; set; }

    /// <summary>Sampling interval in milliseconds (client mode).</summary>
    public double SamplingIntervalMs { get; set; }

    /// <summary>Number of active monitored items (client mode).</summary>
    public int MonitoredItemCount { get; set; }

    /// <summary>Number of reconnection attempts (client mode).</summary>
    public int ReconnectCount { get; set; }
}
