using CMSWinService.DataObject;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace CMSWinService.Tests
{
    public class PacketTests
    {
        private static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        [Fact]
        public void CardKeyPacketGoesToBroadcastIpOnItsPort()
        {
            Service1.ReadSettings();
            var packet = new CMS2DeviceCardKey { sKey = "112233445566", sDestanceMACorID = "00-11-22-33-44-55", iDestanceType = 2, iDestanceSubID = 3 };
            using (var udp = new UdpClient())
            {
                udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udp.Client.Bind(new IPEndPoint(IPAddress.Any, packet.iCanbusPort));
                udp.Client.ReceiveTimeout = 5000;
                packet.Send();
                var from = new IPEndPoint(IPAddress.Any, 0);
                string received = Hex(udp.Receive(ref from));

                string head = received.Substring(0, 54);
                Assert.Equal("4E", head.Substring(0, 2));
                Assert.Equal("00" + "0000000000000000" + "0000001122334455" + "00" + "02" + "00" + "03" + "1E", head.Substring(10));
                Assert.Equal("0B07" + "0000FFFFFFFFFFFFFFFFFFFFFFFF" + "112233445566".PadRight(100 - 32, '0'), received.Substring(54));
            }
        }

        [Fact]
        public void IpBoxRequestLayout()
        {
            var box = new CMS2IPBox { iSerialNo = 0x1234, sSourceMAC = "00-11-22-33-44-55", sDestanceMAC = "*", iSourceSubID = 1, iDestanceSubID = 2, eCmd = CMS2IPBox.Cmd.GetIPBoxChilds };
            Assert.Equal("43" + "00001234" + "00" + "0000001122334455" + "0000000000000000" + "00" + "00" + "01" + "02" + "04" + "0D02" + "00" + "00", Hex(box.getPacketData()));
        }

        [Fact]
        public void MessageRowsAreSplitIntoLinesOfFifteen()
        {
            var message = new CMS2DeviceMessage { iCanbusPort = 41729 };
            message.sValue = new string('中', 20) + "|" + "大門";
            Assert.Equal(3, message.iDataLength);

            var display = new CMS2DeviceMessage { iCanbusPort = 0xa110 };
            display.sValue = "大門";
            Assert.Equal(1, display.iDataLength);
        }

        [Fact]
        public void ADeviceReplyLongerThanOneReadComesWhole()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string reply = "{\"action\":\"getEnergy\",\"data\":\"" + new string('7', 20000) + "\"}";
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                using (var device = listener.AcceptTcpClient())
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(reply);
                    device.GetStream().Write(bytes, 0, bytes.Length);
                    for (DateTime end = DateTime.Now.AddSeconds(5); client.Available < bytes.Length && DateTime.Now < end; Thread.Sleep(10)) { }
                    // Each read now takes a part of the reply that is already there.
                    client.ReceiveBufferSize = 4096;
                    Assert.Equal(reply, Common.ReceiveMsg(client));
                }
            }
            listener.Stop();
        }
    }
}
