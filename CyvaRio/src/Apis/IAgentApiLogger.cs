/*
 * Exposes a Serilog logger through one read-only property.
 */
using Serilog;

namespace CyvaRio.Apis;

public interface IAgentApiLogger
{
    Serilog.ILogger Logger { get; }
}
