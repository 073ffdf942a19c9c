/*
 * Forwards MQTTnet log events to the application's ILogger.
 */
using System;
using Microsoft.Extensions.Logging;
using MQTTnet.Diagnostics.Logger;

namespace CyvaRio.Commands.Receivers.Iot.Plumbing
{
    internal class MqttNetLogger : IMqttNetLogger
    {
        private readonly ILogger<MqttNetLogger> _logger;

        public MqttNetLogger(ILogger<MqttNetLogger> logger)
        {
            _logger = logger;
        }

        #pragma warning disable CA1873
        public void Publish(MqttNetLogLevel logLevel, string source, string message, object[] parameters,
            Exception exception)
        {
            // Info, Warning and Error are forwarded, with the exception attached for Warning and
            // Error; all other levels are dropped, and source and parameters are never passed on,
            // only the message text.
            switch (logLevel)
            {
                case MqttNetLogLevel.Info:
                    _logger.LogInformation(message);
                    break;
                case MqttNetLogLevel.Warning:
                    _logger.LogWarning(exception, message);
                    break;
                case MqttNetLogLevel.Error:
                    _logger.LogError(exception, message);
                    break;
            }
        }

        #pragma warning restore CA1873
        /// <summary>
        /// Reports false whatever levels the ILogger has enabled.
        /// </summary>
        public bool IsEnabled => false;
    }
}
