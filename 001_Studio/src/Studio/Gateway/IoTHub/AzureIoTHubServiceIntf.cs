/*
 * Contract for an IoT hub messaging service whose connections are addressed by the integer key
 * that CreateConnection returns; every other call takes that key. Messages go out as text with an
 * explicit Encoding or as raw bytes, each with an optional properties string.
 */
using Studio.Miscellaneous;
using System.Text;

namespace Studio.Gateway.IoTHub
{
    public enum AzureIoTHubConnectionStatus
    {
        NotCreated,
        Created,
        Connecting,
        Connected,
        Disconnecting,
        Disconnected,
        Retrying,
        Fail,
    };

    public enum AzureIoTHubMessageStatus
    {
        /// <summary>
        /// Starts at 10, so message status values never overlap the connection status values 0 to
        /// 7.
        /// </summary>
        Unknown = 10,
        Queued,
        Sent,
        Failed,
    };

    public interface IAzureIoTHubService
    {
        int CreateConnection(IoTHubConnectionConfig config);

        bool DeleteConnection(int key);
        AzureIoTHubConnectionStatus GetConnectionStatus(int key, out string errorMessage);

        AzureIoTHubMessageStatus GetMessageStatus(int key, int messageId, out string errorMessage);

        int SendMessage(int key, string message, Encoding encoding, string properties = "");
        int SendMessage(int key, byte[] message, string properties = "");

        int GetQueueSize(int key, out string errorMessage);
        int GetMsgId(int key, int nMessageIndex, out int nId, out string errorMessage);

        int ClearQueue(int key, out string errorMessage);
    }
}
