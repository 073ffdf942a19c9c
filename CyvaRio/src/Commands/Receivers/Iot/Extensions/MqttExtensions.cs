/*
 * Splits a received MQTT application message into its topic and its payload, decoded as UTF-8 text
 * for the JSON command deserializer.
 */
using MQTTnet;
using System.Text;

namespace CyvaRio.Commands.Receivers.Iot.Extensions;

public static class MqttExtensions
{
    public static (string topic, string message) GetTopicAndMessage(this MqttApplicationMessage message)
    {
        return (message.Topic, Encoding.UTF8.GetString(message.Payload));
    }
}
