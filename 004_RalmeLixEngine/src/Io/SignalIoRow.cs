namespace RalmeLix.Engine.Io;

/// <summary>One row of signal I/O data.</summary>
public sealed record SignalIoRow(
    uint ValueReference,
    string OpcType,
    bool? Exposed,
    string? RemoteNodeId);
