/*
 * Checks a signature against pre-hashed text, reacts to agent settings updates, and is disposable.
 */
using System;
using CyvaRio.Infra.Eventing;
using CyvaRio.Settings.Models;

namespace CyvaRio.Commands.Execution.Handling;

public interface ICommandSignatureVerifier : IHandleNotification<AgentSettingsUpdated>, IDisposable
{
    bool Verify(string preHashed, string signature);
}
