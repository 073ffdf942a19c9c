/*
 * Builds a PubNub client for one channel and returns it inside a PubnubWrapper created through
 * dependency injection. The channel string becomes the client's user id. The subscribe key,
 * presence timeout and optional origin come from the passed settings. A proxy, with optional
 * credentials, comes from the proxy settings. TLS, linear reconnection and warning-level logging
 * are always on.
 */
using CyvaRio.Infra.Proxy;
using Microsoft.Extensions.DependencyInjection;
using PubnubApi;

namespace CyvaRio.Commands.Receivers.PubNub
{
    public class PubnubConnectionFactory(
        IServiceProvider serviceProvider,
        IPubnubLogger pubnubLogger,
        IProxySettings proxySettings)
        : IPubnubConnectionFactory
    {
        public IPubnub Create(string channel, PubNubSettings settings)
        {
            var pnConfiguration = new PNConfiguration(new UserId(channel))
            {
                SubscribeKey = settings.SubscribeKey,
                Secure = true,
                ReconnectionPolicy = PNReconnectionPolicy.LINEAR,
                LogLevel = PubnubLogLevel.Warning,
            };

            // A null timeout uses 90 seconds and a positive one is used as given. Zero or a
            // negative value sets no timeout and turns off heartbeat notifications and leave
            // events instead.
            if (settings.PresenceTimeout is null or > 0)
            {
                pnConfiguration.PresenceTimeout = settings.PresenceTimeout ?? 90;
            }
            else
            {
                pnConfiguration.HeartbeatNotificationOption = PNHeartbeatNotificationOption.None;
                pnConfiguration.SuppressLeaveEvents = true;
            }
            
            if (!String.IsNullOrWhiteSpace(settings.CustomOrigin))
            {
                pnConfiguration.Origin = settings.CustomOrigin;
            }
            
            var proxyUri = proxySettings.GetProxyUri();
            if (proxyUri is not null)
            {
                var proxy = new Proxy(proxyUri);
                var credentials = proxySettings.GetProxyCredentials();
                // Credentials are optional; without them the proxy is set with no credentials.
                if (credentials is not null)
                {
                    proxy.Credentials = credentials;
                }

                pnConfiguration.Proxy = proxy;
            }

            var pubnub = new PubnubApi.Pubnub(pnConfiguration);
            pubnub.SetLogger(pubnubLogger);

            // ActivatorUtilities fills the wrapper's other constructor parameters from the service
            // provider and passes the client in as an explicit argument.
            return ActivatorUtilities.CreateInstance<PubnubWrapper>(serviceProvider, pubnub);
        }
    }
}
