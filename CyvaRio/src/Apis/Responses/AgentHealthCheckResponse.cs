/*
 * Carries a single Region string from an agent health check response.
 */
namespace CyvaRio.Apis.Responses;

public class AgentHealthCheckResponse
{
    public string Region { get; set; }
}
