/*
 * Three possible outcomes of a response: success, timeout or server error.
 */
namespace CyvaRio.Infra.Communication;

public enum ResponseStatus
{
    Ok,
    Timeout,
    ServerError
}
