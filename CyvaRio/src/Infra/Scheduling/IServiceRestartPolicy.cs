/*
 * Tries to consume a restart allowance and returns whether it succeeded.
 */
namespace CyvaRio.Infra.Scheduling;

public interface IServiceRestartPolicy
{
    ValueTask<bool> TryConsumeRestartAllowanceAsync();
}
