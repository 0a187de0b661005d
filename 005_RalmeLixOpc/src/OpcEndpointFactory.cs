using RalmeLix.Core.Enums;
using RalmeLix.Core.Models;
using RalmeLix.Core.Ports;
using RalmeLix.Opc.Client;
using RalmeLix.Opc.Server;
using Serilog;
using ILogger = Serilog.ILogger;

namespace RalmeLix.Opc;

/// <summary>
/// Composition of the engine's OPC ports. The application layer depends only on
/// <c>IOpcEndpoint</c>; this factory is the single place that knows the concrete server/client types.
/// </summary>
public sealed class OpcEndpointFactory : IOpcEndpointFactory
{
    private readonly ILogger _log;

    public OpcEndpointFactory(ILogger log) => _log = log ?? Log.Logger;

    public OpcEndpointFactory() : this(Log.Logger) { }

    public IOpcEndpoint Create(OpcEndpointOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        return options.Role switch
        {
            OpcRole.Server => new OpcUaServerEndpoint(options, _log),
            OpcRole.Client => new OpcUaClientEndpoint(options, _log),
            _ => throw new ArgumentOutOfRangeException(nameof(options), options.Role, "Unsupported OPC role.")
        };
    }
}
