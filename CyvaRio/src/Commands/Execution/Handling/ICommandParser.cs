/*
 * Turns a received CommandDto into a runnable ICommand.
 */
using CyvaRio.Commands.Models;

namespace CyvaRio.Commands.Execution.Handling;

public interface ICommandParser
{
    ICommand Parse(CommandDto commandDto);
}
