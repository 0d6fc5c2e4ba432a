/*
 * Stands in for the transport types and transport settings of the Azure IoT device client SDK
 * (TransportType, ITransportSettings, Http1TransportSettings, AmqpTransportSettings and, in
 * Transport.Mqtt, MqttTransportSettings). They only carry what the caller chooses; the stand-in
 * delivers every message on this machine whatever the transport or proxy.
 */
using System;
using System.Net;

namespace Microsoft.Azure.Devices.Client
{
    public enum TransportType
    {
        Amqp,
        Http1,
        Amqp_WebSocket_Only,
        Amqp_Tcp_Only,
        Mqtt,
        Mqtt_WebSocket_Only,
        Mqtt_Tcp_Only,
    }

    public interface ITransportSettings
    {
    }

    public class Http1TransportSettings : ITransportSettings
    {
        public IWebProxy Proxy { get; set; }
    }

    public class AmqpTransportSettings : ITransportSettings
    {
        public AmqpTransportSettings(TransportType transportType)
        {
            if (transportType != TransportType.Amqp_Tcp_Only && transportType != TransportType.Amqp_WebSocket_Only)
                throw new ArgumentOutOfRangeException(nameof(transportType), transportType, "Unsupported Transport Type");
        }

        public IWebProxy Proxy { get; set; }
        public TimeSpan OpenTimeout { get; set; }
    }
}

namespace Microsoft.Azure.Devices.Client.Transport.Mqtt
{
    public class MqttTransportSettings : ITransportSettings
    {
        public MqttTransportSettings(TransportType transportType)
        {
            if (transportType != TransportType.Mqtt_Tcp_Only && transportType != TransportType.Mqtt_WebSocket_Only)
                throw new ArgumentOutOfRangeException(nameof(transportType), transportType, "Unsupported Transport Type");
        }

        public IWebProxy Proxy { get; set; }
    }
}
