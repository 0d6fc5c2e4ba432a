// A client of the gateway's wire protocol for the tests: frames a request body built with the
// gateway's own StBuffer and returns the answer's body positioned after its command byte.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Studio.ADOServer.Miscellaneous;

namespace Gateway.Tests
{
    internal sealed class WireClient : IDisposable
    {
        private readonly TcpClient m_tcp;
        private int m_counter;

        public WireClient(int port, Func<Stream, Stream> wrap = null)
        {
            m_tcp = new TcpClient("127.0.0.1", port);
            m_tcp.ReceiveTimeout = 30000;
            Stream = wrap == null ? m_tcp.GetStream() : wrap(m_tcp.GetStream());
        }

        public Stream Stream { get; }

        /// <summary>Sends command with its tagged values; returns the answer body after the command byte.</summary>
        public StBuffer Call(byte command, params object[] values) => Call(Body(command, values));

        /// <summary>A request body: the command byte and its tagged values.</summary>
        public static StBuffer Body(byte command, params object[] values)
        {
            StBuffer body = new StBuffer();
            body.Add(command);
            foreach (object v in values)
                body.AddValue(v);
            return body;
        }

        /// <summary>A protected field as a client obfuscates it.</summary>
        public static string Obfuscate(string s) =>
            "~" + string.Concat(s.Select(c => (c ^ 0x5A5A).ToString("X4")));

        public StBuffer Call(StBuffer body)
        {
            byte[] frame = new byte[body.Length + 12];
            frame[0] = 2;
            BitConverter.GetBytes(++m_counter).CopyTo(frame, 1);
            BitConverter.GetBytes(body.Length).CopyTo(frame, 6);
            Array.Copy(body.Data, 0, frame, 10, body.Length);
            byte sum = 0;
            for (int i = 0; i < body.Length; i++)
                sum += body.Data[i];
            frame[body.Length + 10] = sum;
            frame[body.Length + 11] = 3;
            Stream.Write(frame, 0, frame.Length);

            byte[] head = Read(10);
            byte[] answer = Read(BitConverter.ToInt32(head, 6) + 2);
            StBuffer result = new StBuffer();
            result.Add(answer, answer.Length - 2);
            if (result.GetByte() == 0)
                throw new WireError((int)result.GetValue(), (string)result.GetValue());
            return result;
        }

        private byte[] Read(int count)
        {
            byte[] data = new byte[count];
            for (int got = 0; got < count; )
            {
                int n = Stream.Read(data, got, count - got);
                if (n <= 0)
                    throw new EndOfStreamException("connection closed by the gateway");
                got += n;
            }
            return data;
        }

        public void Dispose()
        {
            Stream.Dispose();
            m_tcp.Close();
        }
    }

    /// <summary>The protocol's error reply: a code and a message.</summary>
    internal sealed class WireError : Exception
    {
        public WireError(int code, string message) : base(code + ": " + message) { Code = code; }
        public int Code { get; }
    }
}
