/*
 * Agent lifecycle status: new, active or not active.
 */
namespace CyvaRio.Settings.Models;

public enum AgentStatus
{
    New,
    Active,
    NotActive
}
