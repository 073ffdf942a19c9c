/*
 * Names four outcomes: bootstrap certificate or provisioning, each either accepted or rejected.
 */
namespace CyvaRio.Commands.Receivers.Iot.Plumbing;

public enum TopicType
{
    BootstrapCertificateAccepted,
    BootstrapCertificateRejected,
    ProvisioningAccepted,
    ProvisioningRejected
}
