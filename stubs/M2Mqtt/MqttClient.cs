// Stand-in for the M2Mqtt package, which NuGet does not serve: a small MQTT 3.1.1 client over
// TcpClient with only the members CMSWinService calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace uPLibrary.Networking.M2Mqtt
{
    public class MqttClient
    {
        private const int BrokerPort = 1883;
        private const int AckTimeout = 10000;

        private readonly string brokerHostName;
        private readonly object writeLock = new object();
        private readonly HashSet<string> received = new HashSet<string>();
        private readonly BlockingCollection<MqttMsgPublishEventArgs> publishQueue = new BlockingCollection<MqttMsgPublishEventArgs>();
        private NetworkStream stream;
        private Timer keepAliveTimer;
        private byte connackCode;
        private int lastMessageId;

        public event EventHandler<MqttMsgPublishEventArgs> MqttMsgPublishReceived;

        public MqttClient(string brokerHostName)
        {
            this.brokerHostName = brokerHostName;
        }

        /// <summary>
        /// Sends CONNECT and returns the broker's CONNACK code; a PINGREQ goes out every half
        /// keep-alive period.
        /// </summary>
        public byte Connect(string clientId, string username, string password, bool cleanSession, ushort keepAlivePeriod)
        {
            var tcpClient = new TcpClient();
            tcpClient.Connect(brokerHostName, BrokerPort);
            stream = tcpClient.GetStream();
            new Thread(ReceiveLoop) { IsBackground = true }.Start();
            new Thread(DispatchLoop) { IsBackground = true }.Start();

            var body = new MemoryStream();
            WriteString(body, "MQTT");
            body.WriteByte(4);
            bool hasUser = !string.IsNullOrEmpty(username), hasPassword = hasUser && !string.IsNullOrEmpty(password);
            body.WriteByte((byte)((hasUser ? 0x80 : 0) | (hasPassword ? 0x40 : 0) | (cleanSession ? 0x02 : 0)));
            body.WriteByte((byte)(keepAlivePeriod >> 8));
            body.WriteByte((byte)keepAlivePeriod);
            WriteString(body, clientId);
            if (hasUser) WriteString(body, username);
            if (hasPassword) WriteString(body, password);
            Send(0x10, body.ToArray());
            WaitFor("CONNACK");
            if (keepAlivePeriod > 0)
            {
                keepAliveTimer = new Timer(Ping, null, keepAlivePeriod * 500, keepAlivePeriod * 500);
            }
            return connackCode;
        }

        public ushort Subscribe(string[] topics, byte[] qosLevels)
        {
            ushort id = NextMessageId();
            var body = new MemoryStream();
            WriteId(body, id);
            for (int i = 0; i < topics.Length; i++)
            {
                WriteString(body, topics[i]);
                body.WriteByte(qosLevels[i]);
            }
            Send(0x82, body.ToArray());
            // Unlike M2Mqtt, whose Subscribe queues the request and returns its message id without
            // waiting, this stub blocks until SUBACK arrives and throws TimeoutException after 10
            // seconds.
            WaitFor("SUBACK" + id);
            return id;
        }

        public ushort Publish(string topic, byte[] message)
        {
            return Publish(topic, message, MqttMsgBase.QOS_LEVEL_AT_MOST_ONCE, false);
        }

        /// <summary>
        /// QoS 1 waits for PUBACK; QoS 2 waits for PUBREC, sends PUBREL and waits for PUBCOMP.
        /// </summary>
        public ushort Publish(string topic, byte[] message, byte qosLevel, bool retain)
        {
            ushort id = qosLevel > 0 ? NextMessageId() : (ushort)0;
            var body = new MemoryStream();
            WriteString(body, topic);
            if (qosLevel > 0) WriteId(body, id);
            body.Write(message, 0, message.Length);
            Send((byte)(0x30 | (qosLevel << 1) | (retain ? 1 : 0)), body.ToArray());
            // Unlike M2Mqtt, whose Publish queues the message and returns its id at once, this
            // stub blocks until the broker acknowledges QoS 1 or 2 and throws TimeoutException
            // when no acknowledgement comes within 10 seconds.
            if (qosLevel == 1)
            {
                WaitFor("PUBACK" + id);
            }
            else if (qosLevel == 2)
            {
                WaitFor("PUBREC" + id);
                Send(0x62, IdBytes(id));
                WaitFor("PUBCOMP" + id);
            }
            return id;
        }

        private void Ping(object state)
        {
            try
            {
                Send(0xC0, new byte[0]);
            }
            catch (Exception)
            {
                // The receive loop sees the lost connection and stops the pings.
            }
        }

        private void ReceiveLoop()
        {
            try
            {
                while (true)
                {
                    int header = ReadByte();
                    int length = 0;
                    for (int shift = 0, b = 0x80; (b & 0x80) != 0; shift += 7)
                    {
                        b = ReadByte();
                        length |= (b & 0x7F) << shift;
                    }
                    byte[] body = new byte[length];
                    for (int read = 0; read < length;)
                    {
                        int n = stream.Read(body, read, length - read);
                        if (n == 0) throw new EndOfStreamException();
                        read += n;
                    }
                    int id = length >= 2 ? (body[0] << 8) | body[1] : 0;
                    switch (header >> 4)
                    {
                        case 2:
                            connackCode = body[1];
                            Signal("CONNACK");
                            break;
                        case 3:
                            int qos = (header >> 1) & 3;
                            int topicLength = id;
                            string topic = Encoding.UTF8.GetString(body, 2, topicLength);
                            int start = 2 + topicLength;
                            if (qos > 0)
                            {
                                var messageId = new byte[] { body[start], body[start + 1] };
                                start += 2;
                                Send(qos == 1 ? (byte)0x40 : (byte)0x50, messageId);
                            }
                            byte[] message = new byte[length - start];
                            Buffer.BlockCopy(body, start, message, 0, message.Length);
                            publishQueue.Add(new MqttMsgPublishEventArgs(topic, message));
                            break;
                        case 4:
                            Signal("PUBACK" + id);
                            break;
                        case 5:
                            Signal("PUBREC" + id);
                            break;
                        case 6:
                            Send(0x70, IdBytes((ushort)id));
                            break;
                        case 7:
                            Signal("PUBCOMP" + id);
                            break;
                        case 9:
                            Signal("SUBACK" + id);
                            break;
                    }
                }
            }
            catch (Exception)
            {
                // The connection is gone: waiters time out and no more messages arrive.
                publishQueue.CompleteAdding();
                if (keepAliveTimer != null) keepAliveTimer.Dispose();
            }
        }

        private void DispatchLoop()
        {
            foreach (var e in publishQueue.GetConsumingEnumerable())
            {
                var handler = MqttMsgPublishReceived;
                if (handler != null) handler(this, e);
            }
        }

        private int ReadByte()
        {
            int b = stream.ReadByte();
            if (b < 0) throw new EndOfStreamException();
            return b;
        }

        private void Send(byte header, byte[] body)
        {
            var packet = new MemoryStream();
            packet.WriteByte(header);
            int length = body.Length;
            do
            {
                byte b = (byte)(length & 0x7F);
                length >>= 7;
                packet.WriteByte(length > 0 ? (byte)(b | 0x80) : b);
            } while (length > 0);
            packet.Write(body, 0, body.Length);
            lock (writeLock)
            {
                stream.Write(packet.ToArray(), 0, (int)packet.Length);
            }
        }

        private void Signal(string key)
        {
            lock (received)
            {
                received.Add(key);
                Monitor.PulseAll(received);
            }
        }

        private void WaitFor(string key)
        {
            DateTime deadline = DateTime.Now.AddMilliseconds(AckTimeout);
            lock (received)
            {
                while (!received.Remove(key))
                {
                    int left = (int)(deadline - DateTime.Now).TotalMilliseconds;
                    if (left <= 0 || !Monitor.Wait(received, left))
                    {
                        throw new TimeoutException("MQTT broker did not answer with " + key);
                    }
                }
            }
        }

        private ushort NextMessageId()
        {
            return (ushort)(Interlocked.Increment(ref lastMessageId) % 65535 + 1);
        }

        private static byte[] IdBytes(ushort id)
        {
            return new byte[] { (byte)(id >> 8), (byte)id };
        }

        private static void WriteId(Stream s, ushort id)
        {
            s.Write(IdBytes(id), 0, 2);
        }

        private static void WriteString(Stream s, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            WriteId(s, (ushort)bytes.Length);
            s.Write(bytes, 0, bytes.Length);
        }
    }
}
