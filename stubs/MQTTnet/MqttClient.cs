// Replacement for MQTTnet (NuGet serves only 5.x, which needs net8): the members this project
// calls, and what a program needs to create and connect a client. It speaks MQTT 3.1.1 over TCP
// for real, at quality of service 0.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Client;
using MQTTnet.Protocol;

namespace MQTTnet.Protocol
{
    /// <summary>
    /// Imitates the MQTTnet client by writing and reading MQTT 3.1.1 packets on a TCP socket.
    /// ConnectAsync starts a background thread that reads each incoming packet, hands PUBLISH
    /// messages to the handlers, and completes subscribe and unsubscribe tasks by packet id. Unlike
    /// MQTTnet, whose quality of service enum also has AtLeastOnce and ExactlyOnce, only level 0
    /// exists here.
    /// </summary>
    public enum MqttQualityOfServiceLevel
    {
        AtMostOnce = 0
    }
}

namespace MQTTnet
{
    public class MqttApplicationMessage
    {
        public string Topic { get; set; }
        public byte[] Payload { get; set; }
    }

    public class MqttFactory
    {
        public IMqttClient CreateMqttClient()
        {
            return new MqttClient();
        }
    }
}

namespace MQTTnet.Client
{
    public class MqttClientOptions
    {
        public string ClientId { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
    }

    public class MqttClientOptionsBuilder
    {
        private readonly MqttClientOptions options = new MqttClientOptions();

        public MqttClientOptionsBuilder WithTcpServer(string server, int? port = null)
        {
            options.Server = server;
            options.Port = port ?? 1883;
            return this;
        }

        public MqttClientOptionsBuilder WithClientId(string clientId)
        {
            options.ClientId = clientId;
            return this;
        }

        public MqttClientOptions Build()
        {
            return options;
        }
    }

    public class MqttApplicationMessageReceivedEventArgs : EventArgs
    {
        public MqttApplicationMessageReceivedEventArgs(MqttApplicationMessage applicationMessage)
        {
            ApplicationMessage = applicationMessage;
        }

        public MqttApplicationMessage ApplicationMessage { get; private set; }
    }

    public interface IMqttClient : IDisposable
    {
        MqttClientOptions Options { get; }
        bool IsConnected { get; }

        event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync;

        Task ConnectAsync(MqttClientOptions options, CancellationToken cancellationToken);
        Task DisconnectAsync();
        Task PublishBinaryAsync(string topic, byte[] payload, MqttQualityOfServiceLevel qualityOfServiceLevel);
        Task SubscribeAsync(string topic, MqttQualityOfServiceLevel qualityOfServiceLevel);
        Task UnsubscribeAsync(string topic);
    }

    public class MqttClient : IMqttClient
    {
        private TcpClient tcpClient;
        private NetworkStream stream;
        private readonly object writeLock = new object();
        private readonly Dictionary<int, TaskCompletionSource<bool>> acknowledgements = new Dictionary<int, TaskCompletionSource<bool>>();
        private int packetId;
        private volatile bool connected;

        public MqttClientOptions Options { get; private set; }

        public bool IsConnected
        {
            get { return connected; }
        }

        public event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync;

        /// <summary>
        /// Opens a clean session without keep alive, so the broker never drops an idle client.
        /// </summary>
        public Task ConnectAsync(MqttClientOptions options, CancellationToken cancellationToken)
        {
            // The token only keeps the task from starting. Once the task runs, neither the connect
            // nor the wait for CONNACK can be cancelled, unlike in MQTTnet.
            return Task.Run(() =>
            {
                Options = options;
                tcpClient = new TcpClient(options.Server, options.Port);
                stream = tcpClient.GetStream();
                MemoryStream body = new MemoryStream();
                WriteString(body, "MQTT");
                body.Write(new byte[] { 4, 0x02, 0, 0 }, 0, 4);
                WriteString(body, options.ClientId);
                Send(0x10, body);
                byte[] connack;
                if (ReadPacket(out connack) != 0x20 || connack[1] != 0)
                {
                    tcpClient.Close();
                    throw new IOException("MQTT connect refused");
                }
                connected = true;
                Thread receiver = new Thread(Receive);
                receiver.IsBackground = true;
                receiver.Start();
            }, cancellationToken);
        }

        public Task DisconnectAsync()
        {
            if (connected)
            {
                Send(0xE0, new MemoryStream());
            }
            Dispose();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The level argument is ignored: header 0x30 always publishes at quality of service 0,
        /// whereas MQTTnet sends the requested level.
        /// </summary>
        public Task PublishBinaryAsync(string topic, byte[] payload, MqttQualityOfServiceLevel qualityOfServiceLevel)
        {
            MemoryStream body = new MemoryStream();
            WriteString(body, topic);
            body.Write(payload, 0, payload.Length);
            Send(0x30, body);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Completes when the broker acknowledges, so no message of the topic is missed after it.
        /// </summary>
        public Task SubscribeAsync(string topic, MqttQualityOfServiceLevel qualityOfServiceLevel)
        {
            MemoryStream body = new MemoryStream();
            Task acknowledged = StartRequest(body);
            WriteString(body, topic);
            body.WriteByte((byte)qualityOfServiceLevel);
            Send(0x82, body);
            return acknowledged;
        }

        public Task UnsubscribeAsync(string topic)
        {
            MemoryStream body = new MemoryStream();
            Task acknowledged = StartRequest(body);
            WriteString(body, topic);
            Send(0xA2, body);
            return acknowledged;
        }

        public void Dispose()
        {
            connected = false;
            if (tcpClient != null)
            {
                tcpClient.Close();
            }
        }

        private Task StartRequest(MemoryStream body)
        {
            TaskCompletionSource<bool> acknowledgement = new TaskCompletionSource<bool>();
            lock (acknowledgements)
            {
                packetId = (packetId % 0xFFFF) + 1;
                acknowledgements[packetId] = acknowledgement;
                body.WriteByte((byte)(packetId >> 8));
                body.WriteByte((byte)packetId);
            }
            return acknowledgement.Task;
        }

        private void Receive()
        {
            try
            {
                while (true)
                {
                    byte[] body;
                    int header = ReadPacket(out body);
                    if ((header >> 4) == 3)
                    {
                        Deliver(header, body);
                    }
                    else if ((header >> 4) == 9 || (header >> 4) == 11)
                    {
                        TaskCompletionSource<bool> acknowledgement;
                        lock (acknowledgements)
                        {
                            int id = (body[0] << 8) | body[1];
                            acknowledgements.TryGetValue(id, out acknowledgement);
                            acknowledgements.Remove(id);
                        }
                        if (acknowledgement != null)
                        {
                            acknowledgement.TrySetResult(true);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // When the connection ends, IsConnected just turns false and pending
                // acknowledgements fail. MQTTnet would also raise its DisconnectedAsync event,
                // which this interface lacks.
                connected = false;
                lock (acknowledgements)
                {
                    foreach (TaskCompletionSource<bool> acknowledgement in acknowledgements.Values)
                    {
                        acknowledgement.TrySetException(e);
                    }
                    acknowledgements.Clear();
                }
            }
        }

        /// <summary>
        /// Handlers run one after the other on the receiving thread; like the library, a handler's
        /// exception does not stop the client.
        /// </summary>
        private void Deliver(int header, byte[] body)
        {
            int topicLength = (body[0] << 8) | body[1];
            // A publish at level 1 or 2 carries a two-byte packet id, which is skipped here.
            // Unlike MQTTnet, which acknowledges such messages by default, this stub sends no
            // PUBACK or PUBREC.
            int start = 2 + topicLength + ((((header >> 1) & 3) > 0) ? 2 : 0);
            MqttApplicationMessage message = new MqttApplicationMessage();
            message.Topic = Encoding.UTF8.GetString(body, 2, topicLength);
            message.Payload = new byte[body.Length - start];
            Buffer.BlockCopy(body, start, message.Payload, 0, message.Payload.Length);
            Func<MqttApplicationMessageReceivedEventArgs, Task> handlers = ApplicationMessageReceivedAsync;
            if (handlers == null)
            {
                return;
            }
            foreach (Func<MqttApplicationMessageReceivedEventArgs, Task> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(new MqttApplicationMessageReceivedEventArgs(message)).Wait();
                }
                catch (Exception)
                {
                }
            }
        }

        private void Send(int header, MemoryStream body)
        {
            MemoryStream packet = new MemoryStream();
            packet.WriteByte((byte)header);
            long length = body.Length;
            do
            {
                byte digit = (byte)(length % 128);
                length /= 128;
                packet.WriteByte((byte)(length > 0 ? digit | 0x80 : digit));
            } while (length > 0);
            body.WriteTo(packet);
            lock (writeLock)
            {
                packet.WriteTo(stream);
            }
        }

        private int ReadPacket(out byte[] body)
        {
            int header = ReadByte();
            int length = 0;
            int shift = 0;
            int digit;
            do
            {
                digit = ReadByte();
                length |= (digit & 0x7F) << shift;
                shift += 7;
            } while ((digit & 0x80) != 0);
            body = new byte[length];
            int read = 0;
            while (read < length)
            {
                int count = stream.Read(body, read, length - read);
                if (count <= 0)
                {
                    throw new EndOfStreamException();
                }
                read += count;
            }
            return header;
        }

        private int ReadByte()
        {
            int value = stream.ReadByte();
            if (value < 0)
            {
                throw new EndOfStreamException();
            }
            return value;
        }

        private static void WriteString(MemoryStream body, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            body.WriteByte((byte)(bytes.Length >> 8));
            body.WriteByte((byte)bytes.Length);
            body.Write(bytes, 0, bytes.Length);
        }
    }
}
