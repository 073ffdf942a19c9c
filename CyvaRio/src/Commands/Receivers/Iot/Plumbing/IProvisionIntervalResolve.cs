/*
 * Maps a provisioning result to a time interval.
 */
using System;

namespace CyvaRio.Commands.Receivers.Iot.Plumbing;

public interface IProvisionIntervalResolve
{
    TimeSpan ResolveInterval(Provisions.ProvisionResult result);
}
