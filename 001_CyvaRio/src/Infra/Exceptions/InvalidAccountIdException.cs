namespace CyvaRio.Infra.Exceptions;

public class InvalidAccountIdException : Exception
{
    public string AccountId { get; }
}
