/*
 * Log entry body made of a message template and string-valued named properties.
 */
namespace CyvaRio.Apis.Requests;

public class LogMessageRequest
{
    public string MessageTemplate { get; set; }

    public Dictionary<string, string> Properties { get; set; }
}
