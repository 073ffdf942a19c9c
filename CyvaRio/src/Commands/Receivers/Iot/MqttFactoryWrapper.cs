/*
 * Creates MQTTnet clients from a held factory and passes each one the injected MQTTnet logger. It
 * also exposes the underlying factory itself to callers.
 */
using MQTTnet;
using MQTTnet.Diagnostics.Logger;

namespace CyvaRio.Commands.Receivers.Iot;

public class MqttFactoryWrapper : IMqttFactoryWrapper
{
    private readonly MqttClientFactory _mqttFactory;
    private readonly IMqttNetLogger _logger;

    public MqttFactoryWrapper(MqttClientFactory mqttFactory, IMqttNetLogger logger)
    {
        _mqttFactory = mqttFactory;
        _logger = logger;
    }

    public IMqttClient CreateMqttClient()
    {
        return _mqttFactory.CreateMqttClient(_logger);
    }

    public MqttClientFactory MqttFactory => _mqttFactory;
}
