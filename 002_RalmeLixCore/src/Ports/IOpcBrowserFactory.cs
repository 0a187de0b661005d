/*
 * Produces IOpcBrowser instances, which are async-disposable, through its single Create method.
 */
namespace RalmeLix.Core.Ports;

/// <summary>
/// Creates OPC UA browser instances.
/// </summary>
public interface IOpcBrowserFactory
{
    IOpcBrowser Create();
}
