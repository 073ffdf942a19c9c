/*
 * Handles one received command or a batch of them; the owner must dispose it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyvaRio.Commands.Models;

namespace CyvaRio.Commands.Execution.Handling;

public interface IReceivedCommandsHandler : IDisposable
{
    Task Handle(CommandDto commandDto);

    Task Handle(IEnumerable<CommandDto> commands);
}
