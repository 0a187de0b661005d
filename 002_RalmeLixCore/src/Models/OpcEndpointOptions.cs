using RalmeLix.Core.Enums;

namespace RalmeLix.Core.Models;

/// <summary>
/// Configuration options for OPC UA endpoints.
/// </summary>
public sealed class OpcEndpointOptions
{
    /// <summary>Server mode: listen URL.</summary>
    public string ServerEndpoint { get; set; } = "opc.tcp://localhost:4841";

    /// <summary>Server mode: namespace URI.</summary>
    public string NamespaceUri { get; set; } = "urn:nornemex:virtualplant";

    /// <summary>Client mode: remote endpoint URL.</summary>
    public string? ClientEndpoint { get; set; }

    /// <summary>Role: server or client.</summary>
    public OpcRole Role { get; set; }

    /// <summary>Default publishing interval for server mode.</summary>
    public double PublishingIntervalMs { get; set; } = 100;
}
