/*
 * Walks an exception tree depth-first and yields each exception before its inner ones.
 */
namespace CyvaRio.Infra.Exceptions;

public static class ExceptionExtensions
{
    public static IEnumerable<Exception> Flatten(this Exception? ex)
    {
        if (ex is null)
            yield break;

        yield return ex;

        // An AggregateException follows all of its InnerExceptions, and any other exception
        // follows its single InnerException. A null inner yields nothing, which ends the chain.
        // Example: Aggregate{A(inner B), C} yields Aggregate, A, B, C.
        IEnumerable<Exception?> inner = ex is AggregateException aggregate ? aggregate.InnerExceptions : new[] { ex.InnerException };
        foreach (var innerEx in inner)
        foreach (var flattened in innerEx.Flatten())
        {
            yield return flattened;
        }
    }
}
