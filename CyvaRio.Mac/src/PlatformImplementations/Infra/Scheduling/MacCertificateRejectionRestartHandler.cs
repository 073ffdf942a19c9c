/*
 * Answers a reported IoT TLS certificate rejection by shutting down the host so the process can be
 * restarted from outside. A restart policy decides first, and only a granted allowance leads to
 * the warning and the stop.
 */
using System;
using System.Threading.Tasks;
using CyvaRio.Commands.Receivers.Iot.Connect;
using CyvaRio.Infra.Scheduling;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CyvaRio.Mac.PlatformImplementations.Infra.Scheduling
{
    internal sealed class MacCertificateRejectionRestartHandler : ICertificateRejectionRestartHandler
    {
        private readonly IServiceRestartPolicy _restartPolicy;
        private readonly IHostApplicationLifetime _lifetime;
        private readonly ILogger<MacCertificateRejectionRestartHandler> _logger;

        public MacCertificateRejectionRestartHandler(
            IServiceRestartPolicy restartPolicy,
            IHostApplicationLifetime lifetime,
            ILogger<MacCertificateRejectionRestartHandler> logger)
        {
            _restartPolicy = restartPolicy;
            _lifetime = lifetime;
            _logger = logger;
        }

        public async ValueTask HandleCertificateRejectionAsync()
        {
            // When the policy refuses, the rejection is dropped: nothing is logged and the process
            // keeps running.
            if (!await _restartPolicy.TryConsumeRestartAllowanceAsync())
            {
                return;
            }

            _logger.LogWarning("Detected persistent IoT TLS failure. Stopping CyvaRio so launchd restarts it");
            // This only requests a graceful host shutdown and returns without waiting for it.
            _lifetime.StopApplication();
        }
    }
}
