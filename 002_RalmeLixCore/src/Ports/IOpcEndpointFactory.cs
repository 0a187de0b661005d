/*
 * Builds an IOpcEndpoint from OpcEndpointOptions, which include the server or client role.
 */
using RalmeLix.Core.Models;

namespace RalmeLix.Core.Ports;

/// <summary>
/// Creates OPC UA endpoints for the specified role and options.
/// </summary>
public interface IOpcEndpointFactory
{
    IOpcEndpoint Create(OpcEndpointOptions options);
}
