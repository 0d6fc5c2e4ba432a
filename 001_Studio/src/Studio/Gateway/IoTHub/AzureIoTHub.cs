/*
 * The process-wide IoT hub service behind the AZURE_IOTHUB_* commands. Connections are kept under
 * the key CreateConnection returns, counting from 1. A device holds one connection to its hub, so
 * a CreateConnection with a connection string already in use returns that connection's key and
 * raises its RefCount; DeleteConnection lowers it and closes the connection when the last holder
 * lets go. CreateConnection returns -1 when the device client cannot be built, for example from a
 * bad connection string. For an unknown key the calls answer NotCreated, Unknown, 0 (nothing
 * sent) or -1, with errorMessage naming the key.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Studio.Gateway.IoTHub
{
    public class AzureIoTHub : IAzureIoTHubService
    {
        public static AzureIoTHub Instance { get; } = new AzureIoTHub();

        private readonly Dictionary<int, IoTHubConnection> m_connections = new Dictionary<int, IoTHubConnection>();
        private int m_lastKey = 0;

        public int CreateConnection(IoTHubConnectionConfig config)
        {
            lock (m_connections)
            {
                foreach (var pair in m_connections)
                {
                    if (pair.Value.Config.ConnectionString == config.ConnectionString)
                    {
                        pair.Value.RefCount++;
                        return pair.Key;
                    }
                }
                IoTHubConnection connection = IoTHubConnection.Create(config);
                if (connection == null)
                    return -1;
                connection.RefCount = 1;
                connection.Open();
                m_connections.Add(++m_lastKey, connection);
                return m_lastKey;
            }
        }

        public bool DeleteConnection(int key)
        {
            lock (m_connections)
            {
                IoTHubConnection connection;
                if (!m_connections.TryGetValue(key, out connection))
                    return false;
                if (--connection.RefCount > 0)
                    return true;
                m_connections.Remove(key);
                connection.Close();
                return true;
            }
        }

        private IoTHubConnection Find(int key, out string errorMessage)
        {
            IoTHubConnection connection;
            lock (m_connections)
            {
                m_connections.TryGetValue(key, out connection);
            }
            errorMessage = (connection == null ? "Unknown IoT hub connection: " + key : "");
            return connection;
        }

        public AzureIoTHubConnectionStatus GetConnectionStatus(int key, out string errorMessage)
        {
            IoTHubConnection connection = Find(key, out errorMessage);
            if (connection == null)
                return AzureIoTHubConnectionStatus.NotCreated;
            errorMessage = connection.LastError ?? "";
            return connection.Status;
        }

        public AzureIoTHubMessageStatus GetMessageStatus(int key, int messageId, out string errorMessage)
        {
            IoTHubConnection connection = Find(key, out errorMessage);
            if (connection == null)
                return AzureIoTHubMessageStatus.Unknown;
            return connection.GetMessageStatus(messageId, out errorMessage);
        }

        public int SendMessage(int key, string message, Encoding encoding, string properties = "")
        {
            IoTHubConnection connection = Find(key, out string errorMessage);
            return (connection == null ? 0 : connection.SendMessage(message, encoding, properties));
        }

        public int SendMessage(int key, byte[] message, string properties = "")
        {
            IoTHubConnection connection = Find(key, out string errorMessage);
            return (connection == null ? 0 : connection.SendMessage(message, properties));
        }

        public int GetQueueSize(int key, out string errorMessage)
        {
            IoTHubConnection connection = Find(key, out errorMessage);
            return (connection == null ? -1 : connection.GetMessageQueueSize(out errorMessage));
        }

        public int GetMsgId(int key, int nMessageIndex, out int nId, out string errorMessage)
        {
            IoTHubConnection connection = Find(key, out errorMessage);
            nId = (connection == null ? -1 : connection.GetMessageId(nMessageIndex, out errorMessage));
            return (nId < 0 ? -1 : 0);
        }

        public int ClearQueue(int key, out string errorMessage)
        {
            IoTHubConnection connection = Find(key, out errorMessage);
            return (connection == null ? -1 : connection.ClearMessageQueue(out errorMessage));
        }
    }
}
