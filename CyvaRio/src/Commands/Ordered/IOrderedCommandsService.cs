/*
 * Accepts ordered commands and also handles the agent starting event.
 */
using System.Threading.Tasks;
using CyvaRio.Infra.Eventing;

namespace CyvaRio.Commands.Ordered;

public interface IOrderedCommandsService : IHandleNotification<AgentStartingEvent>
{
    ValueTask Add(OrderedCommand command);
}
