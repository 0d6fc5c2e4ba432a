/*
 * Stands in for Message of the Azure IoT device client SDK: the device-to-cloud message, holding
 * the body bytes that DeviceClient.SendEventAsync delivers.
 */
namespace Microsoft.Azure.Devices.Client
{
    public class Message
    {
        internal byte[] Body { get; }

        public Message(byte[] byteArray)
        {
            Body = byteArray ?? new byte[0];
        }
    }
}
