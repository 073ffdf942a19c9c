/*
 * Request body carrying the ids of several commands to acknowledge.
 */
namespace CyvaRio.Apis.Requests;

public class AcknowledgeCommandsRequest
{
    public Guid[] CommandIds { get; set; }
}
