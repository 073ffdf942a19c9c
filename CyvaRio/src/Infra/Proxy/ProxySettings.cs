/*
 * Reads the proxy address from environment variables through an injected provider and parses it
 * into a Uri. GetProxyCredentials reuses GetProxyUri and splits the URI's user-info part into a
 * username and password. Both methods log any exception and return null rather than throw, so
 * callers must treat null as "no proxy" or "no credentials".
 */
using System.Net;
using CyvaRio.Infra.EnvironmentAbstraction;
using Microsoft.Extensions.Logging;

namespace CyvaRio.Infra.Proxy;

public class ProxySettings : IProxySettings
{
   private readonly ILogger<ProxySettings> _logger;
   private readonly IEnvironmentVariableProvider _environmentVariableProvider;

   public ProxySettings(
      ILogger<ProxySettings> logger,
      IEnvironmentVariableProvider environmentVariableProvider)
   {
      _logger = logger;
      _environmentVariableProvider = environmentVariableProvider;
   }

   public Uri? GetProxyUri()
   {
      try
      {
         // The first variable that is not null wins, even an empty string, which then makes new
         // Uri throw and the method return null.
         string? proxy =
            _environmentVariableProvider.GetEnvironmentVariable("HTTPS_PROXY") ??
            _environmentVariableProvider.GetEnvironmentVariable("https_proxy") ??
            _environmentVariableProvider.GetEnvironmentVariable("ALL_PROXY") ??
            _environmentVariableProvider.GetEnvironmentVariable("all_proxy");

         return proxy != null ? new Uri(proxy) : null;
      }
      catch (Exception exception)
      {
         _logger.LogError(exception, "Failed to get proxy URI");
         return null;
      }
   }

   public NetworkCredential? GetProxyCredentials()
   {
      try
      {
         var proxyUri = GetProxyUri();

         if (proxyUri == null || string.IsNullOrEmpty(proxyUri.UserInfo))
            return null;

         // The split is limited to two parts, so "user:pa:ss" gives username "user" and password
         // "pa:ss".
         var userInfoParts = proxyUri.UserInfo.Split(':', 2);

         string username = Uri.UnescapeDataString(userInfoParts[0]);
         // Each part is percent-decoded, so "user%40x" becomes "user@x". User info without a colon
         // yields an empty password.
         string password = userInfoParts.Length > 1 ? Uri.UnescapeDataString(userInfoParts[1]) : string.Empty;
         return new NetworkCredential(username, password);
      }
      catch (Exception exception)
      {
         _logger.LogError(exception, "Failed to get proxy credentials");
         return null;
      }
   }
}
