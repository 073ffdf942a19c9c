/*
 * Turns a delegate that takes a CancellationToken and returns a ValueTask into a StoppableTask.
 */
namespace CyvaRio.Infra.TaskAbstraction;

public interface IStoppableTaskFactory
{
    StoppableTask From(Func<CancellationToken, ValueTask> taskBuilder);
}
