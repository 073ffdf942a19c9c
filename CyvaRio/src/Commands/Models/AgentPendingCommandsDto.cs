/*
 * Wrapper holding a sequence of CommandDto items under Commands.
 */
namespace CyvaRio.Commands.Models;

public class AgentPendingCommandsDto
{
	public IEnumerable<CommandDto> Commands { get; set; }
}
