/*
 * Handles notifications of type T; the in modifier lets a handler for a base type be used where a
 * handler for a derived type is expected.
 */
namespace CyvaRio.Infra.Eventing;

public interface IHandleNotification<in T>
{
    ValueTask Handle(T notification);
}
