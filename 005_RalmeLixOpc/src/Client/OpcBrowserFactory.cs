using RalmeLix.Core.Ports;
using Serilog;

namespace RalmeLix.Opc.Client;

/// <summary>DI-friendly factory: a fresh <see cref="OpcUaBrowser"/> per call, sharing one logger.</summary>
public sealed class OpcBrowserFactory : IOpcBrowserFactory
{
    private readonly ILogger _log;

    public OpcBrowserFactory(ILogger log)
    {
        _log = log ?? Log.Logger;
    }

    public OpcBrowserFactory() : this(Log.Logger)
    {
    }

    public IOpcBrowser Create() => new OpcUaBrowser(_log);
}
