/*
 * Serilog sink that writes each event's rendered message as one console line.
 */
using Serilog.Core;
using Serilog.Events;

namespace CyvaRio.Infra.Logging;

public class ConsoleSink : ILogEventSink
{
    public void Emit(LogEvent logEvent)
    {
        Console.WriteLine(logEvent.RenderMessage());
    }
}
