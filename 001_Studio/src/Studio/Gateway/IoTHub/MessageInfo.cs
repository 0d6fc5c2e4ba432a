/*
 * What IoTHubConnection remembers of one sent message: its id, its delivery status, the text
 * reported with that status, and when the message was first recorded.
 */
using System;

namespace Studio.Gateway.IoTHub
{
    class MessageInfo
    {
        public int Id { get; set; }
        public AzureIoTHubMessageStatus Status { get; set; }
        public string Message { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
