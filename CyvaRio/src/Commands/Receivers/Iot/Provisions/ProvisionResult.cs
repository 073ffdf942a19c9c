/*
 * Outcomes a provisioning attempt can report: pending, certificate existing or created, rejection,
 * several kinds of failure, and timeout.
 */
namespace CyvaRio.Commands.Receivers.Iot.Provisions;

public enum ProvisionResult
{
    Pending,
    CertificateExists,
    CertificateCreated,
    ConnectionFailed,
    CertificateRejected,
    Rejected,
    InternalFailure,
    Failed,
    Timeout
}
