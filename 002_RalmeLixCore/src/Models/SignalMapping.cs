/*
 * Links one model variable, found by value reference, to an OPC UA node with matching FMI and OPC
 * types; a new mapping is exposed by default.
 */
using RalmeLix.Core.Enums;

namespace RalmeLix.Core.Models;

/// <summary>
/// Mapping between an FMU variable (valueReference) and an OPC UA node.
/// </summary>
public sealed class SignalMapping
{
    public uint ValueReference { get; set; }
    public string Name { get; set; } = string.Empty;
    public FmiCausality Causality { get; set; }
    public FmiType FmiType { get; set; }
    public OpcDataType OpcType { get; set; }
    public bool Exposed { get; set; } = true;
    public string? RemoteNodeId { get; set; }
}
