/*
 * Fills a PackageCommand from either a CommandDto or a RecurringCommandDto.
 */
using CyvaRio.Commands.Models;
using CyvaRio.Commands.Recurring;

namespace CyvaRio.Commands.Execution.Package;

public interface IPackageCommandMapper
{
    void Map(PackageCommand command, CommandDto dto);

    void Map(PackageCommand command, RecurringCommandDto dto);
}
