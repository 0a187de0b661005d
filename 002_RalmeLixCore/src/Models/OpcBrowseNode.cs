namespace RalmeLix.Core.Models;

/// <summary>
/// A single node returned from an OPC UA browse of a remote server.
/// </summary>
public sealed record OpcBrowseNode(
    string NodeId,
    string DisplayName,
    string BrowseName,
    bool IsVariable,
    bool HasChildren);
