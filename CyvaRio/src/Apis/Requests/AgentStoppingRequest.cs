/*
 * Record for the stopping request that adds nothing to LifetimeRequest.
 */
namespace CyvaRio.Apis.Requests;

public record AgentStoppingRequest : LifetimeRequest;
