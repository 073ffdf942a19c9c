/*
 * Satisfies the certificate-rejection restart contract without doing anything; the returned task
 * is already complete.
 */
using System.Threading.Tasks;

namespace CyvaRio.Commands.Receivers.Iot.Connect;

internal sealed class NoOpCertificateRejectionRestartHandler : ICertificateRejectionRestartHandler
{
    public ValueTask HandleCertificateRejectionAsync() => ValueTask.CompletedTask;
}
