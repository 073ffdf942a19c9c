/*
 * Maps a provisioning outcome to the wait before the next attempt: two minutes after either
 * rejection, and three minutes for failures and every other outcome, success values included.
 */
using System;
using CyvaRio.Commands.Receivers.Iot.Provisions;

namespace CyvaRio.Commands.Receivers.Iot.Plumbing
{
    internal class ProvisionIntervalResolve : IProvisionIntervalResolve
    {
        public TimeSpan ResolveInterval(ProvisionResult result)
        {
            return result switch
            {
                ProvisionResult.Rejected or ProvisionResult.CertificateRejected => TimeSpan.FromMinutes(2),
                ProvisionResult.InternalFailure or ProvisionResult.ConnectionFailed
                    or ProvisionResult.Failed => TimeSpan.FromMinutes(3),
                _ => TimeSpan.FromMinutes(3) // default fallback
            };
        }
    }
}
