namespace CyvaRio.Apis.Responses;

/// <summary>
/// Carries only the token string; no expiry is included.
/// </summary>
public class AgentTokenResponse
{
    public string Token { get; set; }
}
