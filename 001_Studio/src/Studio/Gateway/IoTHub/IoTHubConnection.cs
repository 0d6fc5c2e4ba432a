/*
 * Manages one device connection to the cloud hub and tracks the delivery state of each message
 * sent through it. CreateDeviceClient builds the SDK client from the configured transport, proxy
 * and timeout, and Create wires ConnectionStatusChanges into it so Status and LastError follow the
 * SDK. Each SendMessage call takes a process-wide id, records it as Queued, and a continuation
 * marks it Sent or Failed when the send task ends. The message dictionary is shared by the send
 * continuations and by the query and clear methods, and TraceMessage prunes it by age and size.
 * Open must follow Create, because both Open and Close use DeviceClient without a null check.
 */
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Client.Transport.Mqtt;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Text;
using System.Net;
using TransportType = Microsoft.Azure.Devices.Client.TransportType;
using System.Threading.Tasks;
using System.Threading;


namespace Studio.Gateway.IoTHub
{
    class IoTHubConnection : IDisposable
    {
        /// <summary>
        /// Shared by all connections, so message ids are unique across every instance in the
        /// process.
        /// </summary>
        static int _nextMessageId = 0;
        /// <summary>
        /// Static, so one cleanup pass on any connection pushes back the next pass for all of them.
        /// </summary>
        static DateTime _nextCleanup = DateTime.MinValue;
        private const int MessageCleanupPeriod = 60; // seconds
        /// <summary>
        /// Interlocked.Increment returns the new value, so the first id is 1; once the counter
        /// passes Int32.MaxValue - 1000 it is reset to 0 and the next id is 1 again, never 0.
        /// </summary>
        private static int GetNextMessageId()
        {
            int messageId = Interlocked.Increment(ref _nextMessageId);
            if (_nextMessageId > Int32.MaxValue - 1000)
                _nextMessageId = 0;
            return messageId;
        }


        const int MAXMESSAGESTATUSLISTSIZE = 100; // Maximum number of messages remembered 
        const int MessageTimeInList = 600; // Maximum remember time (in seconds): 10 minutes

        /// <summary>
        /// Keyed by message id; entries keep the time they were first recorded, and TraceMessage
        /// removes them by age and count.
        /// </summary>
        Dictionary<int, MessageInfo> messageStatus = new Dictionary<int, MessageInfo>();

        public DeviceClient DeviceClient { get; set; }
        public AzureIoTHubConnectionStatus Status { get; set; }
        public string LastError { get; set; }
        public IoTHubConnectionConfig Config { get; set; }
        public int RefCount { get; set; }
        private CancellationTokenSource cancellationSource = new CancellationTokenSource();

        public IoTHubConnection()
        {
            DeviceClient = null;
            Status = AzureIoTHubConnectionStatus.Created;
            LastError = "";
            RefCount = 0;
        }
        /// <summary>
        /// Only clones the config; Status keeps its default value and LastError stays null until
        /// the SDK reports a status change.
        /// </summary>
        public IoTHubConnection(IoTHubConnectionConfig config)
        {
            Config = (IoTHubConnectionConfig)config?.Clone();
        }
        /// <summary>
        /// SDK status change handler registered by Create. SDK Disabled maps to Disconnected, SDK
        /// Disconnected maps to Fail and Disconnected_Retrying maps to Retrying, with
        /// LastError naming the reason; any other status leaves the state unchanged.
        /// </summary>
        public void ConnectionStatusChanges(ConnectionStatus status, ConnectionStatusChangeReason reason)
        {
            switch (status)
            {
                case ConnectionStatus.Connected:
                    SetStatus(AzureIoTHubConnectionStatus.Connected, "Connection established.");
                    break;
                case ConnectionStatus.Disabled:
                    SetStatus(AzureIoTHubConnectionStatus.Disconnected, "Disconected.");
                    break;
                case ConnectionStatus.Disconnected:
                case ConnectionStatus.Disconnected_Retrying:
                    AzureIoTHubConnectionStatus disconnectedStatus = (status == ConnectionStatus.Disconnected ?
                        AzureIoTHubConnectionStatus.Fail : AzureIoTHubConnectionStatus.Retrying);
                    switch (reason)
                    {
                        case ConnectionStatusChangeReason.Bad_Credential:
                            SetStatus(disconnectedStatus, "Connection failed. The connection string may be invalid. ");
                            break;
                        case ConnectionStatusChangeReason.Device_Disabled:
                            SetStatus(disconnectedStatus, "Connection failed. The device has been deleted or marked as disabled (on your hub instance). ");
                            break;
                        case ConnectionStatusChangeReason.Retry_Expired:
                            SetStatus(disconnectedStatus, "Connection failed. Retry expired. ");
                            break;
                        case ConnectionStatusChangeReason.Communication_Error:
                            SetStatus(disconnectedStatus, "Connection failed. Communication error. ");
                            break;
                        case ConnectionStatusChangeReason.No_Network:
                            SetStatus(disconnectedStatus, "Connection failed. No network. ");
                            break;
                        case ConnectionStatusChangeReason.Expired_SAS_Token:
                            SetStatus(disconnectedStatus, "Connection failed. SAS token has expired. ");
                            break;
                        default:
                            SetStatus(disconnectedStatus, "Connection failed. ");
                            break;
                    }
                    break;
            }
        }
        /// <summary>
        /// Ids that were never recorded, or that were pruned or cleared, report Unknown with an
        /// empty error message.
        /// </summary>
        internal AzureIoTHubMessageStatus GetMessageStatus(int messageId, out string errorMessage)
        {
            lock (messageStatus)
            {
                if (!messageStatus.ContainsKey(messageId))
                {
                    errorMessage = "";
                    return AzureIoTHubMessageStatus.Unknown;
                }
                errorMessage = messageStatus[messageId].Message;
                return messageStatus[messageId].Status;
            }
        }

        void SetStatus(AzureIoTHubConnectionStatus status, string message)
        {
            Status = status;
            LastError = message;
        }
        /// <summary>
        /// Adds a new entry or updates an existing one in place; an update keeps the first
        /// Timestamp, so changing status never extends an entry's lifetime. Callers hold the lock
        /// on messageStatus.
        /// </summary>
        void TraceMessage(int messageId, AzureIoTHubMessageStatus status, string message)
        {
            if (!messageStatus.ContainsKey(messageId))
            {
                MessageInfo msg = new MessageInfo()
                {
                    Id = messageId,
                    Message = message,
                    Status = status,
                    Timestamp = DateTime.Now
                };
                messageStatus.Add(msg.Id, msg);
            }
            else
            {
                messageStatus[messageId].Status = status;
                messageStatus[messageId].Message = message;
            }
            // Pruning runs at most once every MessageCleanupPeriod seconds, not on every call.
            if (_nextCleanup < DateTime.Now)
            {
                _nextCleanup = DateTime.Now.AddSeconds(MessageCleanupPeriod);

                //Clean up list by removing old ones
                IEnumerable<int> olderMessages = messageStatus.Values
                    .Where((msg) => (msg.Timestamp <  (DateTime.Now.AddSeconds(-MessageTimeInList))))
                    .Select((msg) => msg.Id)
                    .ToList();
                // The ids are copied with ToList first, since removing from the dictionary while
                // enumerating its Values would throw.
                foreach (int id in olderMessages)
                    messageStatus.Remove(id);

                //If the list is greater than maximum allowed, remove oldones 
                if (messageStatus.Count > MAXMESSAGESTATUSLISTSIZE)
                {
                    // If 130 recent entries remain, they are sorted by Timestamp and the 30 oldest
                    // are removed, leaving 100.
                    IEnumerable<int> oldestMessageIds = messageStatus.Values
                        .OrderBy((msg) => msg.Timestamp)
                        .Select((msg) => msg.Id);
                    List<int> toBeRemove = oldestMessageIds.Take(messageStatus.Count - MAXMESSAGESTATUSLISTSIZE).ToList();
                    foreach (int id in toBeRemove)
                        messageStatus.Remove(id);
                }
            }
        }
        /// <summary>
        /// Returns null if building the client throws; the error text worked out in the catch is
        /// not returned.
        /// </summary>
        public static DeviceClient CreateDeviceClient(IoTHubConnectionConfig config)
        {
            try
            {
                List<ITransportSettings> transportSettings = new List<ITransportSettings>();

                WebProxy proxy = null;
                if (config.UseProxy)
                {
                    // With no port configured the proxy uses port 80.
                    proxy = new WebProxy(config.ProxyAddress, config.ProxyPort ?? 80);
                    if (config.ProxyUseCredentials)
                    {
                        proxy.Credentials = new NetworkCredential(config.ProxyUser, config.ProxyPassword);
                    }
                }
                switch (config.TransportType)
                {
                    case TransportType.Http1:
                        transportSettings.Add(new Http1TransportSettings()
                        {
                            Proxy = proxy,
                        });
                        break;

                    // The combined transport types list TCP first and WebSocket second, giving the
                    // SDK a fallback transport in that order.
                    case TransportType.Amqp:
                        transportSettings.Add(new AmqpTransportSettings(Microsoft.Azure.Devices.Client.TransportType.Amqp_Tcp_Only)
                        {
                            Proxy = proxy,
                            OpenTimeout = TimeSpan.FromMilliseconds(10000),
                        });
                        transportSettings.Add(new AmqpTransportSettings(Microsoft.Azure.Devices.Client.TransportType.Amqp_WebSocket_Only)
                        {
                            Proxy = proxy,
                            OpenTimeout = TimeSpan.FromMilliseconds(10000),
                        });
                        break;
                    case TransportType.Amqp_Tcp_Only:
                        transportSettings.Add(new AmqpTransportSettings(Microsoft.Azure.Devices.Client.TransportType.Amqp_Tcp_Only)
                        {
                            Proxy = proxy,
                            OpenTimeout = TimeSpan.FromMilliseconds(10000),
                        });
                        break;
                    case TransportType.Amqp_WebSocket_Only:
                        transportSettings.Add(new AmqpTransportSettings(Microsoft.Azure.Devices.Client.TransportType.Amqp_WebSocket_Only)
                        {
                            Proxy = proxy,
                            OpenTimeout = TimeSpan.FromMilliseconds(10000),
                        });
                        break;
                    case TransportType.Mqtt:
                        transportSettings.Add(new MqttTransportSettings(Microsoft.Azure.Devices.Client.TransportType.Mqtt_Tcp_Only)
                        {
                            Proxy = proxy,
                        });
                        transportSettings.Add(new MqttTransportSettings(Microsoft.Azure.Devices.Client.TransportType.Mqtt_WebSocket_Only)
                        {
                            Proxy = proxy,
                        });
                        break;
                    case TransportType.Mqtt_Tcp_Only:
                        transportSettings.Add(new MqttTransportSettings(Microsoft.Azure.Devices.Client.TransportType.Mqtt_Tcp_Only)
                        {
                            Proxy = proxy,
                        });
                        break;
                    case TransportType.Mqtt_WebSocket_Only:
                        transportSettings.Add(new MqttTransportSettings(Microsoft.Azure.Devices.Client.TransportType.Mqtt_WebSocket_Only)
                        {
                            Proxy = proxy,
                        });
                        break;
                }

                DeviceClient dc = DeviceClient.CreateFromConnectionString(config.ConnectionString, transportSettings.ToArray());

                // Config.Timeout is in seconds; a value of 30 gives 30000 ms.
                dc.OperationTimeoutInMilliseconds = (uint)(1000 * config.Timeout);

                return dc;
            }
            catch (Exception ex)
            {
                string message;
                if (ex.InnerException is System.Net.WebSockets.WebSocketException)
                {
                    System.Net.WebSockets.WebSocketException wssEx = (System.Net.WebSockets.WebSocketException)ex.InnerException;
                    message = (wssEx.InnerException != null ? wssEx.InnerException.Message : wssEx.Message);
                }
                else if (ex.InnerException is System.Net.Http.HttpRequestException)
                {
                    System.Net.Http.HttpRequestException httpEx = (System.Net.Http.HttpRequestException)ex.InnerException;
                    message = (httpEx.InnerException != null ? httpEx.InnerException.Message : httpEx.Message);
                }
                else
                {
                    message = ex.Message;
                }
                return null;
            }
        }   

        /// <summary>
        /// If CreateDeviceClient returns null, the handler call throws and the catch returns null,
        /// so a null result means the connection could not be built.
        /// </summary>
        public static IoTHubConnection Create(IoTHubConnectionConfig config)
        {
            try
            {
                IoTHubConnection device = new IoTHubConnection(config);

                DeviceClient dc = CreateDeviceClient(config);
                // Registered before anyone calls Open, so the first status change is already
                // reported.
                dc.SetConnectionStatusChangesHandler(device.ConnectionStatusChanges);
                device.DeviceClient = dc;

                return device;
            }
            catch (Exception ex)
            {
                string message;
                if (ex.InnerException is System.Net.WebSockets.WebSocketException)
                {
                    System.Net.WebSockets.WebSocketException wssEx = (System.Net.WebSockets.WebSocketException)ex.InnerException;
                    message = (wssEx.InnerException != null ? wssEx.InnerException.Message : wssEx.Message);
                }
                else if (ex.InnerException is System.Net.Http.HttpRequestException)
                {
                    System.Net.Http.HttpRequestException httpEx = (System.Net.Http.HttpRequestException)ex.InnerException;
                    message = (httpEx.InnerException != null ? httpEx.InnerException.Message : httpEx.Message);
                }
                else
                {
                    message = ex.Message;
                }
                return null;
            }
        }

        /// <summary>
        /// Sets Connecting and starts the open without waiting; Connected or a failure state
        /// arrives later through ConnectionStatusChanges.
        /// </summary>
        public void Open()
        {
            Status = AzureIoTHubConnectionStatus.Connecting;
            DeviceClient.OpenAsync().ConfigureAwait(false);
        }
        /// <summary>
        /// DeviceClient is disposed and set to null only after CloseAsync finishes, whatever its
        /// outcome.
        /// </summary>
        public void Close()
        {
            DeviceClient.CloseAsync().ContinueWith(task =>
            {
                DeviceClient.Dispose();
                DeviceClient = null;
            });
        }

        /// <summary>
        /// Returns 0 when there is no client; otherwise returns the id to pass to GetMessageStatus.
        /// Text is encoded as UTF-8 unless another encoding is given.
        /// </summary>
        public int SendMessage(string message, Encoding encoding = null, string properties = "")
        {
            if (DeviceClient == null)
                return 0;
            if (encoding == null)
                encoding = Encoding.UTF8;

            // Send messages in the IoT Hub
            Message d2cMessage = new Message(encoding.GetBytes(message));
            int messageId = GetNextMessageId();
            lock (messageStatus)
                TraceMessage(messageId, AzureIoTHubMessageStatus.Queued, "");
            // The token comes from the current source, so ClearMessageQueue can cancel this send.
            CancellationToken token = cancellationSource.Token;
            DeviceClient.SendEventAsync(d2cMessage, token).ContinueWith((ant) =>
            {
                try
                {
                    // Only updates ids still in the list, so an entry removed by ClearMessageQueue
                    // or pruning is not added back when its send finishes.
                    lock (messageStatus)
                    {
                        if (messageStatus.ContainsKey(messageId))
                        {
                            if (ant.Status == TaskStatus.RanToCompletion)
                                TraceMessage(messageId, AzureIoTHubMessageStatus.Sent, "");
                            else if ((ant.Status == TaskStatus.Faulted) || (ant.Status == TaskStatus.Canceled))
                                TraceMessage(messageId, AzureIoTHubMessageStatus.Failed, "");
                        }
                    }
                }
                catch { }
            });
            return messageId;
        }

        /// <summary>
        /// Same tracking as the string overload, but the send has no cancellation token, so
        /// ClearMessageQueue cannot cancel it.
        /// </summary>
        public int SendMessage(byte[] message, string properties = "")
        {
            if (DeviceClient == null)
                return 0;

            // Send messages in the IoT Hub
            Message d2cMessage = new Message(message);
            int messageId = GetNextMessageId();
            lock (messageStatus)
                TraceMessage(messageId, AzureIoTHubMessageStatus.Queued, "");
            DeviceClient.SendEventAsync(d2cMessage).ContinueWith((ant) =>
            {
                try
                {
                    lock (messageStatus)
                    {
                        if (messageStatus.ContainsKey(messageId))
                        {
                            if (ant.Status == TaskStatus.RanToCompletion)
                                TraceMessage(messageId, AzureIoTHubMessageStatus.Sent, "");
                            else if ((ant.Status == TaskStatus.Faulted) || (ant.Status == TaskStatus.Canceled))
                                TraceMessage(messageId, AzureIoTHubMessageStatus.Failed, "");
                        }
                    }
                }
                catch { }
            });
            return messageId;
        }
        public void Dispose()
        {
            if (DeviceClient != null)
            {
                DeviceClient.Dispose();
                DeviceClient = null;
            }
            // Leaves the object holding no client, no config and no tracked messages.
            Status = AzureIoTHubConnectionStatus.NotCreated;
            Config = null;
            lock (messageStatus)
                messageStatus.Clear();
        }
        /// <summary>
        /// Counts every entry not yet Sent, so both Queued and Failed messages are included.
        /// </summary>
        public int GetMessageQueueSize(out string errorMessage)
        {
            int count = 0;
            errorMessage = "";
            lock (messageStatus)
            {
                foreach (var pair in messageStatus)
                {
                    if (pair.Value.Status != AzureIoTHubMessageStatus.Sent)
                        count++;
                }
            }
            return count;
        }
        /// <summary>
        /// Returns 0, or -1 with errorMessage set if Cancel throws; in both cases the list is
        /// cleared.
        /// </summary>
        public int ClearMessageQueue(out string errorMessage)
        {
            errorMessage = "";
            int error = 0;
            try
            {
                cancellationSource.Cancel();

            }catch (Exception ex)
            {
                errorMessage = "Cancel failed because: " + ex.Message;
                error = -1;
            }
            // A fresh source is required because a cancelled one stays cancelled and would cancel
            // every later send at once.
            cancellationSource = new CancellationTokenSource();
            lock (messageStatus)
                messageStatus.Clear();
            return error;
        }
        /// <summary>
        /// Walks the not-Sent entries in the dictionary's enumeration order; with entries Sent,
        /// Queued, Failed, index 1 returns the Failed entry's id. Returns -1 when the index is
        /// negative or past the last such entry.
        /// </summary>
        public int GetMessageId(int index, out string errorMessage)
        {
            if (index < 0)
            {
                errorMessage = "Invalid message index used: " + index;
                return -1;
            }
            int origIdx = index;
            errorMessage  = "";
            lock (messageStatus)
            {
                foreach (var pair in messageStatus)
                {
                    if (pair.Value.Status != AzureIoTHubMessageStatus.Sent)
                    {
                        if (index == 0)
                            return pair.Value.Id;
                        index--;
                    }
                }
            }
            errorMessage = "Message index out of range, " + origIdx;
            return -1;
        }
    }
}
