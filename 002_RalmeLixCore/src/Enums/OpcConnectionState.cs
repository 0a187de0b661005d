/*
 * Lifecycle states of an endpoint; Stopped is zero, the default value.
 */
namespace RalmeLix.Core.Enums;

/// <summary>
/// Current operational state of an OPC UA endpoint.
/// </summary>
public enum OpcConnectionState
{
    Stopped,
    Starting,
    Running,
    Reconnecting,
    Faulted
}
