/*
 * A runnable command identified by a Guid and executed asynchronously.
 */
namespace CyvaRio.Commands.Execution.Handling;

public interface ICommand
{
    Guid Id { get; }

    ValueTask Execute();
}
