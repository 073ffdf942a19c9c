/*
 * Exception for an account id that is not valid, with the id kept on the exception.
 */
namespace CyvaRio.Infra.Exceptions;

public class InvalidAccountIdException(string accountId) : Exception($"Invalid account id: {accountId}")
{
    public string AccountId { get; } = accountId;
}
