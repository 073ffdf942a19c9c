namespace CyvaRio.Commands.Receivers;

/// <summary>
/// Represents the the receivers of commands types.
/// </summary>
public enum ReceiverType
{
    /// <summary>
    /// Pubnub is 0, so it is the default value of this enum.
    /// </summary>
    Pubnub,
    AwsIot
}
