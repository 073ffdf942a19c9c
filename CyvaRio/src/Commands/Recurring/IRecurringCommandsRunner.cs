using CyvaRio.Infra.Eventing;
using CyvaRio.Infra.ReturnFromSleep;
using CyvaRio.Settings.Models;

namespace CyvaRio.Commands.Recurring;

/// <summary>
/// Starts the recurring commands of the settings and keeps them in step with settings updates and
/// system resumes.
/// </summary>
public interface IRecurringCommandsRunner : IHandleNotification<AgentStartingEvent>,
                                            IHandleNotification<AgentSettingsUpdated>,
                                            IHandleNotification<SystemResumedEvent>,
                                            IDisposable;
