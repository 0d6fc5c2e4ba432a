/*
 * Settings of one IoT hub device connection as the OPEN command gives them: the device connection
 * string, the transport, an optional proxy (port 80 when none is given) with optional credentials,
 * and the operation timeout in seconds. Clone gives each IoTHubConnection a copy of its own.
 */
using Microsoft.Azure.Devices.Client;
using System;

namespace Studio.Gateway.IoTHub
{
    public class IoTHubConnectionConfig : ICloneable
    {
        public string ConnectionString { get; set; }
        public TransportType TransportType { get; set; }
        public bool UseProxy { get; set; }
        public string ProxyAddress { get; set; }
        public int? ProxyPort { get; set; }
        public bool ProxyUseCredentials { get; set; }
        public string ProxyUser { get; set; }
        public string ProxyPassword { get; set; }
        public int Timeout { get; set; } = 30;

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
