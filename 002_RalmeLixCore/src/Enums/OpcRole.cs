/*
 * Server or client role; Server is the default when unset.
 */
namespace RalmeLix.Core.Enums;

/// <summary>
/// Role an OPC UA endpoint plays within the virtual plant.
/// </summary>
public enum OpcRole
{
    Server,
    Client
}
