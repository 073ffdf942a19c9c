/*
 * Supplies the proxy address and the network credentials to use with it.
 */
using System.Net;

namespace CyvaRio.Infra.Proxy;

public interface IProxySettings
{
    Uri GetProxyUri();

    NetworkCredential GetProxyCredentials();
}
