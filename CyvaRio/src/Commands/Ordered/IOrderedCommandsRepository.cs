/*
 * Stores ordered commands: append one, remove one, or read them all back as a read-only list.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CyvaRio.Commands.Ordered;

public interface IOrderedCommandsRepository
{
    ValueTask Append(OrderedCommand command);

    ValueTask Remove(OrderedCommand command);

    ValueTask<IReadOnlyList<OrderedCommand>> ReadAll();
}
