using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace CMSWinService.Tests
{
    public class ScheduleTests : CmsTest
    {
        [Fact]
        public void CardLogsAreAskedForByBroadcastAndFromOneDevice()
        {
            new Schedule4IP().DoGetCardLog();
            WaitFor(Start, "UDP {\"action\":\"uploadCardLog\"");

            new Schedule4IP().DoGetCardLogByDevice(Device1);
            WaitFor(Start, "TCP " + Device1 + ":53504 {\"action\":\"uploadCardLog\"}");
        }

        [Fact]
        public void BlackAndWhiteListsAreSent()
        {
            new Schedule4IP().DoSendBlackList();
            new Schedule4IP().DoSendWhiteList();
            WaitFor(Start, "UDP {\"action\":\"downloadBlackList\"");
            WaitFor(Start, "UDP {\"action\":\"downloadWhiteList\"");
        }

        [Fact]
        public void CardKeyIsDecryptedAndMasked()
        {
            Sql("Insert Into card_setting (Name, Value) Values ('CardKey', '" + Common.desEncryptBase64("112233445566") + "')");
            Service1.CardKeyMask = "0F0F0F0F0F0F";
            new Schedule4IP().DoSendCardKey();
            WaitFor(Start, "\"action\":\"cardKey\"", "\"data\":\"1E2D3C4B5A69\"");
        }

        [Fact]
        public void MarqueeClearsThenScrollsTheCurrentMessagesToTheirTargets()
        {
            Sql("Insert Into message_marquee (Ident, MsgText, BeginDateTime, EndDateTime) Values (1, 'Lift 2 closed', NOW() - INTERVAL 1 DAY, NOW() + INTERVAL 1 DAY), (2, 'Old news', '2020-01-01', '2020-01-02')");
            Sql("Insert Into message_marquee_receiver (MQIdent, ID) Values (1, '0102'), (2, '0103')");
            new Schedule4IP().DoSendMarquee();
            WaitFor(Start, "\"action\":\"clearScrollingMsg\"", "\"targetID\":\"########\"");
            string line = WaitFor(Start, "\"action\":\"scrollingMsg\"", "\"targetID\":\"0102####\"");
            Assert.Contains("Lift 2 closed", line);
            Thread.Sleep(1500);
            Assert.DoesNotContain(LinesSince(Start), l => l.Contains("0103####"));
        }

        [Fact]
        public void PresenceIsBroadcastAtStartAndOnRequest()
        {
            Sql("Insert Into system_setting (Name, Value) Values ('IOTID', 'IOT-42')");
            StartSchedule();
            WaitFor(Start, "\"action\":\"CMS-Address\"", "\"url\":\"http://127.0.0.1:8081\"");
            WaitFor(Start, "\"action\":\"IOT-Address\"", "\"IOTID\":\"IOT-42\"");
            WaitFor(Start, "\"action\":\"CMS-Time\"");
            Thread.Sleep(2000);

            int requested = Mark();
            using (var udp = new UdpClient())
            {
                foreach (string action in new[] { "timeSync", "findCMS" })
                {
                    byte[] request = Encoding.UTF8.GetBytes("{\"action\":\"" + action + "\"}");
                    udp.Send(request, request.Length, "127.0.0.1", 57856);
                }
            }
            WaitFor(requested, "\"action\":\"CMS-Time\"");
            WaitFor(requested, "\"action\":\"CMS-Address\"");
        }

        [Fact]
        public void CmsModeResetsDuplicateAddressesAndFollowsTheOnlineTable()
        {
            Sql("Insert Into system_device_tree (MAC, IP, Online) Values ('D1', '127.0.0.30', 0), ('D2', '127.0.0.30', 0), ('D3', '" + Device1 + "', 0), ('D4', '127.0.0.31', 1)");
            Sql("Insert Into system_device_online (IP) Values ('" + Device1 + "')");
            StartSchedule();
            WaitFor(Start, "\"action\":\"reportDeviceInfo\"");
            WaitFor(Start, "\"action\":\"onlineCheck\"");
            WaitForValue("0.0.0.0,0.0.0.0", "Select Group_Concat(IP Order By MAC) From system_device_tree Where MAC In ('D1','D2')");
            WaitForValue("1", "Select Online From system_device_tree Where MAC='D3'");
            WaitForValue("0", "Select Online From system_device_tree Where MAC='D4'");
        }

        [Fact]
        public void IotModeChecksOnlineWithItsId()
        {
            Service1.IsCMSMode = false;
            Sql("Insert Into system_setting (Name, Value) Values ('IOTID', 'IOT-42')");
            Sql("Insert Into system_device_tree (MAC, IP, Online) Values ('D3', '" + Device1 + "', 0)");
            Sql("Insert Into system_device_online (IP) Values ('" + Device1 + "')");
            StartSchedule();
            WaitFor(Start, "\"action\":\"IOTonlineCheck\"", "\"targetID\":\"IOT-42\"");
            WaitForValue("1", "Select Online From system_device_tree Where MAC='D3'");
            Assert.DoesNotContain(LinesSince(Start), l => l.Contains("\"onlineCheck\""));
        }
    }
}
