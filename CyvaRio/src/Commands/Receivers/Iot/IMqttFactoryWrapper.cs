/*
 * Wraps MQTTnet by creating MQTT clients and exposing the client factory.
 */
using MQTTnet;

namespace CyvaRio.Commands.Receivers.Iot;

public interface IMqttFactoryWrapper
{
    IMqttClient CreateMqttClient();

    MqttClientFactory MqttFactory { get; }
}
