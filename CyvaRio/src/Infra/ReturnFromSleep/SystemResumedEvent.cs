namespace CyvaRio.Infra.ReturnFromSleep;

/// <summary>
/// Published when the machine returns from sleep; carries no data.
/// </summary>
public class SystemResumedEvent
{
}
