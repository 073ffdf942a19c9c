/*
 * Positional record pairing an encrypted account id with an encrypted agent id.
 */
namespace CyvaRio.Apis.Requests;

public record AgentTokenRequest(string EncryptedAccountId, string EncryptedAgentId);
