namespace CyvaRio.Commands.Receivers.Iot.Plumbing;

/// <summary>
/// Port 443 uses ALPN with x-amzn-mqtt-ca, so MQTT can run over the HTTPS port instead of 8883.
/// </summary>
public static class Constants
{
    /// <summary>
    /// An agent client certificate file name.
    /// </summary>
    public const string AgentCertificateFile = "agent.cert.pfx";

    /// <summary>
    /// An AWS IoT configurations file name which store on the filesystem on agent installation up to the version we implemented this feature.
    /// </summary>
    public const string IotConfigurationFile = "iot_conf.json";

    /// <summary>
    /// The TCP server port.
    /// </summary>
    public const int TcpServerPort = 8883;

    /// <summary>
    /// The TLS/ALPN server port.
    /// </summary>
    public const int TlsAlpnServerPort = 443;

    /// <summary>
    /// The AWS IoT server protocol identification string for ALPN protocol negotiation.
    /// </summary>
    public const string AwsIotMqttAlpnProtocol = "x-amzn-mqtt-ca";
}
