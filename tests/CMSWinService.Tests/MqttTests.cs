using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;
using Xunit;

namespace CMSWinService.Tests
{
    /// <summary>
    /// The running schedule, and a phone app on the same broker that hears its replies and the
    /// houses' status.
    /// </summary>
    public class MqttFixture : IDisposable
    {
        public const string App = "cms-test-app";
        public readonly Schedule4IP Schedule = new Schedule4IP();
        public readonly MqttClient Client = new MqttClient("127.0.0.1");
        public readonly List<MqttMsgPublishEventArgs> Messages = new List<MqttMsgPublishEventArgs>();

        public MqttFixture()
        {
            Service1.ReadSettings();
            Service1.ServiceRunning = true;
            Schedule.Start();
            Client.MqttMsgPublishReceived += (sender, e) => { lock (Messages) Messages.Add(e); };
            Client.Connect(App, "", "", true, 30);
            Client.Subscribe(new[] { App + "/command", Service1.SYSTEM_GUID + "/+/status" }, new byte[] { 2, 2 });
        }

        public void Dispose()
        {
            Service1.ServiceRunning = false;
            Schedule.Stop();
            Thread.Sleep(2000);
        }
    }

    public class MqttTests : CmsTest, IClassFixture<MqttFixture>
    {
        private const string HouseA = "02020200";
        private readonly MqttFixture app;

        public MqttTests(MqttFixture fixture)
        {
            app = fixture;
        }

        private int Heard()
        {
            lock (app.Messages)
            {
                return app.Messages.Count;
            }
        }

        private void Send(string command, string fields)
        {
            Publish("{\"command\":\"" + command + "\"" + fields + "}");
        }

        private void Publish(string jsonContent)
        {
            string message = "{\"action\":\"Command\",\"source\":\"" + MqttFixture.App + "\",\"target\":\"cms\",\"jsonContent\":" + jsonContent + "}";
            app.Client.Publish(Service1.SYSTEM_GUID + "/command", Encoding.UTF8.GetBytes(message), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, false);
        }

        /// <summary>
        /// The content of the first message on the topic, from the mark on, that matches.
        /// </summary>
        private JObject Heard(int from, string topic, Func<JObject, bool> match)
        {
            for (DateTime end = DateTime.Now.AddSeconds(20); DateTime.Now < end; Thread.Sleep(100))
            {
                lock (app.Messages)
                {
                    var content = app.Messages.Skip(from).Where(m => m.Topic == topic)
                        .Select(m => (JObject)JObject.Parse(Encoding.UTF8.GetString(m.Message))["jsonContent"])
                        .FirstOrDefault(match);
                    if (content != null)
                    {
                        return content;
                    }
                }
            }
            throw new Xunit.Sdk.XunitException("Nothing heard on " + topic);
        }

        private JObject Ask(string command, string fields = "")
        {
            int from = Heard();
            Send(command, fields);
            return Heard(from, MqttFixture.App + "/command", c => (string)c["command"] == command);
        }

        private void WaitForStatus(int from, string house, string command, string note)
        {
            Heard(from, Service1.SYSTEM_GUID + "/" + house + "/status", c => (string)c["command"] == command && (string)c["note"] == note);
        }

        [Fact]
        public void LoginAndPushRegistration()
        {
            string stored = Common.desEncryptBase64("pw1");
            Sql("Insert Into system_user (Id, Password, Status) Values ('resident', '" + stored + "', 1)");
            Assert.True((bool)Ask("Login", ",\"userId\":\"resident\",\"pwd\":\"" + stored + "\",\"mode\":\"1\"")["success"]);
            Assert.False((bool)Ask("Login", ",\"userId\":\"resident\",\"pwd\":\"pw1\",\"mode\":\"1\"")["success"]);
            Assert.True((bool)Ask("Login", ",\"userId\":\"resident\",\"pwd\":\"pw1\",\"mode\":\"2\"")["success"]);
            Assert.False((bool)Ask("Login", ",\"userId\":\"resident\",\"pwd\":\"pw2\",\"mode\":\"2\"")["success"]);

            Assert.True((bool)Ask("GCMReg", ",\"userId\":\"020202\",\"gcm\":\"token-1\"")["success"]);
            Assert.Equal("token-1," + HouseA, Scalar("Select Concat(GCM, ',', UserId) From mobile_list Where DeviceId='" + MqttFixture.App + "'"));
            Assert.True((bool)Ask("GCMUnReg")["success"]);
            Assert.Equal("0", Scalar("Select Count(*) From mobile_list"));
        }

        [Fact]
        public void HouseholdDataComesFromTheAlarmLogAndTheIndoorStation()
        {
            Sql("Insert Into system_device_tree (MAC, IP, ID, Code, NickName) Values ('IN', '" + Device1 + "', '" + HouseA + "', '230', 'Flat 1')");
            Sql("Insert Into system_device_alarm_log (MAC, ID, AlarmNo, AlarmDateTime) Values ('IN', '" + HouseA + "', 1, '2026-12-01 08:30:00')");
            Assert.Contains("{\"alarmName\":\"Fire\",\"deviceName\":\"Flat 1\",\"alarmTime\":\"2026/12/01 08:30:00\"}", (string)Ask("AlarmData", ",\"userId\":\"" + HouseA + "\"")["note"]);

            JObject power = Ask("getPowerInfo", ",\"userId\":\"" + HouseA + "\"");
            Assert.True((bool)power["success"]);
            Assert.Contains("getEnergy", (string)power["note"]);

            Send("SecurityData", ",\"userId\":\"" + HouseA + "\"");
            WaitFor(Start, "TCP " + Device1 + ":53504 {\"action\":\"getSecurityStatus\"}");
            Assert.True((bool)Ask("execSecurity", ",\"userId\":\"" + HouseA + "\",\"parameter\":\"arm@1234\"")["success"]);
            WaitFor(Start, "TCP " + Device1 + ":53504 {\"action\":\"execSecurity\",\"data\":{\"command\":\"arm\",\"pwd\":\"81dc9bdb52d04dc20036dbd8313ed055\"}}");
        }

        [Fact]
        public void LampsAndScenesAreCommandedThroughTheGateway()
        {
            Sql("Insert Into ehome_gateway (HouseID, GatewayType, IP, SNID) Values ('" + HouseA + "', 1, '" + Gateway + "', '12345678')");
            Sql("Insert Into system_device_tree (MAC, IP, ID, Code) Values ('IN', '" + Device1 + "', '" + HouseA + "', '230')");
            Sql("Insert Into ehome_scene_device (SceneIdent, DeviceId, DeviceType, SettingStatus1, SettingStatus2, Online) Values (7, '4661_12', 1, 1, 16711680, 1)");

            Send("ctrlDevice", ",\"userId\":\"" + HouseA + "\",\"parameter\":\"1@4660_11@1\"");
            WaitFor(Start, "FBGW 160078563412FE820D0234120000000000000B000001");
            Send("ctrlDevice4Color", ",\"userId\":\"" + HouseA + "\",\"parameter\":\"0@4660_11@16711680\"");
            WaitFor(Start, "FBGW 190078563412FE84100234120000000000000B000000FF0000");
            WaitFor(Start, "FBGW 180078563412FE830F0234120000000000000B00007F0000");

            Assert.True((bool)Ask("execScene", ",\"userId\":\"" + HouseA + "\",\"parameter\":\"7\"")["success"]);
            WaitFor(Start, "FBGW 160078563412FE820D0235120000000000000C000001");
            WaitFor(Start, "FBGW 190078563412FE84100235120000000000000C000000FF0000");
            WaitFor(Start, "FBGW 180078563412FE830F0235120000000000000C00007F0000");
        }

        [Fact]
        public void SceneDeviceAndSensorStatusReachTheApp()
        {
            Sql("Insert Into ehome_gateway (HouseID, GatewayType, IP, SNID) Values ('" + HouseA + "', 1, '" + Gateway + "', '12345678')");
            Sql("Insert Into system_device_tree (MAC, IP, ID, Code) Values ('IN', '" + Device1 + "', '" + HouseA + "', '230')");
            Sql("Insert Into ehome_scene (Ident, HouseID, Name, Sort) Values (8, '" + HouseA + "', 'Evening', 1)");
            Sql("Insert Into ehome_device (DeviceID, HouseID, DeviceType, Name, Online) Values ('4660_11', '" + HouseA + "', 1, 'Hall lamp', 1)");
            Sql("Insert Into ehome_device (DeviceID, HouseID, DeviceType, Name, CurrentStatus1, CurrentStatus2) Values ('4662_1', '" + HouseA + "', 4, 'Hall sensor', 25, 60)");
            Sql("Insert Into ehome_scene_device (SceneIdent, DeviceId, DeviceType, SettingStatus1, SettingStatus2, Online) Values (8, '4660_11', 1, 1, 0, 1)");

            Send("getDeviceSceneData", ",\"userId\":\"" + HouseA + "\"");
            string scenes = (string)Ask("eHomeSceneData", ",\"userId\":\"" + HouseA + "\"")["note"];
            Assert.Contains("{\"devices\":[{\"deviceId\":\"4660_11\",\"deviceType\":\"1\",\"name\":\"Hall lamp\",\"status1\":\"1\",\"status2\":\"0\",\"online\":\"1\"}],\"Ident\":\"8\",\"name\":\"Evening\"}", scenes);
            Assert.Contains("\"name\":\"Hall sensor\",\"status1\":\"25\",\"status2\":\"60\"", scenes);
            WaitFor(Start, "TCP " + Device1 + ":53504 {\"action\":\"geteHomeSetting\"}");
            WaitFor(Start, "TCP " + Device1 + ":54528 {\"action\":\"getAllDeviceList\",\"data\":\"0\"}");
            WaitFor(Start, "TCP " + Device1 + ":54528 {\"action\":\"getFeibitInfo\",\"data\":\"0\"}");

            Send("ctrlDevice", ",\"userId\":\"" + HouseA + "\",\"parameter\":\"1@4660_11@1\"");
            Send("ctrlDevice4Color", ",\"userId\":\"" + HouseA + "\",\"parameter\":\"0@4660_11@16711680\"");
            WaitFor(Start, "FBGW 160078563412FE820D02");
            WaitFor(Start, "FBGW 180078563412FE830F02");
            int from = Heard();
            Send("touchFBGW", ",\"userId\":\"" + HouseA + "\"");
            WaitFor(Start, "FBGW 150078563412FE850C0234120000000000000B0000");
            WaitForStatus(from, HouseA, "updateDeviceStatus", "{\"deviceId\":\"4660_11\",\"status1\":\"1\"}");
            string red = System.Drawing.Color.FromArgb(254, 0, 0).ToArgb().ToString();
            WaitForStatus(from, HouseA, "updateDeviceStatus", "{\"deviceId\":\"4660_11\",\"status2\":\"" + red + "\"}");
            Assert.Equal("1," + red, Scalar("Select Concat(CurrentStatus1, ',', CurrentStatus2) From ehome_device Where DeviceID='4660_11'"));

            from = Heard();
            Send("getSensorData", ",\"userId\":\"" + HouseA + "\"");
            WaitForStatus(from, HouseA, "sensorData", "25@60");
        }

        [Fact]
        public void AGatewayThatClosedItsConnectionIsAskedAgainOnANewOne()
        {
            const string HouseB = "03030300", ClosingGateway = "127.0.0.21";
            Sql("Insert Into ehome_gateway (HouseID, GatewayType, IP, SNID) Values ('" + HouseB + "', 1, '" + ClosingGateway + "', '12345678')");
            Sql("Insert Into ehome_device (DeviceID, HouseID, DeviceType, Name) Values ('4660_11', '" + HouseB + "', 1, 'Blind')");
            var gateway = new TcpListener(IPAddress.Parse(ClosingGateway), 8001);
            gateway.Start();
            try
            {
                int from = Heard();
                Send("touchFBGW", ",\"userId\":\"" + HouseB + "\"");
                using (var first = gateway.AcceptTcpClient())
                {
                    // The blind reports 100 (hex 64) as its status1, then the gateway closes its side.
                    first.GetStream().Write(new byte[] { 0x07, 4, 0x34, 0x12, 0x0B, 0x64 }, 0, 6);
                    first.Client.Shutdown(SocketShutdown.Send);
                    WaitForStatus(from, HouseB, "updateDeviceStatus", "{\"deviceId\":\"4660_11\",\"status1\":\"100\"}");
                    Assert.Equal("100", Scalar("Select CurrentStatus1 From ehome_device Where DeviceID='4660_11'"));
                    Thread.Sleep(1500);

                    Send("touchFBGW", ",\"userId\":\"" + HouseB + "\"");
                    for (DateTime end = DateTime.Now.AddSeconds(10); !gateway.Pending() && DateTime.Now < end; Thread.Sleep(100)) { }
                    Assert.True(gateway.Pending(), "The service did not connect to the gateway again");
                    using (var second = gateway.AcceptTcpClient())
                    {
                        byte[] question = new byte[8];
                        second.GetStream().ReadTimeout = 5000;
                        Assert.Equal(8, second.GetStream().Read(question, 0, 8));
                        Assert.Equal("08-00-78-56-34-12-FE-81", BitConverter.ToString(question));
                    }
                }
            }
            finally
            {
                gateway.Stop();
            }
        }

        [Fact]
        public void MalformedContentIsAnsweredWithFailure()
        {
            int from = Heard();
            Publish("\"{not json\"");
            Assert.False((bool)Heard(from, MqttFixture.App + "/command", c => (string)c["command"] == "")["success"]);
        }
    }
}
