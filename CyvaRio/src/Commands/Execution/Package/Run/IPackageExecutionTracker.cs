/*
 * Tracks processes by package name and command id: add one, list a package's processes, or get one
 * by both keys; it is also disposable.
 */
using System;
using System.Collections.Generic;
using CyvaRio.Infra.ProcessAbstraction;

namespace CyvaRio.Commands.Execution.Package.Run;

public interface IPackageExecutionTracker : IDisposable
{
    void AddExecution(string packageName, Guid commandId, IProcess process);

    IEnumerable<IProcess> GetExecutions(string packageName);

    IProcess GetExecution(string packageName, Guid commandId);
}
