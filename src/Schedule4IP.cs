using CMSWinService.UDPTools;
using GigaTech.CMS.Kernel.Common;
using GigaTech.CMS.Kernel.ExtensionMethod;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace CMSWinService
{
    public class Schedule4IP : ScheduleBase
    {
        /// <summary>
        /// Holds the long-lived loops started in Start and the gateway reader threads started in
        /// sendCommand2FBGW, so Stop can abort them; the short-lived worker threads started
        /// elsewhere in this class are never added and run to completion on their own.
        /// </summary>
        private List<Thread> ThreadList = new List<Thread>();

        private Dictionary<string, TcpClient> FBGW_TcpClients = new Dictionary<string, TcpClient>();

        /// <summary>
        /// Collects the three color parts that ProcessFBGWMsg receives in separate gateway frames
        /// (09, 0A and 08), keyed by deviceId text such as "4660_11". update2Device converts them
        /// only when none of the three is still -1, and it expects the entry to exist already.
        /// </summary>
        private Dictionary<string, deviceColorInfo> ColorItem = new Dictionary<string, deviceColorInfo>();

        /// <summary>
        /// One device's pending color parts; -1 means that part has not arrived yet, otherwise each
        /// holds 0-255 taken from a single frame byte.
        /// </summary>
        private class deviceColorInfo
        {
            public int H = -1;

            public int S = -1;

            public int L = -1;
        }

        /// <summary>
        /// The five model codes below are spliced into SQL "Code IN (...)" text and split on commas
        /// by the contact-list updaters; each holds one code, so the split yields a single entry.
        /// The contact-list helpers map EnumContactType values onto these fields, and a type
        /// without a field maps to an empty code, which makes them return an empty list.
        /// </summary>
        private string InDoorCode = "230";

        private string DoorCode = "220";

        private string AdminCode = "210";

        private string CameraCode = "240";

        private string EmergencyCode = "260";

        /// <summary>
        /// Debounce flag for findCMS requests; being static it is shared by every instance. It is
        /// set when a request starts the delayed reply thread and cleared by that thread after its
        /// 3 second wait.
        /// </summary>
        private static bool findCMSProcessing = false;

        /// <summary>
        /// Last accepted list of online device MACs, sorted by MAC, which NewDeviceThread compares
        /// with SequenceEqual; since order matters, both lists come from the same ORDER BY query.
        /// </summary>
        private static List<string> oldStatus = new List<string>();

        /// <summary>
        /// Re-entry guards for UpdateContactList2Device and vUpdateContactList2DeviceNEW; each is
        /// cleared after a normal pass and again in the catch, so an exception does not leave later
        /// calls blocked.
        /// </summary>
        private static bool UpdateContactList2DeviceInProcess = false;

        private static bool UpdateContactList2DeviceInProcessNEW = false;

        /// <summary>
        /// Listener created at the end of Start on UDP port 57856; its RecievedData event feeds the
        /// findCMS and timeSync handling, and Stop shuts it down.
        /// </summary>
        private UdpSocketHoster udpSocketHoster_BC;

        private bool LocaLCloudCMSConnected;

        /// <summary>
        /// Set by Start from Connect2MQTT and used for status publishes on SYSTEM_GUID + "/" +
        /// house + "/status"; if the connect throws it stays null, those publishes then throw
        /// inside their own try blocks, and nothing reaches the broker.
        /// </summary>
        public MqttClient cloudMqtt;

        /// <summary>
        /// Reply body for the eHomeSceneData command, serialized with JavaScriptSerializer into the
        /// reply note: scenes carries each scene's devices with their stored setting values,
        /// allDevice every device of the house with its current values.
        /// </summary>
        private class eHomeGridList
        {
            public List<scene> scenes = new List<scene>();

            public List<eHomeDevice> allDevice = new List<eHomeDevice>();
        }

        /// <summary>
        /// One scene as sent to the app: Ident and name come from ehome_scene, devices from the
        /// joined ehome_scene_device rows of that scene.
        /// </summary>
        private class scene
        {
            public string Ident { get; set; }

            public string name { get; set; }

            public List<eHomeDevice> devices = new List<eHomeDevice>();
        }

        /// <summary>
        /// Device as sent to the app; status1 and status2 hold SettingStatus1/2 inside a scene and
        /// CurrentStatus1/2 inside allDevice, and online is the column text as read.
        /// </summary>
        private class eHomeDevice
        {
            public string deviceId { get; set; }

            public string deviceType { get; set; }

            public string name { get; set; }

            public string status1 { get; set; }

            public string status2 { get; set; }

            public string online { get; set; }
        }

        /// <summary>
        /// Reply body for AlarmData, holding at most 20 alarms in the newest-first order of its
        /// query.
        /// </summary>
        private class AlarmGridList
        {
            public List<alarm> alarms = new List<alarm>();
        }

        /// <summary>
        /// alarmTime is reformatted as "yyyy/MM/dd HH:mm:ss" and deviceName is the device's
        /// NickName.
        /// </summary>
        private class alarm
        {
            public string alarmName { get; set; }

            public string deviceName { get; set; }

            public string alarmTime { get; set; }
        }

        /// <summary>
        /// Plain RGB byte triple returned by HSL2RGB; converting it to Color always yields an
        /// opaque color, and converting from Color drops the alpha channel.
        /// </summary>
        public struct ColorRGB
        {
            private byte r;

            private byte g;

            private byte b;

            public byte R
            {
                get
                {
                    return r;
                }
                set
                {
                    r = value;
                }
            }

            public byte G
            {
                get
                {
                    return g;
                }
                set
                {
                    g = value;
                }
            }

            public byte B
            {
                get
                {
                    return b;
                }
                set
                {
                    b = value;
                }
            }

            /// <summary>
            /// Copies the three color channels of value; its alpha is not kept.
            /// </summary>
            public ColorRGB(Color value)
            {
                r = value.R;
                g = value.G;
                b = value.B;
            }

            /// <summary>
            /// Alpha is fixed at 255, so a round trip through ColorRGB turns any translucent Color
            /// opaque.
            /// </summary>
            public static implicit operator Color(ColorRGB rgb)
            {
                return Color.FromArgb(255, rgb.R, rgb.G, rgb.B);
            }

            public static explicit operator ColorRGB(Color c)
            {
                return new ColorRGB(c);
            }
        }

        /// <summary>
        /// HSL triple with every part in 0-255; HslToRgb divides H by 256 and S and L by 255 to get
        /// fractions.
        /// </summary>
        public struct HslColor
        {
            private byte h;

            private byte s;

            private byte l;

            public byte H
            {
                get
                {
                    return h;
                }
                set
                {
                    h = value;
                }
            }

            public byte S
            {
                get
                {
                    return s;
                }
                set
                {
                    s = value;
                }
            }

            public byte L
            {
                get
                {
                    return l;
                }
                set
                {
                    l = value;
                }
            }

            public HslColor(byte h, byte s, byte l)
            {
                this.h = h;
                this.s = s;
                this.l = l;
            }
        }

        private class ContactList
        {
            public string targetID { get; set; }

            public string targetModelID { get; set; }

            public string targetModelSubID { get; set; }

            public List<Contact> content = new List<Contact>();
        }

        /// <summary>
        /// One entry of the Admin, Door, Camera or Emergency contact configs serialized by
        /// setConfig2Device; ModelID and ModelSubID carry the device's Code and SubCode columns,
        /// and Name falls back to the display name parsed from ID when NickName is empty.
        /// </summary>
        private class Contact
        {
            public string Name;

            public string ID;

            public string SubID;

            public string ModelID;

            public string ModelSubID;

            public string IP;
        }

        /// <summary>
        /// Entry of the ElevatorContacts config only; Index takes the device's ReportGroup column,
        /// and unlike Contact it has no Name or IP.
        /// </summary>
        private class ElevatorContact
        {
            public string Index;

            public string ID;

            public string SubID;

            public string ModelID;

            public string ModelSubID;
        }

        /// <summary>
        /// Does all its work in the constructor, so creating an instance is the call;
        /// UpdateInfo2Device creates one per pending row on its own thread. It pushes a System
        /// config with the new ID and SubID plus the rule built from system_id_rule, waits, reads
        /// the config back, and commits the new ID to system_device_tree only when the device
        /// reports both values. Every failure, including a missing key in the reply, is caught
        /// silently, so the row keeps its NewID and is picked up again by the next
        /// UpdateInfo2Device.
        /// </summary>
        private class UpdateInfo2Device4PVPThread
        {
            public UpdateInfo2Device4PVPThread(string ip, string MAC, string NewID, string NewSubID)
            {
                // An empty IP skips the device entirely and leaves its row unchanged.
                if (ip != "")
                {
                    try
                    {
                        deviceConfig_System deviceSystem = new deviceConfig_System();
                        deviceConfig_System2 deviceSystem2 = new deviceConfig_System2();
                        Service1.ConsoleLog(true, "deviceConfig_System.Who==>NewID=" + NewID);
                        deviceSystem.Who = new SystemWho
                        {
                            ID = NewID,
                            SubID = NewSubID
                        };
                        // i counts rule rows read so far and selects the letter used for that
                        // level.
                        int i = 0;
                        List<string> RuleList = new List<string>();
                        List<string> UnitTextList = new List<string>();
                        List<string> SuffixUnitTextList = new List<string>();

                        // Rows come in Level order, so the Nth row gets the Nth letter and its
                        // Text lands in the Nth UnitText slot.
                        using (var dr = SqlTools.ExecuteReader("Select * From system_id_rule Order By Level"))
                        {
                            while (dr.Read())
                            {
                                UnitTextList.Add(dr["Text"].ToString());
                                // Every M or X in the level's Format becomes the uppercase letter
                                // for this level (0x41 + i, so 'A' for the first row and 'B' for
                                // the second) and every '0' the same letter in lowercase. Example:
                                // Format "MX00" on the third row (i = 2) becomes "CCcc"; the rules
                                // of all rows are joined without separators into Rule.
                                string tempRule = dr["Format"].ToString().Replace("M", Convert.ToChar(0x41 + i).ToString()).Replace("X", Convert.ToChar(0x41 + i).ToString()).Replace("0", Convert.ToChar(0x41 + i).ToString().ToLower());
                                // Suffix values are only collected in single mode; if reading the
                                // column throws, for example because it is absent, "1" is used for
                                // that level.
                                if (Service1.SingleMode.ToUpper() == "Y")
                                {
                                    try
                                    {
                                        SuffixUnitTextList.Add(dr["Suffix"].ToString());
                                    }
                                    catch
                                    {
                                        SuffixUnitTextList.Add("1");
                                    }
                                }
                                RuleList.Add(tempRule);
                                i++;
                            }
                        }
                        // Pads both lists to eight entries: with three rule rows, five "1"
                        // suffixes and five empty unit texts are appended. With eight or more rows
                        // nothing is added and the lists keep their full length.
                        if (Service1.SingleMode.ToUpper() == "Y")
                        {
                            for (int j = i; j < 8; j++)
                            {
                                SuffixUnitTextList.Add("1");
                            }
                        }
                        for (int j = i; j < 8; j++)
                        {
                            UnitTextList.Add("");
                        }
                        string sendContent = "";

                        // Single mode sends deviceConfig_System2, whose Where adds SuffixUnitText,
                        // and copies the Who across; otherwise deviceConfig_System is sent. Both
                        // go in the same setConfig envelope with configName System.
                        if (Service1.SingleMode.ToUpper() == "Y")
                        {
                            deviceSystem2.Where = new SystemWhere2
                            {
                                Rule = String.Join("", RuleList),
                                UnitText = UnitTextList,
                                SuffixUnitText = SuffixUnitTextList
                            };
                            deviceSystem2.Who = deviceSystem.Who;
                            sendContent = "{\"action\":\"setConfig\",\"data\":{\"configName\":\"System\",\"content\":" + new MyJavaScriptSerializer().Serialize(deviceSystem2) + "}}";
                        }
                        else
                        {
                            deviceSystem.Where = new SystemWhere
                            {
                                Rule = String.Join("", RuleList),
                                UnitText = UnitTextList
                            };
                            sendContent = "{\"action\":\"setConfig\",\"data\":{\"configName\":\"System\",\"content\":" + new MyJavaScriptSerializer().Serialize(deviceSystem) + "}}";
                        }
                        // The setConfig reply is not inspected; after a 2 second pause the System
                        // config is read back on the same port, and that reply decides whether the
                        // change counts.
                        Common.SendToDeviceByTCP(ip, sendContent, true, 53504);
                        Common.ThreadSleep(2000);
                        JObject Response = JsonConvert.DeserializeObject<JObject>(Common.SendToDeviceByTCP(ip, "{\"action\":\"getConfig\",\"data\":{\"configName\":\"System\"}}", true, 53504));
                        // Commits only when the reported ID equals NewID and the reported SubID,
                        // parsed as an integer, prints as NewSubID. Example: a reported SubID "01"
                        // becomes "1" and matches NewSubID "1", while a NewSubID of "01" would
                        // never match.
                        if (Response["data"]["content"]["Who"]["ID"].ToString() == NewID)
                        {
                            if (Int32.Parse(Response["data"]["content"]["Who"]["SubID"].ToString()).ToString() == NewSubID)
                            {
                                // Makes the new ID permanent, clears NewID and NewSubID so the row
                                // leaves the UpdateInfo2Device selection, sets NewBuildingIdent to
                                // -2, and then re-runs the belong check for this MAC.
                                SqlTools.ExecuteNonQuery("Update system_device_tree Set ID=@ID, SubID=@SubID, NewID='',NewSubID='',NewBuildingIdent=-2 Where MAC=@MAC", false, new MySqlParameter[] { new MySqlParameter("@ID", NewID), new MySqlParameter("@SubID", NewSubID), new MySqlParameter("@MAC", MAC) });
                                Service1.DoDeviceBelongCheck(MAC);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// 推播滾動訊息
        /// </summary>
        public override void DoSendMarquee()
        {
            // Builds, per receiver ID, the list of marquee messages active today, clears scrolling
            // text on every device, then sends one combined message per receiver key. Each key
            // also inherits the messages of every key whose text without '#' occurs inside it.
            try
            {
                // Maps each receiver ID to the comma-joined Idents of marquees whose date range
                // covers today. Example rows (ID "12#", MQIdent 3) and (ID "12#", MQIdent 5) give
                // {"12#": "3,5"}.
                Dictionary<string, string> mqLocDic = new Dictionary<string, string>();

                #region 定位哪些位置有在推播訊息
                using (var dr = SqlTools.ExecuteReader("Select B.MQIdent,B.ID From message_marquee A,message_marquee_receiver B Where A.Ident=B.MQIdent And BeginDateTime <= CURDATE() And EndDateTime >= CURDATE() Order By B.ID"))
                {
                    while (dr.Read())
                    {
                        if (mqLocDic.ContainsKey(dr["ID"].ToString()))
                        {
                            mqLocDic[dr["ID"].ToString()] = mqLocDic[dr["ID"].ToString()] + "," + dr["MQIdent"].ToString();
                        }
                        else
                        {
                            mqLocDic.Add(dr["ID"].ToString(), dr["MQIdent"].ToString());
                        }
                    }
                }
                #endregion

                // Copy so that appending does not disturb the dictionary being matched. Each key
                // gains the Idents of every entry whose key, with '#' removed, occurs anywhere
                // inside it, its own entry included. Example: "1#" → "7" and "123" → "9" end with
                // "123" listing 7 once and 9 twice and "1#" listing 7 twice; the repeats are
                // harmless because the Idents only feed an IN list.
                Dictionary<string, string> mqLocDic_2 = new Dictionary<string, string>(mqLocDic);

                foreach (var item in mqLocDic)
                {
                    foreach (string key in mqLocDic.Keys.Where(key => key.Contains(item.Key.Replace("#", ""))).ToList())
                    {
                        mqLocDic_2[key] = mqLocDic_2[key] + ',' + item.Value;
                    }
                }


                // Clears scrolling text on all devices first, on its own thread; the one second
                // pause below lets that broadcast go out before any new message is sent.
                new Thread(delegate ()
                {
                    try
                    {
                        Common.BroadcastToDeviceByUDP("clearScrollingMsg", "{\"targetID\":\"########\"}", 2);
                    }
                    catch (Exception ex)
                    {
                    }
                }).Start();

                Common.ThreadSleep(1000);

                // Shorter keys are sent first. Each key's message is the MsgText of its marquees
                // in Ident order, each followed by five spaces, broadcast on a thread of its own;
                // the Idents come from the database and are placed directly into the IN list.
                foreach (var item in mqLocDic_2.OrderBy(i => i.Key.Length).ToList())
                {
                    StringBuilder sb = new StringBuilder();
                    using (var dr = SqlTools.ExecuteReader("Select * From message_marquee Where Ident In (" + item.Value + ") Order By Ident"))
                    {
                        while (dr.Read())
                        {
                            sb.Append(dr["MsgText"] + "     ");
                        }
                    }

                    // item and sb are fresh for each iteration, so every thread captures its own
                    // pair.
                    new Thread(() => SendMarquee(item, sb)).Start();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one while building a later message, is logged and ends
                // the pass; threads already started keep running.
                Service1.ConsoleLog(true, ex.ToString());
            }
        }

        /// <summary>
        /// The key is padded to eight characters with '#' to form the target: "12" becomes
        /// "12######", and "1#" becomes "1#######". Send failures are swallowed.
        /// </summary>
        private void SendMarquee(KeyValuePair<string, string> item, StringBuilder sb)
        {
            try
            {
                string targetID = item.Key.PadRight(8, '#');
                string content = sb.ToString();
                var Command = new JObject { { "targetID", targetID }, { "content", content } };
                Common.BroadcastToDeviceByUDP("scrollingMsg", JsonConvert.SerializeObject(Command), 2);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// For each local interface, paired by index in CMS_IP and SubnetMask, computes the subnet
        /// broadcast address, probes the web handler at that interface's own address, and only then
        /// announces ip, url and CMSVersion as CMS-Address to that subnet. Interfaces are handled
        /// one second apart, and any exception, such as an unreachable web request or a SubnetMask
        /// entry missing for an index, ends the whole pass silently.
        /// </summary>
        private void sendCMSLoction()
        {
            try
            {
                for (int i = 0; i < Service1.CMS_IP.Count(); i++)
                {
                    string CMS_BroadcastIP = IPAddressExtensions.GetBroadcastAddress(IPAddress.Parse(Service1.CMS_IP[i]), IPAddress.Parse(Service1.SubnetMask[i])).ToString();
                    string cms_ip = Service1.CMS_IP[i];
                    string result = "";
                    string protocol = Service1.CMSWebLocation.Split(new string[] { "//" }, StringSplitOptions.RemoveEmptyEntries)[0];
                    string port = "80";
                    try
                    {
                        port = Service1.CMSWebLocation.Split(new string[] { "//" }, StringSplitOptions.RemoveEmptyEntries)[1].Split(new[] { ':' })[1];
                    }
                    catch (Exception ex)
                    { }
                    // The probe goes to this interface's own address rather than the configured
                    // host, so an announcement only goes out for an address that answered it.
                    HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(protocol + "//" + cms_ip + ":" + port + "/Apps/Common/DMZ/CardSystemHandler.ashx?action=RUCMS");
                    req.Method = "GET";
                    using (WebResponse wr = req.GetResponse())
                    {
                        result = new StreamReader(wr.GetResponseStream()).ReadToEnd();
                    }
                    // Only a body of exactly "IAMCMS" counts; any other text skips the broadcast
                    // for this interface.
                    if (result == "IAMCMS")
                    {
                        string value = "{\"ip\":\"" + cms_ip + "\",\"url\":\"" + protocol + "//" + cms_ip + ":" + port + "\",\"version\":\"" + Service1.CMSVersion.ToString() + "\"}";
                        Common.BroadcastToDeviceByUDPIP("CMS-Address", value, 2, CMS_BroadcastIP);
                    }
                    // One second between interfaces, including after the last one.
                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Same interface loop and probe as sendCMSLoction, but announces IOT-Address carrying the
        /// IOTID setting. Nothing is broadcast when that setting is missing or empty, there is no
        /// pause between interfaces, and an exception is logged and ends the pass.
        /// </summary>
        public void sendIOTLoction()
        {
            try
            {
                Service1.ConsoleLog(true, "廣播 IOTLoction！");
                for (int i = 0; i < Service1.CMS_IP.Count(); i++)
                {
                    string CMS_BroadcastIP = IPAddressExtensions.GetBroadcastAddress(IPAddress.Parse(Service1.CMS_IP[i]), IPAddress.Parse(Service1.SubnetMask[i])).ToString();
                    string cms_ip = Service1.CMS_IP[i];
                    string result = "";
                    string protocol = Service1.CMSWebLocation.Split(new string[] { "//" }, StringSplitOptions.RemoveEmptyEntries)[0];
                    Service1.ConsoleLog(true, "廣播網段 CMS_BroadcastIP=" + CMS_BroadcastIP);
                    Service1.ConsoleLog(true, "廣播網段 cms_ip=" + cms_ip);
                    string port = "80";
                    try
                    {
                        port = Service1.CMSWebLocation.Split(new string[] { "//" }, StringSplitOptions.RemoveEmptyEntries)[1].Split(new[] { ':' })[1];
                    }
                    catch (Exception ex)
                    { }
                    HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(protocol + "//" + cms_ip + ":" + port + "/Apps/Common/DMZ/CardSystemHandler.ashx?action=RUCMS");
                    req.Method = "GET";
                    using (WebResponse wr = req.GetResponse())
                    {
                        result = new StreamReader(wr.GetResponseStream()).ReadToEnd();
                    }
                    if (result == "IAMCMS")
                    {
                        // The query drops empty values, so dr.Read finds nothing and the interface
                        // is skipped when no IOTID is stored.
                        using (var dr = SqlTools.ExecuteReader("Select Value From system_setting Where Name = 'IOTID' And Value<>''"))
                        {
                            if (dr.Read())
                            {
                                string value = "{\"url\":\"" + protocol + "//" + cms_ip + ":" + port + "\",\"IOTID\":\"" + dr[0] + "\",\"ip\":\"" + cms_ip + "\"}";
                                Common.BroadcastToDeviceByUDPIP("IOT-Address", value, 2, CMS_BroadcastIP);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Service1.ConsoleLog(true, "廣播cms location exception=" + ex.ToString());
            }
        }

        /// <summary>
        /// Returns true only when a single ping gets a Success reply; a PingException is reported
        /// as false, while other exception types are not caught here.
        /// </summary>
        private static bool PingHost(string nameOrAddress)
        {
            bool pingable = false;
            Ping pinger = new Ping();
            try
            {
                PingReply reply = pinger.Send(nameOrAddress);
                pingable = reply.Status == IPStatus.Success;
            }
            catch (PingException)
            {
                // Discard PingExceptions and return false;
            }
            return pingable;
        }

        /// <summary>
        /// Order of work: base start, MQTT connect, the background loops, and last the UDP
        /// listener. The IoT location loop runs in every mode; location, time, rule push,
        /// duplicate-IP/online tracking and marquee loops run only in CMS mode, and the plain
        /// online check only outside it. Intervals are parsed from their setting strings on every
        /// cycle, so a changed setting takes effect at the next sleep.
        /// </summary>
        public override void Start()
        {
            base.Start();
            try
            {
                // A failed connect is only logged; cloudMqtt then stays null, nothing is
                // subscribed, and startup continues.
                cloudMqtt = Connect2MQTT(Service1.MqttBroker);
            }
            catch (Exception ex)
            {
                Service1.ConsoleLog(true, "Connect2MQTT failed: " + ex.Message);
            }

            // Announces the IoT address every CMSTimeThreadInterval minutes, the same setting the
            // time broadcast uses; all loops here are background threads, so none keeps the
            // process alive.
            Thread iotLocationThread = new Thread(delegate ()
            {
                while (Service1.ServiceRunning)
                {
                    try
                    {
                        sendIOTLoction();
                    }
                    catch { }
                    // The setting is read as minutes and may be fractional: "0.5" gives a 30
                    // second sleep.
                    Thread.Sleep(TimeSpan.FromMinutes(Double.Parse(Service1.CMSTimeThreadInterval)));
                }
            });
            iotLocationThread.IsBackground = true;
            iotLocationThread.Start();
            ThreadList.Add(iotLocationThread);

            if (Service1.IsCMSMode)
            {
                // Periodic CMS-Address announcement every CMSLocationThreadInterval minutes;
                // findCMS requests add extra ones through RecievedData.
                Thread cmsThread = new Thread(delegate ()
                {
                    while (Service1.ServiceRunning)
                    {
                        try
                        {
                            sendCMSLoction();
                        }
                        catch { }
                        Thread.Sleep(TimeSpan.FromMinutes(Double.Parse(Service1.CMSLocationThreadInterval)));
                    }
                });
                cmsThread.IsBackground = true;
                cmsThread.Start();
                ThreadList.Add(cmsThread);
            }

            if (Service1.IsCMSMode)
            {
                Thread cms_time = new Thread(delegate ()
                {
                    while (Service1.ServiceRunning)
                    {
                        try
                        {
                            // Local server time formatted "yyyy/MM/dd HH:mm:ss" and wrapped in
                            // quotes, so the payload is a JSON string.
                            Common.BroadcastToDeviceByUDP("CMS-Time", "\"" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "\"", 2);
                        }
                        catch (Exception ex)
                        {
                        }
                        Thread.Sleep(TimeSpan.FromMinutes(Double.Parse(Service1.CMSTimeThreadInterval)));
                    }
                });
                cms_time.IsBackground = true;
                cms_time.Start();
                ThreadList.Add(cms_time);
            }

            if (!Service1.IsCMSMode)
            {
                // Cycle: delete online records older than three minutes, send IOTonlineCheck with
                // the IOTID to each broadcast address (skipped when no IOTID is stored), wait,
                // recompute every device's Online flag from system_device_online, then sleep
                // DeviceOnlineCheckInterval milliseconds. The wait sits between broadcast and
                // recompute, so records that land in system_device_online during it count for this
                // cycle.
                Thread onlineCheck = new Thread(delegate ()
                {
                    while (Service1.ServiceRunning)
                    {
                        try
                        {
                            // Keeps only records from the last three minutes, so a device counts
                            // as online for up to three minutes after its last record.
                            SqlTools.ExecuteScalar("Delete From system_device_online  where (TIMESTAMPDIFF(MINUTE,OnlineDateTime, now()) > 3)");

                            using (var dr = SqlTools.ExecuteReader("Select Value From system_setting Where Name = 'IOTID' And Value<>''"))
                            {
                                if (dr.Read())
                                {
                                    // The IOTID is sent as targetID to every address in
                                    // Service1.CMS_BroadcastIP.
                                    string tmpContent = "{\"targetID\":\"" + dr[0] + "\"}";
                                    foreach (string tmpIp in Service1.CMS_BroadcastIP)
                                    {
                                        Common.BroadcastToDeviceByUDPIP("IOTonlineCheck", tmpContent, 2, tmpIp);
                                    }
                                }
                            }
                            // Wait before recomputing: a DeviceOnlineCheckInterval of "3000" gives
                            // 2000 ms, "5000" gives 4500 ms.
                            int timeout = 4500;
                            if (Int32.Parse(Service1.DeviceOnlineCheckInterval) <= 3000)
                            {
                                timeout = 2000;
                            }
                            Common.ThreadSleep(TimeSpan.FromMilliseconds(timeout));
                            // Both statements run in one call: every device whose IP is absent
                            // from system_device_online gets Online=0 and every present one
                            // Online=1. Example: tree IPs A and B with only A recorded gives A=1
                            // and B=0.
                            SqlTools.ExecuteScalar("Update system_device_tree Set Online=0 Where not IP In (Select IP From system_device_online); Update system_device_tree Set Online=1 Where IP In (Select IP From system_device_online)");
                            Common.ThreadSleep(TimeSpan.FromMilliseconds(Int32.Parse(Service1.DeviceOnlineCheckInterval)));
                        }
                        catch { }
                    }
                });
                onlineCheck.IsBackground = true;
                onlineCheck.Start();
                ThreadList.Add(onlineCheck);
            }

            if (Service1.IsCMSMode)
            {
                // Every five minutes, with the first pass five minutes after start, rebuilds the
                // System rule from system_id_rule and sends it to every device in
                // system_device_tree, each on its own thread started 500 ms after the previous
                // one. Unlike UpdateInfo2Device4PVPThread it sets no Who and reads nothing back,
                // and the rule table is re-read for each device.
                Thread ipHelper = new Thread(delegate ()
                {
                    while (Service1.ServiceRunning)
                    {
                        try
                        {
                            Common.ThreadSleep(TimeSpan.FromMinutes(5));
                            using (var dr = SqlTools.ExecuteReader("Select * From system_device_tree"))
                            {
                                while (dr.Read())
                                {
                                    // Copied into a local before the thread starts, so each thread
                                    // sends to its own row's IP while the reader moves on.
                                    string ip = dr["IP"].ToString();
                                    new Thread(delegate ()
                                    {
                                        try
                                        {
                                            deviceConfig_System deviceSystem = new deviceConfig_System();
                                            deviceConfig_System2 deviceSystem2 = new deviceConfig_System2();
                                            int i = 0;
                                            List<string> RuleList = new List<string>();
                                            List<string> UnitTextList = new List<string>();
                                            List<string> SuffixUnitTextList = new List<string>();

                                            using (var innerDr = SqlTools.ExecuteReader("Select * From system_id_rule Order By Level"))
                                            {
                                                while (innerDr.Read())
                                                {
                                                    UnitTextList.Add(innerDr["Text"].ToString());
                                                    if (Service1.SingleMode.ToUpper() == "Y")
                                                    {
                                                        try
                                                        {
                                                            SuffixUnitTextList.Add(innerDr["Suffix"].ToString());
                                                        }
                                                        catch
                                                        {
                                                            SuffixUnitTextList.Add("1");
                                                        }
                                                    }
                                                    // Same letter mapping as in
                                                    // UpdateInfo2Device4PVPThread: M and X become the
                                                    // level's uppercase letter, '0' the lowercase one.
                                                    string tempRule = innerDr["Format"].ToString().Replace("M", Convert.ToChar(0x41 + i).ToString()).Replace("X", Convert.ToChar(0x41 + i).ToString()).Replace("0", Convert.ToChar(0x41 + i).ToString().ToLower());
                                                    RuleList.Add(tempRule);
                                                    i++;
                                                }
                                            }
                                            // Padding to eight entries, as in
                                            // UpdateInfo2Device4PVPThread.
                                            if (Service1.SingleMode.ToUpper() == "Y")
                                            {
                                                for (int j = i; j < 8; j++)
                                                {
                                                    SuffixUnitTextList.Add("1");
                                                }
                                            }
                                            for (int j = i; j < 8; j++)
                                            {
                                                UnitTextList.Add("");
                                            }
                                            string sendContent = "";

                                            // Only Where is filled here; Who is not set.
                                            if (Service1.SingleMode.ToUpper() == "Y")
                                            {
                                                deviceSystem2.Where = new SystemWhere2
                                                {
                                                    Rule = String.Join("", RuleList),
                                                    UnitText = UnitTextList,
                                                    SuffixUnitText = SuffixUnitTextList
                                                };
                                                sendContent = "{\"action\":\"setConfig\",\"data\":{\"configName\":\"System\",\"content\":" + new MyJavaScriptSerializer().Serialize(deviceSystem2) + "}}";
                                            }
                                            else
                                            {
                                                deviceSystem.Where = new SystemWhere
                                                {
                                                    Rule = String.Join("", RuleList),
                                                    UnitText = UnitTextList
                                                };
                                                sendContent = "{\"action\":\"setConfig\",\"data\":{\"configName\":\"System\",\"content\":" + new MyJavaScriptSerializer().Serialize(deviceSystem) + "}}";
                                            }
                                            // The reply is ignored, and a failure affects only
                                            // this device's thread, so one unreachable device does
                                            // not stop the others.
                                            Common.SendToDeviceByTCP(ip, sendContent, true, 53504);
                                        }
                                        catch (Exception ex)
                                        {
                                        }
                                    }).Start();
                                    // Spreads thread starts 500 ms apart while the outer reader
                                    // stays open for the whole round.
                                    Common.ThreadSleep(500);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                });
                ipHelper.IsBackground = true;
                ipHelper.Start();
                ThreadList.Add(ipHelper);

                // Each cycle resets duplicated IPs, asks devices to report in, recomputes Online
                // flags and tracks the sorted list of online MACs. retryCount holds back a change
                // to an empty list, as traced where it is updated.
                Thread NewDeviceThread = new Thread(delegate ()
                {
                    int retryCount = 3;
                    while (Service1.ServiceRunning)
                    {
                        try
                        {
                            bool NewDevice = false;
                            using (var dr = SqlTools.ExecuteReader("SELECT IP FROM system_device_tree Where IP<>'' AND IP<>'0.0.0.0' And 3rdDevice=0 GROUP BY IP HAVING count(*)>1"))
                            {
                                while (dr.Read())
                                {
                                    NewDevice = true;
                                    if (dr["IP"].ToString().Trim() != "127.0.0.3")
                                    {
                                        SqlTools.ExecuteNonQuery("Update system_device_tree Set IP='0.0.0.0' Where IP=@IP And 3rdDevice=0", false, new MySqlParameter[] { new MySqlParameter("@IP", dr["IP"].ToString()) });
                                    }
                                }
                            }

                            // timeout goes to the devices as a quoted number ("10" or "7") in
                            // reportDeviceInfo and onlineCheck, while sleepTimeout is this
                            // thread's own wait before recomputing. A DeviceOnlineCheckInterval of
                            // 3000 or less selects 7 and 2000 ms.
                            int timeout = 10;
                            int sleepTimeout = 4500;
                            if (Int32.Parse(Service1.DeviceOnlineCheckInterval) <= 3000)
                            {
                                timeout = 7;
                                sleepTimeout = 2000;
                            }

                            // When duplicates were found, CMS mode broadcasts reportDeviceInfo;
                            // otherwise IOTFindMyGroup is sent with the stored IOTID, if there is
                            // one.
                            if (NewDevice)
                            {
                                if (Service1.IsCMSMode)
                                {
                                    Common.BroadcastToDeviceByUDP("reportDeviceInfo", "\"" + timeout.ToString() + "\"", 2);
                                }
                                else
                                {
                                    using (var dr = SqlTools.ExecuteReader("Select Value From system_setting Where Name = 'IOTID' And Value<>''"))
                                    {
                                        if (dr.Read())
                                        {
                                            Common.BroadcastToDeviceByUDP("IOTFindMyGroup", "{\"ID\":\"" + dr[0] + "\"}", 2);
                                        }
                                    }
                                }
                            }
                            // Same purge as the non-CMS online check, but the onlineCheck request
                            // goes to every device through BroadcastToDeviceByUDP instead of to
                            // per-subnet addresses.
                            SqlTools.ExecuteScalar("Delete From system_device_online  where (TIMESTAMPDIFF(MINUTE,OnlineDateTime, now()) > 3)");
                            Common.BroadcastToDeviceByUDP("onlineCheck", "\"" + timeout.ToString() + "\"", 2);
                            try
                            {
                                Common.ThreadSleep(TimeSpan.FromMilliseconds(sleepTimeout));//不管連不連CMS也要判定
                                // Same two-statement Online recompute as the non-CMS loop.
                                SqlTools.ExecuteScalar("Update system_device_tree Set Online=0 Where not IP In (Select IP From system_device_online); Update system_device_tree Set Online=1 Where IP In (Select IP From system_device_online)");


                                List<string> status = new List<string>();

                                // Lists only devices flagged online with a real IP, sorted by MAC
                                // so SequenceEqual compares like with like.
                                using (var dr = SqlTools.ExecuteReader("Select MAC From system_device_tree Where Online=1 And IP<>'' AND IP<>'0.0.0.0' Order By MAC"))
                                {
                                    while (dr.Read())
                                    {
                                        status.Add(dr["MAC"].ToString());
                                    }
                                }

                                // retryCount is 3 right after a change is accepted and 0 after any
                                // cycle with devices online. An empty list therefore waits three
                                // cycles (3, 2, 1, 0) only when it directly follows an accepted
                                // change; after an unchanged non-empty cycle it drops to -1 and is
                                // accepted at once.
                                if (status.Count == 0)
                                {
                                    retryCount--;
                                }
                                else
                                {
                                    retryCount = 0;
                                }

                                // A differing list is adopted only once retryCount has run down;
                                // adopting it restores the counter to 3.
                                if (!status.SequenceEqual(oldStatus) && retryCount <= 0)
                                {
                                    // ToList stores a copy, so the next cycle's list cannot alter
                                    // oldStatus.
                                    oldStatus = status.ToList();
                                    string send_message = Service1.getSetting("NewDeviceStatus", "");
                                    retryCount = 3;
                                }
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                        // Sleeps DeviceOnlineCheckInterval milliseconds between cycles, on top of
                        // the recompute wait.
                        Common.ThreadSleep(TimeSpan.FromMilliseconds(Int32.Parse(Service1.DeviceOnlineCheckInterval)));
                    }
                });
                NewDeviceThread.IsBackground = true;
                NewDeviceThread.Start();
                ThreadList.Add(NewDeviceThread);

                // Sends marquees once before the loop and again on the loop's first pass, so
                // startup produces two rounds back to back. When CheckIsEveryDay returns true for
                // MarqueeThreadInterval the pause is 86400 seconds, one day; otherwise the setting
                // is parsed as a number of seconds.
                Thread SendScrollingMsgThread = new Thread(delegate ()
                {
                    DoSendMarquee();
                    bool IsEveryDay = CheckIsEveryDay(Service1.MarqueeThreadInterval);
                    while (Service1.ServiceRunning)
                    {
                        DoSendMarquee();
                        Common.ThreadSleep(TimeSpan.FromSeconds(IsEveryDay ? 86400 : Int32.Parse(Service1.MarqueeThreadInterval)));
                    }
                });
                SendScrollingMsgThread.IsBackground = true;
                SendScrollingMsgThread.Start();
                ThreadList.Add(SendScrollingMsgThread);
            }

            // Started last, after all loops; datagrams arriving on port 57856 are passed to
            // RecievedData.
            udpSocketHoster_BC = new UdpSocketHoster();
            udpSocketHoster_BC.RecievedData += RecievedData;
            udpSocketHoster_BC.Start(57856);
        }

        /// <summary>
        /// Decodes a datagram as UTF-8, trims trailing NUL padding, deserializes it into
        /// TCPMsg&lt;object&gt; and acts on action; unknown actions and malformed datagrams end
        /// silently because every failure is swallowed.
        /// </summary>
        private void RecievedData(object sender, RecieveDataEventArgs e)
        {
            try
            {
                string response = Encoding.UTF8.GetString(e.Data).TrimEnd('\0');
                JavaScriptSerializer js = new JavaScriptSerializer();
                TCPMsg<object> tcpMsg = js.Deserialize<TCPMsg<object>>(response);
                switch (tcpMsg.action)
                {
                    case "findCMS":
                        // Only the first findCMS while the flag is clear starts a reply; requests
                        // arriving during the 3 second wait fold into that one reply. The flag is
                        // cleared before sendCMSLoction runs, so a request during the send starts
                        // the next round.
                        if (Service1.IsCMSMode && !findCMSProcessing)
                        {
                            findCMSProcessing = true;
                            new Thread(delegate ()
                            {
                                try
                                {
                                    Common.ThreadSleep(3000);
                                    Service1.ConsoleLog(true, "findCMSProcessing...");
                                    findCMSProcessing = false;
                                    sendCMSLoction();
                                }
                                catch (Exception ex)
                                {
                                }
                            }).Start();
                        }
                        break;

                    // Answers a time request at once with the same CMS-Time broadcast the periodic
                    // loop sends; outside CMS mode it is ignored.
                    case "timeSync":
                        if (Service1.IsCMSMode)
                        {
                            try
                            {
                                Common.BroadcastToDeviceByUDP("CMS-Time", "\"" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "\"", 2);
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Exact, case-sensitive comparison of serviceName against each installed service's
        /// ServiceName; display names are not compared.
        /// </summary>
        private bool DoesServiceExist(string serviceName)
        {
            return ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals(serviceName));
        }

        /// <summary>
        /// Creates the client for broker host IP, attaches EventPublished before connecting,
        /// connects with SYSTEM_GUID as client id, empty user and password and a clean session, and
        /// subscribes to SYSTEM_GUID + "/command" at QoS 2. The returned connect code is kept in
        /// code; an exception from Connect reaches Start, which logs it.
        /// </summary>
        private MqttClient Connect2MQTT(string IP)
        {
            Console.WriteLine("Connect2MQTT =>" + IP);
            MqttClient cloudMqtt = new MqttClient(IP);
            // register a callback-function which is called by the library when a message was received
            cloudMqtt.MqttMsgPublishReceived += EventPublished;
            byte code = cloudMqtt.Connect(Service1.SYSTEM_GUID, "", "", true, 5); // 5 seconds
            cloudMqtt.Subscribe(new string[] { Service1.SYSTEM_GUID + "/command" }, new byte[] { MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE });
            return cloudMqtt;
        }

        /// <summary>
        /// Routing is by payload only: the topic is logged but not checked, and the payload goes to
        /// ProcessCloudCommand with the sending client so replies leave through the same
        /// connection.
        /// </summary>
        private void EventPublished(object sender, uPLibrary.Networking.M2Mqtt.Messages.MqttMsgPublishEventArgs e)
        {
            try
            {
                string targetID = e.Topic;
                string content = System.Text.Encoding.UTF8.GetString(e.Message);
                Console.WriteLine("Topic=>" + targetID);
                Console.WriteLine("Message=>" + content.Length + " chars");
                // The cast fails only for a sender that is not an MqttClient, which the catch
                // below absorbs.
                ProcessCloudCommand(content, null, (MqttClient)sender);
            }
            catch (System.InvalidCastException)
            {
                // this case the sender is not a MqttClient
            }
        }

        /// <summary>
        /// Once all three color parts of deviceId are known and target (the house ID) is not empty,
        /// converts them with HslToRgb, stores the signed ARGB value in CurrentStatus2 and
        /// publishes updateDeviceStatus with status2 on SYSTEM_GUID + "/" + target + "/status".
        /// Example: H 0, S 0, L 128 gives gray (128, 128, 128), stored as -8355712.
        /// </summary>
        private void update2Device(string target, ref Dictionary<string, deviceColorInfo> ColorItem, string deviceId)
        {
            if (target != "")
            {
                int temp_H = ColorItem[deviceId].H;
                int temp_S = ColorItem[deviceId].S;
                int temp_L = ColorItem[deviceId].L;
                if (temp_H != -1 && temp_S != -1 && temp_L != -1)
                {
                    Color c = HslToRgb(new HslColor(Convert.ToByte(temp_H),
                                                    Convert.ToByte(temp_S),
                                                    Convert.ToByte(temp_L)));
                    // ToArgb includes alpha 255, so stored values are negative integers:
                    // 0xFF808080 is -8355712.
                    int t = c.ToArgb();

                    try
                    {
                        // The row update and the publish fail independently; a database error
                        // still lets the status message go out.
                        SqlTools.ExecuteNonQuery("Update ehome_device Set CurrentStatus2='" + t + "' Where DeviceID='" + deviceId + "'");
                    }
                    catch (Exception ex)
                    {
                    }

                    TcpData sendData = new TcpData
                    {
                        action = enumAction.Status,
                        source = "",
                        target = target,
                        jsonContent = new Content4Result
                        {
                            command = "updateDeviceStatus",
                            success = true,
                            note = "{\"deviceId\":\"" + deviceId + "\",\"status2\":\"" + t + "\"}"
                        }
                    };
                    try
                    {
                        // Published through cloudMqtt with the two-argument Publish, not through
                        // the reply client at QoS 2 that command replies use.
                        cloudMqtt.Publish(Service1.SYSTEM_GUID + "/" + target + "/status", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(sendData)));
                    }
                    catch (Exception exClient)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Parses the envelope {action, source, target, jsonContent}, parses jsonContent again as
        /// its own object, and dispatches on its command. Replies swap source and target and go to
        /// cloudCMSTcpClient when one is given, otherwise to source + "/command" on MqttClient at
        /// QoS 2. Every case except Login and GCMUnReg pads userId on the right with '0' to eight
        /// characters, so "123" becomes "12300000". An exception anywhere sends success=false for
        /// whatever command was parsed; an unknown command gets no reply.
        /// </summary>
        private void ProcessCloudCommand(string receiveMsg, TcpClient cloudCMSTcpClient = null, MqttClient MqttClient = null)
        {
            string source = "", target = "", command = "";
            try
            {
                Console.WriteLine("receiveMsg length=" + receiveMsg.Length);
                JObject receiveData = JsonConvert.DeserializeObject<JObject>(receiveMsg);
                string action = receiveData["action"].ToString();
                source = receiveData["source"].ToString();
                target = receiveData["target"].ToString();
                // ToString on a JObject gives its JSON text and on a string value gives the string
                // itself, so jsonContent may arrive either as an object or as a string holding
                // JSON.
                JObject jsonContent = JsonConvert.DeserializeObject<JObject>(receiveData["jsonContent"].ToString());
                command = jsonContent["command"].ToString();
                switch (command)
                {
                    case "ctrlDevice":
                        {
                            string userId = jsonContent["userId"].ToString().PadRight(8, '0');
                            string Data = jsonContent["parameter"].ToString();
                            bool success = false;
                            // Needs the house's gateway (GatewayType 1 with IP and SNID set) and
                            // at least one device with Code '230', the value of InDoorCode; only
                            // then is the frame sent and success set.
                            using (var dr1 = SqlTools.ExecuteReader("Select IP,SNID From ehome_gateway Where HouseID=@HouseID And GatewayType=1 And IP<>'' And SNID<>''", false, new MySqlParameter[] { new MySqlParameter("@HouseID", userId) }))
                            {
                                if (dr1.Read())
                                {
                                    string SNID = dr1["SNID"].ToString();
                                    string gatewayIP = dr1["IP"].ToString();
                                    // Reverses the byte order of the eight-hex-digit SNID:
                                    // "12345678" becomes "78563412". A shorter SNID makes
                                    // Substring throw, which ends in the success=false reply.
                                    string revert_snid = SNID.Substring(6, 2) + SNID.Substring(4, 2) + SNID.Substring(2, 2) + SNID.Substring(0, 2);
                                    // Only whether such a device exists matters here; its IP is
                                    // not read.
                                    using (var dr = SqlTools.ExecuteReader("Select IP From system_device_tree Where ID=@ID And Code='230' Order By SubID ASC,Online DESC", false, new MySqlParameter[] { new MySqlParameter("@ID", userId) }))
                                    {
                                        if (dr.Read())
                                        {
                                            // parameter has three '@'-separated parts: the second
                                            // names device and endpoint as "device_endpoint", and
                                            // the third is appended at the very end of the frame.
                                            // Example "1@4660_11@1": device 4660 is hex "1234",
                                            // placed low byte first as "3412", endpoint 11 is
                                            // "0B", giving "1600" + revert_snid + "FE820D02" +
                                            // "3412" + "000000000000" + "0B" + "00000" + "1".
                                            string[] myData = Data.Split('@');
                                            string status1 = myData[0];
                                            string device_and_point = myData[1];
                                            string deviceID = device_and_point.Split('_')[0];
                                            string endPoint = device_and_point.Split('_')[1];
                                            string changeAll = myData[2];
                                            // These fields fit device numbers up to 65535 and
                                            // endpoints up to 255; larger values produce more hex
                                            // digits than the four- and two-digit slots.
                                            string hexString = Convert.ToInt32(deviceID).ToString("X").PadLeft(4, '0');
                                            string hexString2 = Convert.ToInt32(endPoint).ToString("X").PadLeft(2, '0');
                                            string deviceSwitchCommand = "1600" + revert_snid + "FE820D02" + hexString.Substring(2, 2) + hexString.Substring(0, 2) + "000000000000" + hexString2 + "00000" + changeAll;
                                            // Sends on a new connection to port 8001 of the
                                            // gateway, not through FBGW_TcpClients, and keeps it
                                            // open 200 ms after the write before disposing it.
                                            // success is set as soon as the thread starts, so the
                                            // reply reports that the frame was dispatched, not
                                            // that the gateway took it.
                                            new Thread(delegate ()
                                            {
                                                try
                                                {
                                                    IPEndPoint ipe_fb = new IPEndPoint(IPAddress.Parse(gatewayIP), 8001);
                                                    using (TcpClient tcpClient_fb = new TcpClient())
                                                    {
                                                        tcpClient_fb.Connect(ipe_fb);
                                                        if (tcpClient_fb.Connected)
                                                        {
                                                            SendMsg2FBGW(GetBytes(deviceSwitchCommand), tcpClient_fb);
                                                        }
                                                        Common.ThreadSleep(200);
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    Console.WriteLine(ex.Message);
                                                }
                                            }).Start();
                                            success = true;
                                        }
                                    }
                                }
                            }
                            // Reply swaps source and target; the app receives only command and
                            // success.
                            TcpData sendData = new TcpData
                            {
                                action = enumAction.Command,
                                source = target,
                                target = source,
                                jsonContent = new Content4Result
                                {
                                    command = command,
                                    success = success
                                }
                            };
                            // A TCP client passed by the caller takes precedence; otherwise the
                            // reply is published to the sender's own "/command" topic, not
                            // retained.
                            if (cloudCMSTcpClient != null)
                            {
                                Common.SendMsg(JsonConvert.SerializeObject(sendData), cloudCMSTcpClient);
                            }
                            else
                            {
                                try
                                {
                                    MqttClient.Publish(source + "/command", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(sendData)), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, false);
                                }
                                catch (Exception exClient)
                                {
                                }
                            }
                        }
                        break;

                    // Same lookups as ctrlDevice, but the third part of parameter is a signed ARGB
                    // integer turned into hue, saturation and lightness by ehomeColor2HSL; r, g
                    // and b receive H, S and L in that order. The color frame carries H and S and
                    // the light frame L, two lowercase hex digits each. Example: -65536 (opaque
                    // red) gives H 0, S 255, L 127, so the color frame ends "0000" + "00" + "ff" +
                    // "0000" and the light frame "0000" + "7f" + "0000".
                    case "ctrlDevice4Color":
                        {
                            string userId = jsonContent["userId"].ToString().PadRight(8, '0');
                            string Data = jsonContent["parameter"].ToString();
                            bool success = false;
                            using (var dr1 = SqlTools.ExecuteReader("Select IP,SNID From ehome_gateway Where HouseID=@HouseID And GatewayType=1 And IP<>'' And SNID<>''", false, new MySqlParameter[] { new MySqlParameter("@HouseID", userId) }))
                            {
                                if (dr1.Read())
                                {
                                    string SNID = dr1["SNID"].ToString();
                                    string gatewayIP = dr1["IP"].ToString();
                                    string revert_snid = SNID.Substring(6, 2) + SNID.Substring(4, 2) + SNID.Substring(2, 2) + SNID.Substring(0, 2);
                                    using (var dr = SqlTools.ExecuteReader("Select IP From system_device_tree Where ID=@ID And Code='230' Order By SubID ASC,Online DESC", false, new MySqlParameter[] { new MySqlParameter("@ID", userId) }))
                                    {
                                        if (dr.Read())
                                        {
                                            string[] myData = Data.Split('@');
                                            string colorValue = myData[0];
                                            string device_and_point = myData[1];
                                            string deviceID = device_and_point.Split('_')[0];
                                            string endPoint = device_and_point.Split('_')[1];
                                            string changeAll = myData[2];
                                            int r = 0;
                                            int g = 0;
                                            int b = 0;
                                            string hexString = Convert.ToInt32(deviceID).ToString("X").PadLeft(4, '0');
                                            string hexString2 = Convert.ToInt32(endPoint).ToString("X").PadLeft(2, '0');
                                            ehomeColor2HSL(Convert.ToInt32(changeAll), ref r, ref g, ref b);
                                            string deviceColorCommand = "1900" + revert_snid + "FE841002" + hexString.Substring(2, 2) + hexString.Substring(0, 2) + "000000000000" + hexString2 + "0000" + Convert.ToString(r, 16).PadLeft(2, '0') + Convert.ToString(g, 16).PadLeft(2, '0') + "0000";
                                            string deviceLightCommand = "1800" + revert_snid + "FE830F02" + hexString.Substring(2, 2) + hexString.Substring(0, 2) + "000000000000" + hexString2 + "0000" + Convert.ToString(b, 16).PadLeft(2, '0') + "0000";

                                            new Thread(delegate ()
                                            {
                                                try
                                                {
                                                    IPEndPoint ipe_fb = new IPEndPoint(IPAddress.Parse(gatewayIP), 8001);
                                                    using (TcpClient tcpClient_fb = new TcpClient())
                                                    {
                                                        tcpClient_fb.Connect(ipe_fb);
                                                        if (tcpClient_fb.Connected)
                                                        {
                                                            // Both frames go over one connection 200 ms apart,
                                                            // color before light; the caller also waits 200 ms
                                                            // before answering.
                                                            SendMsg2FBGW(GetBytes(deviceColorCommand), tcpClient_fb);
                                                            Common.ThreadSleep(200);
                                                            SendMsg2FBGW(GetBytes(deviceLightCommand), tcpClient_fb);
                                                        }
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    Console.WriteLine(ex.Message);
                                                }
                                            }).Start();
                                            Common.ThreadSleep(200);
                                            success = true;
                                        }
                                    }
                                }
                            }
                            TcpData sendData = new TcpData
                            {
                                action = enumAction.Command,
                                source = target,
                                target = source,
                                jsonContent = new Content4Result
                                {
                                    command = command,
                                    success = success
                                }
                            };
                            if (cloudCMSTcpClient != null)
                            {
                                Common.SendMsg(JsonConvert.SerializeObject(sendData), cloudCMSTcpClient);
                            }
                            else
                            {
                                try
                                {
                                    MqttClient.Publish(source + "/command", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(sendData)), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, false);
                                }
                                catch (Exception exClient)
                                {
                                }
                            }
                        }
                        break;

                    // Not wrapped in braces, so houseId, goalSettingIdent and sceneSuccess live in
                    // the switch's scope and no other case may declare those names. For each
                    // online device of the scene it builds switch, color and light frames from
                    // SettingStatus1 and SettingStatus2 and sends them on a new connection per
                    // device.
                    case "execScene":

                        string houseId = jsonContent["userId"].ToString().PadRight(8, '0');
                        string goalSettingIdent = jsonContent["parameter"].ToString();
                        bool sceneSuccess = false;
                        using (var dr1 = SqlTools.ExecuteReader("Select IP,SNID From ehome_gateway Where HouseID=@HouseID And GatewayType=1 And IP<>'' And SNID<>''", false, new MySqlParameter[] { new MySqlParameter("@HouseID", houseId) }))
                        {
                            if (dr1.Read())
                            {
                                string SNID = dr1["SNID"].ToString();
                                string gatewayIP = dr1["IP"].ToString();
                                string revert_snid = SNID.Substring(6, 2) + SNID.Substring(4, 2) + SNID.Substring(2, 2) + SNID.Substring(0, 2);
                                using (var dr = SqlTools.ExecuteReader("Select * From ehome_scene_device Where SceneIdent=@SceneIdent And Online=1", false, new MySqlParameter[] { new MySqlParameter("@SceneIdent", goalSettingIdent) }))
                                {
                                    while (dr.Read())
                                    {
                                        string deviceType = dr["DeviceType"].ToString();
                                        string deviceID = dr["DeviceId"].ToString().Split('_')[0];
                                        string endPoint = dr["DeviceId"].ToString().Split('_')[1];
                                        string switchState = dr["SettingStatus1"].ToString();
                                        string colorValue = dr["SettingStatus2"].ToString();
                                        string hexString = Convert.ToInt32(dr["DeviceId"].ToString().Split('_')[0]).ToString("X").PadLeft(4, '0');
                                        string hexString2 = Convert.ToInt32(dr["DeviceId"].ToString().Split('_')[1]).ToString("X").PadLeft(2, '0');
                                        Console.WriteLine("sa=>" + hexString);
                                        Console.WriteLine("ep=>" + hexString2);
                                        string deviceSwitchCommand = "1600" + revert_snid + "FE820D02" + hexString.Substring(2, 2) + hexString.Substring(0, 2) + "000000000000" + hexString2 + "00000" + switchState;
                                        int r = 0;
                                        int g = 0;
                                        int b = 0;
                                        // Convert.ToInt32 runs for every row, so each scene device
                                        // needs an integer SettingStatus2 even when only the
                                        // switch frame is sent; a non-integer value throws and the
                                        // command answers success=false.
                                        ehomeColor2HSL(Convert.ToInt32(colorValue), ref r, ref g, ref b);
                                        string deviceColorCommand = "1900" + revert_snid + "FE841002" + hexString.Substring(2, 2) + hexString.Substring(0, 2) + "000000000000" + hexString2 + "0000" + Convert.ToString(r, 16).PadLeft(2, '0') + Convert.ToString(g, 16).PadLeft(2, '0') + "0000";
                                        string deviceLightCommand = "1800" + revert_snid + "FE830F02" + hexString.Substring(2, 2) + hexString.Substring(0, 2) + "000000000000" + hexString2 + "0000" + Convert.ToString(b, 16).PadLeft(2, '0') + "0000";

                                        new Thread(delegate ()
                                        {
                                            try
                                            {
                                                IPEndPoint ipe_fb = new IPEndPoint(IPAddress.Parse(gatewayIP), 8001);
                                                using (TcpClient tcpClient_fb = new TcpClient())
                                                {
                                                    tcpClient_fb.Connect(ipe_fb);
                                                    if (tcpClient_fb.Connected)
                                                    {
                                                        // Devices of type "1" being switched on also get
                                                        // color and light, each 300 ms after the previous
                                                        // frame; every other case sends only the switch
                                                        // frame.
                                                        if (deviceType.Equals("1") && switchState.Equals("1"))
                                                        {
                                                            SendMsg2FBGW(GetBytes(deviceSwitchCommand), tcpClient_fb);
                                                            Common.ThreadSleep(300);
                                                            SendMsg2FBGW(GetBytes(deviceColorCommand), tcpClient_fb);
                                                            Common.ThreadSleep(300);
                                                            SendMsg2FBGW(GetBytes(deviceLightCommand), tcpClient_fb);
                                                        }
                                                        else
                                                        {
                                                            SendMsg2FBGW(GetBytes(deviceSwitchCommand), tcpClient_fb);
                                                        }
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                Console.WriteLine(ex.Message);
                                            }
                                        }).Start();
                                        // 300 ms between devices, each with its own thread and
                                        // connection.
                                        Common.ThreadSleep(300);
                                    }
                                    // Set whenever the gateway was found, even if the scene has no
                                    // online devices.
                                    sceneSuccess = true;
                                }
                            }

                            Console.WriteLine("Scenesuccess=" + sceneSuccess.ToString());

                            TcpData sendData = new TcpData
                            {
                                action = enumAction.Command,
                                source = target,
                                target = source,
                                jsonContent = new Content4Result
                                {
                                    command = command,
                                    success = sceneSuccess
                                }
                            };
                            if (cloudCMSTcpClient == null)
                            {
                                try
                                {
                                    MqttClient.Publish(source + "/command", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(sendData)), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, false);
                                }
                                catch (Exception exClient)
                                {
                                }
                            }
                            else
                            {
                                Common.SendMsg(JsonConvert.SerializeObject(sendData), cloudCMSTcpClient);
                            }
                        }
                        break;

                    // Asks the house's first indoor device for its eHome settings and device
                    // lists; nothing is returned to the requester here.
                    case "getDeviceSceneData":
                        {
                            string userId = jsonContent["userId"].ToString().PadRight(8, '0');
                            getDeviceSceneData(userId);
                        }
                        break;

                    // Publishes the first matching row's "CurrentStatus1@CurrentStatus2"
                    // (DeviceType '4', CurrentStatus1 below 60) on the house's status topic
                    // through cloudMqtt instead of replying on the sender's topic; without a
                    // matching row nothing is sent.
                    case "getSensorData":
                        {
                            string userId = jsonContent["userId"].ToString().PadRight(8, '0');
                            using (var dr = SqlTools.ExecuteReader("Select * From ehome_device Where DeviceType='4' And CurrentStatus1<60 And HouseID=@HouseID", false, new MySqlParameter[] { new MySqlParameter("@HouseID", userId) }))
                            {
                                if (dr.Read())
                                {
                                    TcpData sendData = new TcpData
                                    {
                                        action = enumAction.Status,
                                        source = "",
                                        target = userId,
                                        jsonContent = new Content4Result
                                        {
                                            command = "sensorData",
                                            success = true,
                                            note = dr["CurrentStatus1"] + "@" + dr["CurrentStatus2"]
                                        }
                                    };
                                    try
                                    {
                                        cloudMqtt.Publish(Service1.SYSTEM_GUID + "/" + userId + "/status", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(sendData)));
                                    }
                                    catch (Exception exClient)
                                    {
                                    }
                                }
                            }
                        }
                        break;

                    // Starts a background query to the house's gateway; results arrive later on
                    // the status topic through ProcessFBGWMsg, and no reply is sent now.
                    case "touchFBGW":
                        {
                            string userId = jsonContent["userId"].ToString().PadRight(8, '0');
                            geteHomeDeviceStatus(userId);
                        }
                        break;

                    // Forwards the raw getEnergy reply of the house's first indoor device as the
                    // note; success is true only when that reply is non-empty.
                    case "getPowerInfo":
                        {
                            string userId = jsonContent["userId"].ToString().PadRight(8, '0');
                            bool success = false;
                            string powerList = "";
                            using (var dr1 = SqlTools.ExecuteReader("Select IP From system_device_tree Where ID=@ID And Code='230' Order By SubID ASC,Online DESC", false, new MySqlParameter[] { new MySqlParameter("@ID", userId) }))
                            {
                                if (dr1.Read())
                                {
                                    powerList = Common.SendToDeviceByTCP(dr1["IP"].ToString(), "{\"action\":\"getEnergy\",\"data\":\"\"}", true, 53504);
                                    if (powerList != "")
                                    {
                                        success = true;
                                    }
                                }
                            }
                            TcpData sendData = new TcpData
                            {
                                action = enumAction.Command,
                                source = target,
                                target = source,
                                jsonContent = new Content4Result
                                {
                                    command = command,
                                    success = success,
                                    note = powerList
                                }
                            };
                            if (cloudCMSTcpClient == null)
                            {
                                try
                                {
                                    MqttClient.Publish(source + "/command", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(sendData)), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, false);
                                }
                                catch (Exception exClient)
                                {
                                }
                            }
                            else
                            {
                                Common.SendMsg(JsonConvert.SerializeObject(sendData), cloudCMSTcpClient);
                            }
                        }
                        break;

                    case "eHomeSceneData":
                        {
                            string userId = jsonContent["userId"].ToString().PadRight(8, '0');
                            // Loops without sleeping until getDeviceSceneData has removed this
                            // house from ProcessingScene or the 2000-minute threshold passes, so a
                            // refresh in progress finishes before the tables are read.
                            TimeSpan timeoutThreshold = TimeSpan.FromMinutes(2000);
                            Stopwatch stopwatch = Stopwatch.StartNew();
                            do
                            {
                            } while (stopwatch.Elapsed < timeoutThreshold && Service1.ProcessingScene.ContainsKey(userId));

                            // Scenes are listed in Sort order, each with devices ordered by type
                            // and then online first; allDevice uses the same device order.
                            eHomeGridList eH = new eHomeGridList();
                            using (var dr = SqlTools.ExecuteReader("Select Ident,Name From ehome_scene Where HouseID=@HouseID Order By Sort", false, new MySqlParameter[] { new MySqlParameter("@HouseID", userId) }))
                            {
                                while (dr.Read())
                                {
                                    List<eHomeDevice> sceneDevices = new List<eHomeDevice>();
                                    using (var dr2 = SqlTools.ExecuteReader("Select A.Name,B.* From ehome_device A,ehome_scene_device B Where A.DeviceId=B.DeviceId And B.SceneIdent=@SceneIdent Order By DeviceType ASC,Online Desc", false, new MySqlParameter[] { new MySqlParameter("@SceneIdent", dr["Ident"].ToString()) }))
                                    {
                                        while (dr2.Read())
                                        {
                                            sceneDevices.Add(new eHomeDevice
                                            {
                                                deviceId = dr2["DeviceID"].ToString(),
                                                deviceType = dr2["DeviceType"].ToString(),
                                                name = dr2["Name"].ToString(),
                                                status1 = dr2["SettingStatus1"].ToString(),
                                                status2 = dr2["SettingStatus2"].ToString(),
                                                online = dr2["Online"].ToString()
                                            });
                                        }
                                    }
                                    eH.scenes.Add(new scene
                                    {
                                        Ident = dr["Ident"].ToString(),
                                        name = dr["Name"].ToString(),
                                        devices = sceneDevices
                                    });
                                }
                            }
                            using (var dr = SqlTools.ExecuteReader("Select * From ehome_device Where HouseID=@HouseID Order By DeviceType ASC,Online Desc", false, new MySqlParameter[] { new MySqlParameter("@HouseID", userId) }))
                            {
                                while (dr.Read())
                                {
                                    eH.allDevice.Add(new eHomeDevice
                                    {
                                        deviceId = dr["DeviceID"].ToString(),
                                        deviceType = dr["DeviceType"].ToString(),
                                        name = dr["Name"].ToString(),
                                        status1 = dr["CurrentStatus1"].ToString(),
                                        status2 = dr["CurrentStatus2"].ToString(),
                                        online = dr["Online"].ToString()
                                    });
                                }
                            }

                            TcpData sendData = new TcpData
                            {
                                action = enumAction.Command,
                                source = target,
                                target = source,
                                jsonContent = new Content4Result
                                {
                                    command = command,
                                    success = true,
                                    note = new JavaScriptSerializer().Serialize(eH)
                                }
                            };
                            if (cloudCMSTcpClient == null)
                            {
                                try
                                {
                                    MqttClient.Publish(source + "/command", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(sendData)), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, false);
                                }
                                catch (Exception exClient)
                                {
                                }
                            }
                            else
                            {
                                Common.SendMsg(JsonConvert.SerializeObject(sendData), cloudCMSTcpClient);
                            }
                            // Two seconds after replying, starts a gateway query so live updates
                            // for the listed devices follow on the status topic.
                            new Thread(delegate ()
                            {
                                Common.ThreadSleep(2000);
                                geteHomeDeviceStatus(userId);
                            }).Start();
                        }
                        break;

                    case "AlarmData":
                        {
                            string userId = jsonContent["userId"].ToString().PadRight(8, '0');
                            AlarmGridList alarmList = new AlarmGridList();
                            // Only alarms of devices still present in system_device_tree are
                            // included, newest first, at most 20.
                            using (var dr = SqlTools.ExecuteReader("Select * From system_device_alarm_log Where MAC IN (Select MAC From system_device_tree) And ID=@ID Order By AlarmDateTime Desc Limit 20", false, new MySqlParameter[] { new MySqlParameter("@ID", userId) }))
                            {
                                while (dr.Read())
                                {
                                    // NickName is looked up per alarm with a separate query by
                                    // MAC.
                                    string deviceName = SqlTools.ExecuteScalar("Select NickName From system_device_tree Where MAC=@MAC", false, new MySqlParameter[] { new MySqlParameter("@MAC", dr["MAC"].ToString()) }).ToString();
                                    // AlarmNo indexes Service1.AlarmDesc; a number outside that
                                    // collection throws and the whole command answers
                                    // success=false.
                                    string alarmName = Service1.AlarmDesc[Int32.Parse(dr["AlarmNo"].ToString())];
                                    alarmList.alarms.Add(new alarm
                                    {
                                        alarmName = alarmName,
                                        alarmTime = DateTime.Parse(dr["AlarmDateTime"].ToString()).ToString("yyyy/MM/dd HH:mm:ss"),
                                        deviceName = deviceName
                                    });
                                }
                            }

                            TcpData sendData = new TcpData
                            {
                                action = enumAction.Command,
                                source = target,
                                target = source,
                                jsonContent = new Content4Result
                                {
                                    command = command,
                                    success = true,
                                    note = new JavaScriptSerializer().Serialize(alarmList)
                                }
                            };
                            if (cloudCMSTcpClient == null)
                            {
                                try
                                {
                                    MqttClient.Publish(source + "/command", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(sendData)), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, false);
                                }
                                catch (Exception exClient)
                                {
                                }
                            }
                            else
                            {
                                Common.SendMsg(JsonConvert.SerializeObject(sendData), cloudCMSTcpClient);
                            }
                        }
                        break;

                    // Sends getSecurityStatus to the house's first indoor device and sends no
                    // reply to the requester.
                    case "SecurityData":
                        {
                            string userId = jsonContent["userId"].ToString().PadRight(8, '0');
                            using (var dr = SqlTools.ExecuteReader("Select IP From system_device_tree Where ID=@ID And Code='230' Order By SubID ASC,Online DESC", false, new MySqlParameter[] { new MySqlParameter("@ID", userId) }))
                            {
                                if (dr.Read())
                                {
                                    Common.SendToDeviceByTCP(dr["IP"].ToString(), "{\"action\":\"getSecurityStatus\"}", true, 53504);
                                }
                            }
                        }
                        break;

                    // parameter is "command@password". A non-empty password is sent as the
                    // lowercase hex MD5 of its bytes, 32 characters; an empty one is sent empty. A
                    // parameter without '@' throws and produces the success=false reply.
                    case "execSecurity":
                        {
                            string userId = jsonContent["userId"].ToString().PadRight(8, '0');
                            string data = jsonContent["parameter"].ToString();
                            bool success = false;
                            using (var dr = SqlTools.ExecuteReader("Select IP From system_device_tree Where ID=@ID And Code='230' Order By SubID ASC,Online DESC", false, new MySqlParameter[] { new MySqlParameter("@ID", userId) }))
                            {
                                if (dr.Read())
                                {
                                    String password = "";
                                    if (data.Split('@')[1] != "")
                                    {
                                        // Encoding.Default is the system code page on .NET
                                        // Framework, so a non-ASCII password hashes differently on
                                        // machines with different code pages.
                                        byte[] bpwd = Encoding.Default.GetBytes(data.Split('@')[1]);
                                        MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                                        byte[] md5Byte = md5.ComputeHash(bpwd);
                                        StringBuilder sb = new StringBuilder();
                                        for (int i = 0; i < md5Byte.Length; i++)
                                        {
                                            sb.Append(md5Byte[i].ToString("x2"));
                                        }
                                        password = sb.ToString();
                                    }
                                    Common.SendToDeviceByTCP(dr["IP"].ToString(), "{\"action\":\"execSecurity\",\"data\":{\"command\":\"" + data.Split('@')[0] + "\",\"pwd\":\"" + password + "\"}}", true, 53504);
                                    success = true;
                                }
                            }
                            TcpData sendData = new TcpData
                            {
                                action = enumAction.Command,
                                source = target,
                                target = source,
                                jsonContent = new Content4Result
                                {
                                    command = command,
                                    success = success,
                                    note = ""
                                }
                            };
                            if (cloudCMSTcpClient == null)
                            {
                                try
                                {
                                    MqttClient.Publish(source + "/command", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(sendData)), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, false);
                                }
                                catch (Exception exClient)
                                {
                                }
                            }
                            else
                            {
                                Common.SendMsg(JsonConvert.SerializeObject(sendData), cloudCMSTcpClient);
                            }
                        }
                        break;

                    // Delete and insert run in one call, so a repeated registration replaces the
                    // earlier mobile_list row for the sending DeviceId with the new GCM value and
                    // padded user ID.
                    case "GCMReg":
                        {
                            string userId = jsonContent["userId"].ToString().PadRight(8, '0');
                            string GCMId = jsonContent["gcm"].ToString();
                            MySql.Data.MySqlClient.MySqlParameter[] parms = new MySql.Data.MySqlClient.MySqlParameter[]
                            {
                                new MySql.Data.MySqlClient.MySqlParameter("@DeviceId", source),
                                new MySql.Data.MySqlClient.MySqlParameter("@GCM", GCMId),
                                new MySql.Data.MySqlClient.MySqlParameter("@UserId", userId)
                            };
                            SqlTools.ExecuteNonQuery("Delete From mobile_list Where DeviceId=@DeviceId;Insert Into mobile_list (DeviceId,GCM,UserId) Values(@DeviceId,@GCM,@UserId)", false, parms);

                            TcpData sendData = new TcpData
                            {
                                action = enumAction.Command,
                                source = target,
                                target = source,
                                jsonContent = new Content4Result
                                {
                                    command = command,
                                    success = true
                                }
                            };
                            if (cloudCMSTcpClient == null)
                            {
                                try
                                {
                                    MqttClient.Publish(source + "/command", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(sendData)), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, false);
                                }
                                catch (Exception exClient)
                                {
                                }
                            }
                            else
                            {
                                Common.SendMsg(JsonConvert.SerializeObject(sendData), cloudCMSTcpClient);
                            }
                        }
                        break;

                    // Removes every row for the sending DeviceId and reports success whether or
                    // not one existed.
                    case "GCMUnReg":
                        {
                            MySql.Data.MySqlClient.MySqlParameter[] parms = new MySql.Data.MySqlClient.MySqlParameter[]
                            {
                                new MySql.Data.MySqlClient.MySqlParameter("@DeviceId", source)
                            };
                            SqlTools.ExecuteNonQuery("Delete From mobile_list Where DeviceId=@DeviceId", false, parms);

                            TcpData sendData = new TcpData
                            {
                                action = enumAction.Command,
                                source = target,
                                target = source,
                                jsonContent = new Content4Result
                                {
                                    command = command,
                                    success = true
                                }
                            };
                            if (cloudCMSTcpClient == null)
                            {
                                try
                                {
                                    MqttClient.Publish(source + "/command", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(sendData)), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, false);
                                }
                                catch (Exception exClient)
                                {
                                }
                            }
                            else
                            {
                                Common.SendMsg(JsonConvert.SerializeObject(sendData), cloudCMSTcpClient);
                            }
                        }
                        break;

                    // userId is used as sent, without padding. With mode "2" the password is
                    // passed through Common.desEncryptBase64 before comparison. A background
                    // thread fetches scene data when the house has no scenes yet, whatever the
                    // login outcome. success is true when an active user (Status=1) matches Id and
                    // Password.
                    case "Login":
                        {
                            string userId = jsonContent["userId"].ToString();
                            string vPwd = jsonContent["pwd"].ToString();
                            if (jsonContent["mode"].ToString().Equals("2"))
                            {
                                vPwd = Common.desEncryptBase64(vPwd);
                            }
                            new Thread(delegate ()
                            {
                                try
                                {
                                    if (Int32.Parse(SqlTools.ExecuteScalar("Select Count(*) From ehome_scene Where HouseId=@HouseId", false, new MySqlParameter[] { new MySqlParameter("@HouseId", userId) }).ToString()) == 0)//如果是第一次登入APP，兜還沒抓到燈光設定，要抓一次
                                    {
                                        getDeviceSceneData(userId);
                                    }
                                }
                                catch (Exception ex)
                                {
                                }
                            }).Start();
                            MySql.Data.MySqlClient.MySqlParameter[] parms = new MySql.Data.MySqlClient.MySqlParameter[]
                            {
                                new MySql.Data.MySqlClient.MySqlParameter("@Id", userId),
                                new MySql.Data.MySqlClient.MySqlParameter("@Password", vPwd)
                            };
                            bool success = false;
                            using (var dr = SqlTools.ExecuteReader("Select * From system_user Where Id=@Id AND Password=@Password AND Status=1", false, parms))
                            {
                                if (dr.Read())
                                {
                                    success = true;
                                }
                                else
                                {
                                    success = false;
                                }
                                TcpData sendData = new TcpData
                                {
                                    action = enumAction.Command,
                                    source = target,
                                    target = source,
                                    jsonContent = new Content4Result
                                    {
                                        command = command,
                                        success = success,
                                        note = vPwd
                                    }
                                };
                                if (cloudCMSTcpClient == null)
                                {
                                    Console.WriteLine(source + ">>" + command + " success=" + success);
                                    try
                                    {
                                        MqttClient.Publish(source + "/command", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(sendData)), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, false);
                                    }
                                    catch (Exception exClient)
                                    {
                                    }
                                }
                                else
                                {
                                    Common.SendMsg(JsonConvert.SerializeObject(sendData), cloudCMSTcpClient);
                                }
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // source, target and command hold whatever was parsed before the failure, so an
                // envelope that fails to parse is answered with empty strings and published to
                // "/command".
                Console.WriteLine("Error=>" + ex.Message);

                TcpData sendData = new TcpData
                {
                    action = enumAction.Command,
                    source = target,
                    target = source,
                    jsonContent = new Content4Result
                    {
                        command = command,
                        success = false
                    }
                };
                if (cloudCMSTcpClient == null)
                {
                    try
                    {
                        MqttClient.Publish(source + "/command", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(sendData)), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, false);
                    }
                    catch (Exception exClient)
                    {
                    }
                }
                else
                {
                    Common.SendMsg(JsonConvert.SerializeObject(sendData), cloudCMSTcpClient);
                }
            }
        }

        /// <summary>
        /// Finds the house's gateway, sends the query frame with #SNID# as placeholder through the
        /// pooled connection, then for each online device asks for switch state and color, 200 ms
        /// apart. Answers arrive asynchronously at ProcessFBGWMsg through that connection's reader
        /// thread.
        /// </summary>
        private void doAskFBGW(string HouseID = "")
        {
            using (var gw = SqlTools.ExecuteReader("Select * From ehome_gateway Where HouseID=@HouseID And GatewayType=1 And IP<>'' And SNID<>''", false, new MySqlParameter[] { new MySqlParameter("@HouseID", HouseID) }))
            {
                if (gw.Read())
                {
                    string SNID = gw["SNID"].ToString();
                    string IP = gw["IP"].ToString();
                    string askGatewaySnid = "0800#SNID#FE81";
                    sendCommand2FBGW(SNID, IP, askGatewaySnid);
                    // 300 ms after the gateway query before the per-device queries begin.
                    Common.ThreadSleep(300);
                    using (var dr = SqlTools.ExecuteReader("Select * From ehome_device Where HouseID=@HouseID And Online=1", false, new MySqlParameter[] { new MySqlParameter("@HouseID", gw["HouseID"].ToString()) }))
                    {
                        while (dr.Read())
                        {
                            // Device and endpoint come from DeviceId "device_endpoint": "4660_11"
                            // gives "3412" (low byte first) and "0B".
                            string hexString = Convert.ToInt32(dr["DeviceId"].ToString().Split('_')[0]).ToString("X").PadLeft(4, '0');
                            string hexString2 = Convert.ToInt32(dr["DeviceId"].ToString().Split('_')[1]).ToString("X").PadLeft(2, '0');
                            askDeviceSwitch(SNID, IP, hexString.Substring(2, 2) + hexString.Substring(0, 2), hexString2);
                            Common.ThreadSleep(200);
                            askDeviceColor(SNID, IP, hexString.Substring(2, 2) + hexString.Substring(0, 2), hexString2);
                            Common.ThreadSleep(200);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns at once; the query runs on its own thread and any failure there is dropped.
        /// </summary>
        public void geteHomeDeviceStatus(string HouseID)
        {
            new Thread(delegate ()
            {
                try
                {
                    doAskFBGW(HouseID);
                }
                catch (Exception ex)
                {
                }
            }).Start();
        }

        /// <summary>
        /// Reuses the pooled connection for this gateway while it is still connected. Otherwise it
        /// starts a background reader thread that connects to port 8001, registers the client in
        /// FBGW_TcpClients and reads frames for ProcessFBGWMsg until the peer closes or the service
        /// stops, while this call waits one second for the connection. If the client is still not
        /// connected after that wait, the frame is not sent.
        /// </summary>
        private void sendCommand2FBGW(string snid, string IP, string cmd)
        {
            TcpClient tcpClient_fb;
            string revert_snid = snid.Substring(6, 2) + snid.Substring(4, 2) + snid.Substring(2, 2) + snid.Substring(0, 2);
            string Key = revert_snid + "_" + IP;
            // #SNID# is replaced by the reversed SNID: "0800#SNID#FE81" with SNID "12345678"
            // becomes "080078563412FE81".
            cmd = cmd.Replace("#SNID#", revert_snid);
            if (FBGW_TcpClients.ContainsKey(Key) && FBGW_TcpClients[Key].Connected)
            {
                tcpClient_fb = FBGW_TcpClients[Key];
            }
            else
            {
                tcpClient_fb = new TcpClient();
                // Key is passed as the start argument, but the body works from the captured
                // variables.
                Thread fb_thread = new Thread(delegate (object info)
                {
                    try
                    {
                        IPEndPoint ipe_fb = new IPEndPoint(IPAddress.Parse(IP), 8001);
                        tcpClient_fb.Connect(ipe_fb);
                        try
                        {
                            // Removes any stale entry under this key before adding the new client,
                            // since Add throws on a duplicate key.
                            FBGW_TcpClients.Remove(Key);
                        }
                        catch (Exception ex)
                        {
                        }
                        FBGW_TcpClients.Add(Key, tcpClient_fb);
                        if (tcpClient_fb.Connected)
                        {
                            while (Service1.ServiceRunning && tcpClient_fb.Connected)
                            {
                                try
                                {
                                    // Reads until no more data is waiting or the buffer is full;
                                    // counter holds the number of bytes read.
                                    Byte[] readBytes = new byte[tcpClient_fb.ReceiveBufferSize];
                                    int counter = 0;
                                    NetworkStream stream = tcpClient_fb.GetStream();
                                    if (stream.CanRead)
                                    {
                                        do
                                        {
                                            counter += stream.Read(readBytes, counter, tcpClient_fb.ReceiveBufferSize - counter);
                                        } while (stream.DataAvailable && counter < readBytes.Length); //當還有資料存在就持續讀取
                                    }
                                    // A zero-byte read means the peer closed the connection: the
                                    // client is closed and the reader ends. The closed entry stays
                                    // in the pool until the next command finds it not connected
                                    // and replaces it.
                                    if (counter == 0)
                                    {
                                        tcpClient_fb.Close();
                                        break;
                                    }
                                    // Cuts the bytes into frames of one leading byte, one length
                                    // byte and that many payload bytes, keeping the leading and
                                    // length bytes in packetData. Example: 01-03-AA-BB-CC-07-01-DD
                                    // yields "01-03-AA-BB-CC" and "07-01-DD". A length running
                                    // past the data throws, and the catch drops the rest of that
                                    // read.
                                    string[] codes = BitConverter.ToString(readBytes, 0, counter).Split('-');
                                    for (int i = 0; i < codes.Length; i++)
                                    {
                                        i++; //skip header 0x68
                                        int length = Convert.ToInt32(codes[i], 16);
                                        string packetData = codes[i - 1] + "-" + codes[i];
                                        for (int j = 0; j < length; j++)
                                        {
                                            i++;
                                            packetData += "-" + codes[i];
                                        }
                                        ProcessFBGWMsg(packetData);
                                    }
                                    readBytes = null;
                                    System.GC.Collect();
                                }
                                catch (Exception ex)
                                {
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                });
                // Background thread, registered in ThreadList so Stop aborts it.
                fb_thread.IsBackground = true;
                fb_thread.Start(Key);
                ThreadList.Add(fb_thread);
                // Gives the reader thread time to connect before the write below.
                Common.ThreadSleep(1000);
            }
            // With a fresh client, whether this write happens depends on the reader thread having
            // connected within the one second wait.
            if (tcpClient_fb.Connected)
            {
                Byte[] msgBytes = GetBytes(cmd);
                NetworkStream stream = tcpClient_fb.GetStream();
                if (stream.CanWrite)
                {
                    stream.Write(msgBytes, 0, msgBytes.Length);
                }
                msgBytes = null;
                System.GC.Collect();
            }
        }

        /// <summary>
        /// Handles one frame as dash-separated hex text. deviceId is bytes 2 and 3 read low byte
        /// first, "_", then byte 4: "07-05-34-12-0B-01" gives 0x1234 = 4660 and 0x0B = 11, so
        /// "4660_11", the form ehome_device uses. The house comes from that device's row. Frames
        /// shorter than the indexes used throw to the caller's catch.
        /// </summary>
        private void ProcessFBGWMsg(string data)
        {
            Console.WriteLine("ProcessFBGWMsg=>" + data);
            string[] codes = data.Split('-');
            string deviceId = Convert.ToInt32(codes[3] + codes[2], 16) + "_" + Convert.ToInt32(codes[4], 16);
            string HouseID = "";
            try
            {
                // Any failure of this lookup leaves HouseID empty, and the status cases then skip
                // publishing.
                HouseID = SqlTools.ExecuteScalar("Select HouseID From ehome_device Where DeviceID='" + deviceId + "'").ToString();
            }
            catch (Exception ex)
            {
            }
            // The first byte of the frame selects the handling; any other value ends after the
            // house lookup.
            string cmd = codes[0].ToUpper();
            switch (cmd)
            {
                case "01": //Status0
                    {
                        // Byte 10 gives an offset: the online byte sits at 11 plus its value, so
                        // with byte 10 = 02 byte 13 is read, and any non-zero value means online.
                        // The two-byte device type at bytes 7 and 8 is only logged.
                        int onlineOffline = Convert.ToInt32(codes[11 + Convert.ToInt32(codes[10], 16)], 16) == 0 ? 0 : 1;
                        int deviceTypeLong = Convert.ToInt32(codes[8] + codes[7], 16);
                        Console.WriteLine("device==>0x" + codes[8] + codes[7] + "=" + deviceTypeLong);
                        try
                        {
                            SqlTools.ExecuteNonQuery("Update ehome_device Set Online=" + onlineOffline + " Where DeviceID='" + deviceId + "'");
                        }
                        catch (Exception ex)
                        {
                        }
                        if (HouseID != "")
                        {
                            TcpData sendData = new TcpData
                            {
                                action = enumAction.Status,
                                source = "",
                                target = HouseID,
                                jsonContent = new Content4Result
                                {
                                    command = "updateDeviceStatus",
                                    success = true,
                                    note = "{\"deviceId\":\"" + deviceId + "\",\"online\":\"" + onlineOffline + "\"}"
                                }
                            };
                            try
                            {
                                cloudMqtt.Publish(Service1.SYSTEM_GUID + "/" + HouseID + "/status", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(sendData)));
                            }
                            catch (Exception exClient)
                            {
                            }
                        }
                    }
                    break;

                // Byte 5 is stored as a decimal string in CurrentStatus1 and pushed as status1; in
                // "07-05-34-12-0B-01" that is 1.
                case "07": //Status1
                    {
                        try
                        {
                            SqlTools.ExecuteNonQuery("Update ehome_device Set CurrentStatus1='" + Convert.ToInt32(codes[5], 16) + "' Where DeviceID='" + deviceId + "'");
                        }
                        catch (Exception ex)
                        {
                        }
                        if (HouseID != "")
                        {
                            TcpData sendData = new TcpData
                            {
                                action = enumAction.Status,
                                source = "",
                                target = HouseID,
                                jsonContent = new Content4Result
                                {
                                    command = "updateDeviceStatus",
                                    success = true,
                                    note = "{\"deviceId\":\"" + deviceId + "\",\"status1\":\"" + Convert.ToInt32(codes[5], 16) + "\"}"
                                }
                            };
                            try
                            {
                                cloudMqtt.Publish(Service1.SYSTEM_GUID + "/" + HouseID + "/status", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(sendData)));
                            }
                            catch (Exception exClient)
                            {
                            }
                        }
                    }
                    break;

                // Each of the three color frames updates one part from byte 5. The first frame
                // seen for a device only creates the entry with that part set; later ones update
                // their part and call update2Device, which publishes once all three are known.
                // From then on every single-part frame republishes with the other two parts as
                // last seen.
                case "09": //Color
                    {
                        int temp_H = Convert.ToInt32(codes[5], 16);
                        if (ColorItem.ContainsKey(deviceId))
                        {
                            ColorItem[deviceId].H = temp_H;
                            update2Device(HouseID, ref ColorItem, deviceId);
                        }
                        else
                        {
                            ColorItem.Add(deviceId, new deviceColorInfo
                            {
                                H = temp_H
                            });
                        }
                    }
                    break;

                // S part, same flow as the 09 frame.
                case "0A": //Color
                    {
                        int temp_S = Convert.ToInt32(codes[5], 16);
                        if (ColorItem.ContainsKey(deviceId))
                        {
                            ColorItem[deviceId].S = temp_S;
                            update2Device(HouseID, ref ColorItem, deviceId);
                        }
                        else
                        {
                            ColorItem.Add(deviceId, new deviceColorInfo
                            {
                                S = temp_S
                            });
                        }
                    }
                    break;

                // L part, same flow as the 09 frame.
                case "08": //Color
                    {
                        int temp_L = Convert.ToInt32(codes[5], 16);
                        if (ColorItem.ContainsKey(deviceId))
                        {
                            ColorItem[deviceId].L = temp_L;
                            update2Device(HouseID, ref ColorItem, deviceId);
                        }
                        else
                        {
                            ColorItem.Add(deviceId, new deviceColorInfo
                            {
                                L = temp_L
                            });
                        }
                    }
                    break;
                // Bytes 11-12 and 16-17 are read low byte first: 2A-09 gives 0x092A = 2346,
                // divided by 100 to 23.46, and 37-00 gives 55. Unlike the other cases HouseID is
                // not checked, so an unknown device publishes to SYSTEM_GUID + "//status".
                case "70":
                    {
                        double Temp = Convert.ToInt32(codes[12] + codes[11], 16) / 100.0;
                        Console.WriteLine("溫度：" + Temp);
                        int Humd = Convert.ToInt32(codes[17] + codes[16], 16);
                        Console.WriteLine("濕度：" + Humd + " %");
                        TcpData sendData = new TcpData
                        {
                            action = enumAction.Status,
                            source = "",
                            target = HouseID,
                            jsonContent = new Content4Result
                            {
                                command = "sensorData",
                                success = true,
                                note = Temp + "@" + Humd
                            }
                        };
                        try
                        {
                            cloudMqtt.Publish(Service1.SYSTEM_GUID + "/" + HouseID + "/status", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(sendData)));
                        }
                        catch (Exception exClient)
                        {
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds the switch-state query for one endpoint; #SNID# is filled in by sendCommand2FBGW.
        /// </summary>
        private void askDeviceSwitch(string snid, string ip, string hexDeviceId, string endPoint)
        {
            string askDeviceStatus0 = "1500#SNID#FE850C02" + hexDeviceId + "000000000000" + endPoint + "0000";
            sendCommand2FBGW(snid, ip, askDeviceStatus0);
        }

        /// <summary>
        /// Only endpoint "0B", in either case, is asked for color, with three queries 200 ms apart;
        /// other endpoints get nothing.
        /// </summary>
        private void askDeviceColor(string snid, string ip, string hexDeviceId, string endPoint)
        {
            if (endPoint.ToUpper().Equals("0B"))
            {
                string askDeviceColor = "1500#SNID#FE870C02" + hexDeviceId + "000000000000" + endPoint + "0000";
                sendCommand2FBGW(snid, ip, askDeviceColor);
                Common.ThreadSleep(200);
                askDeviceColor = "1500#SNID#FE880C02" + hexDeviceId + "000000000000" + endPoint + "0000";
                sendCommand2FBGW(snid, ip, askDeviceColor);
                Common.ThreadSleep(200);
                askDeviceColor = "1500#SNID#FE860C02" + hexDeviceId + "000000000000" + endPoint + "0000";
                sendCommand2FBGW(snid, ip, askDeviceColor);
            }
        }

        /// <summary>
        /// Converts hue, saturation and lightness given as fractions 0-1 to bytes. v is the largest
        /// channel and m the smallest; h * 6 picks one of six sextants, and fract sets where the
        /// rising or falling channel sits between m and v. Example h 0, sl 1, l 0.5: v = 1, m = 0,
        /// sextant 0 gives (255, 0, 0). With v = 0, or h = 1 (sextant 6, no case), all channels
        /// stay at l, a gray.
        /// </summary>
        public static ColorRGB HSL2RGB(double h, double sl, double l)
        {
            double v;
            double r, g, b;

            r = l;   // default to gray
            g = l;
            b = l;
            // Largest channel: l(1 + s) up to half lightness, l + s - l·s above it.
            v = (l <= 0.5) ? (l * (1.0 + sl)) : (l + sl - l * sl);
            if (v > 0)
            {
                double m;
                double sv;
                int sextant;
                double fract, vsf, mid1, mid2;

                m = l + l - v;
                sv = (v - m) / v;
                h *= 6.0;
                // The integer part picks the sextant and the remainder fract the position within
                // it.
                sextant = (int)h;
                fract = h - sextant;
                vsf = v * sv * fract;
                mid1 = m + vsf;
                mid2 = v - vsf;

                switch (sextant)
                {
                    case 0:
                        r = v;
                        g = mid1;
                        b = m;
                        break;
                    case 1:
                        r = mid2;
                        g = v;
                        b = m;
                        break;
                    case 2:
                        r = m;
                        g = v;
                        b = mid1;
                        break;
                    case 3:
                        r = m;
                        g = mid2;
                        b = v;
                        break;
                    case 4:
                        r = mid1;
                        g = m;
                        b = v;
                        break;
                    case 5:
                        r = v;
                        g = m;
                        b = mid2;
                        break;
                }
            }

            // Convert.ToByte rounds to the nearest integer and throws OverflowException above 255,
            // so inputs have to stay within 0-1.
            return new ColorRGB()
            {
                R = Convert.ToByte(r * 255.0f),
                G = Convert.ToByte(g * 255.0f),
                B = Convert.ToByte(b * 255.0f)
            };
        }

        /// <summary>
        /// Used by update2Device. H is divided by 256, so the largest hue 255 maps to about 0.996
        /// and never reaches 1. temp2 and temp1 are the upper and lower channel levels; each
        /// channel runs its own hue offset, wrapped into 0-1, through a piecewise ramp. Example H
        /// 0, S 0, L 128: s = 0 makes temp1 = temp2 = l, so every channel is 128.
        /// </summary>
        public static Color HslToRgb(HslColor hsl)
        {
            //H,S值为0 - 1，L值为0 - 1的小数
            double h = hsl.H / 256.0;
            double s = hsl.S / 255.0;
            double l = hsl.L / 255.0;
            double temp1, temp2;
            if (l < 0.5)
            {
                temp2 = l * (1 + s);
            }
            else
            {
                temp2 = l + s - l * s;
            }
            temp1 = 2 * l - temp2;
            //subH[0],subH[1],subH[2] 分别对应的 R,G,B三色的色调  
            double[] subH = { h + 1.0 / 3.0, h, h - 1.0 / 3.0 };
            //用于存储结果的数组
            byte[] result = new byte[3];
            // R uses hue + 1/3 and B hue - 1/3; a value outside 0-1 is moved back in by one before
            // the comparisons.
            for (int i = 0; i < 3; i++)
            {
                if (subH[i] < 0)
                {
                    subH[i] += 1;
                }
                if (subH[i] > 1)
                {
                    subH[i] -= 1;
                }
                // Rising ramp below 1/6, plateau at temp2 below 1/2, falling ramp below 2/3, floor
                // at temp1 otherwise.
                if (subH[i] < 1.0 / 6.0)
                {
                    result[i] = (byte)Math.Round((temp1 + (temp2 - temp1) * 6 * subH[i]) * 255);
                }
                else if (subH[i] < 0.5)
                {
                    result[i] = (byte)Math.Round(temp2 * 255);
                }
                else if (subH[i] < 2.0 / 3.0)
                {
                    result[i] = (byte)Math.Round((temp1 + (temp2 - temp1) * 6 * (2.0 / 3 - subH[i])) * 255);
                }
                else
                {
                    result[i] = (byte)Math.Round(temp1 * 255);
                }
            }
            // Three-argument FromArgb gives alpha 255.
            return Color.FromArgb(result[0], result[1], result[2]);
        }

        /// <summary>
        /// Scales 0-255 parts to fractions, converts with HSL2RGB and returns the signed ARGB
        /// value. Example H 0, S 255, L 128: l ≈ 0.502 is above half, so v = 1 and m ≈ 0.004, and
        /// sextant 0 gives (255, 1, 1), returned as -65279.
        /// </summary>
        public int ehomeHSL2Color(int H, int S, int L)
        {
            ColorRGB c = HSL2RGB(((float)H / 255), ((float)S / 255), ((float)L / 255));
            return System.Drawing.Color.FromArgb(c.R, c.G, c.B).ToArgb();
        }

        /// <summary>
        /// Piecewise hue ramp between p (low) and q (high): t is wrapped once into 0-1, rises over
        /// the first sixth, holds q up to one half, falls until two thirds and stays at p after
        /// that. Example p 0, q 1, t 0.1 gives 0.6.
        /// </summary>
        public float hue2rgb(float p, float q, float t)
        {
            if (t < 0)
                t += 1;
            if (t > 1)
                t -= 1;
            if (t < 1.0f / 6.0f)
                return p + (q - p) * 6.0f * t;
            if (t < 1.0f / 2.0f)
                return q;
            if (t < 2.0f / 3.0f)
                return p + (q - p) * (2.0f / 3.0f - t) * 6.0f;
            return p;
        }

        /// <summary>
        /// Turns a signed ARGB integer into H, S and L scaled to 0-255 and truncated; alpha is
        /// ignored and any gray gives H 0, S 0. Example -65536 (255, 0, 0): max 1, min 0, L 0.5; L
        /// is not below 0.5, so S = 1 / (2 - 1 - 0) = 1; R is the max, so H = B_Degree - G_Degree =
        /// 0, giving 0, 255, 127.
        /// </summary>
        public static void ehomeColor2HSL(int color, ref int H_Value, ref int S_Value, ref int L_Value)
        {
            float tempR = System.Drawing.Color.FromArgb(color).R / 255.0f;
            float tempG = System.Drawing.Color.FromArgb(color).G / 255.0f;
            float tempB = System.Drawing.Color.FromArgb(color).B / 255.0f;
            float HS_tempMin, HS_tempMax;
            // Minimum and maximum of the three channels, found pairwise and then against B.
            if (tempR > tempG)
            {
                HS_tempMin = tempG;
                HS_tempMax = tempR;
            }
            else
            {
                HS_tempMin = tempR;
                HS_tempMax = tempG;
            }
            if (tempB > HS_tempMax)
            {
                HS_tempMax = tempB;
            }

            if (tempB < HS_tempMin)
            {
                HS_tempMin = tempB;
            }

            float HS_tempSub = HS_tempMax - HS_tempMin;
            float tempH = 0.0f, tempS;
            float tempL = (HS_tempMax + HS_tempMin) / 2;
            // Zero spread means a gray: hue and saturation are 0.
            if (HS_tempSub == 0.0)
            {
                tempH = 0.0f;
                tempS = 0.0f;
            }
            else
            {
                // Saturation divides the spread by the sum below half lightness and by 2 minus the
                // sum above it, keeping it within 0-1.
                if (tempL < 0.5)
                {
                    tempS = HS_tempSub / (HS_tempMax + HS_tempMin);
                }
                else
                {
                    tempS = HS_tempSub / (2 - HS_tempMax - HS_tempMin);
                }
                // Each degree value measures how far its channel lies below the max, scaled by the
                // spread; hue is then taken relative to whichever channel is the max, in thirds of
                // the circle.
                float R_DegreeValue = ((HS_tempMax - tempR) / 6 + HS_tempSub / 2) / HS_tempSub;
                float G_DegreeValue = ((HS_tempMax - tempG) / 6 + HS_tempSub / 2) / HS_tempSub;
                float B_DegreeValue = ((HS_tempMax - tempB) / 6 + HS_tempSub / 2) / HS_tempSub;
                if (tempR == HS_tempMax)
                {
                    tempH = B_DegreeValue - G_DegreeValue;
                }
                else if (tempG == HS_tempMax)
                {
                    tempH = 1.0f / 3.0f + R_DegreeValue - B_DegreeValue;
                }
                else if (tempB == HS_tempMax)
                {
                    tempH = 2.0f / 3.0f + G_DegreeValue - R_DegreeValue;
                }
                // Wraps the hue back into 0-1.
                if (tempH < 0.0)
                {
                    tempH += 1;
                }
                if (tempH > 1)
                {
                    tempH -= 1;
                }
            }
            // Truncation, not rounding: L 0.5 becomes 127, so converting back through HslToRgb can
            // land one step darker, red coming back as 254.
            H_Value = (int)(255.0f * tempH);
            S_Value = (int)(255.0f * tempS);
            L_Value = (int)(255.0f * tempL);
        }

        /// <summary>
        /// Writes the whole frame in one call when the stream is writable and does nothing
        /// otherwise; the caller owns and closes the client. A full garbage collection is forced
        /// after every write.
        /// </summary>
        public static void SendMsg2FBGW(byte[] msg, System.Net.Sockets.TcpClient tmpTcpClient)
        {
            NetworkStream stream = tmpTcpClient.GetStream();
            if (stream.CanWrite)
            {
                stream.Write(msg, 0, msg.Length);
            }
            msg = null;
            System.GC.Collect();
        }

        /// <summary>
        /// Accepts one or two hex digits in either case; a longer or empty string throws
        /// ArgumentException, and a non-hex character throws FormatException from byte.Parse.
        /// </summary>
        private static byte HexToByte(string hex)
        {
            if (hex.Length > 2 || hex.Length <= 0) throw new ArgumentException("hex must be 1 or 2 characters in length");
            return byte.Parse(hex, System.Globalization.NumberStyles.HexNumber);
        }

        /// <summary>
        /// Converts contiguous hex text to bytes, two characters per byte: "0A1B" gives {0x0A,
        /// 0x1B}. An odd trailing character is ignored, so "0A1" gives {0x0A}.
        /// </summary>
        private static byte[] GetBytes(string HexString)
        {
            if (HexString.Contains(":"))
            {
                HexString = HexString.Replace(":", "-");
            }
            byte[] HexBytes = new byte[HexString.Length / 2];
            string hex;
            int n = 0;
            for (int i = 0; i < HexBytes.Length; i++)
            {
                hex = new string(new char[2] { HexString[n], HexString[n + 1] });
                HexBytes[i] = HexToByte(hex);

                n = n + 2;
            }
            return HexBytes;
        }

        /// <summary>
        /// Marks the house in Service1.ProcessingScene, sends three requests in turn to its first
        /// indoor device (one on port 53504, two on 54528) and removes the mark, which lets a
        /// waiting eHomeSceneData continue. Without such a device nothing is sent and no mark is
        /// set. The replies are not used here.
        /// </summary>
        private void getDeviceSceneData(string userId)
        {
            using (var dr = SqlTools.ExecuteReader("Select IP From system_device_tree Where ID=@ID And Code='230' Order By SubID ASC,Online DESC", false, new MySqlParameter[] { new MySqlParameter("@ID", userId) }))
            {
                if (dr.Read())
                {
                    if (!Service1.ProcessingScene.ContainsKey(userId))
                    {
                        Service1.ProcessingScene.Add(userId, "Y");
                    }
                    Common.SendToDeviceByTCP(dr["IP"].ToString(), "{\"action\":\"geteHomeSetting\"}", true, 53504);
                    Common.SendToDeviceByTCP(dr["IP"].ToString(), "{\"action\":\"getAllDeviceList\",\"data\":\"0\"}", true, 54528);
                    Common.SendToDeviceByTCP(dr["IP"].ToString(), "{\"action\":\"getFeibitInfo\",\"data\":\"0\"}", true, 54528);
                    Service1.ProcessingScene.Remove(userId);
                }
            }
        }

        /// <summary>
        /// Aborts every thread in ThreadList, ignoring any exception from an individual abort, then
        /// stops the UDP listener and the base scheduler. Worker threads not in ThreadList are left
        /// to finish on their own.
        /// </summary>
        public override void Stop()
        {
            foreach (var item in ThreadList)
            {
                try
                {
                    item.Abort();
                }
                catch (Exception ex)
                {
                }
            }
            try
            {
                udpSocketHoster_BC.Stop();
            }
            catch (Exception ex)
            {
            }
            base.Stop();
        }

        public override void DoGetCardLogByDevice(string readerIP)
        {
            // Asks one reader for its card log directly over TCP; the reply is not used here.
            Common.SendToDeviceByTCP(readerIP, "{\"action\":\"uploadCardLog\"}", true, 53504);
        }

        public override void DoGetCardLog()
        {
            // The same request sent to every device by broadcast, with an empty object as payload.
            Common.BroadcastToDeviceByUDP("uploadCardLog", "{}", 2);
        }

        public override void DoSendBlackList()
        {
            // Black and white list downloads are plain broadcasts with an empty object as payload
            // and no per-device target.
            Common.BroadcastToDeviceByUDP("downloadBlackList", "{}", 2);
        }

        public override void DoSendWhiteList()
        {
            Common.BroadcastToDeviceByUDP("downloadWhiteList", "{}", 2);
        }

        /// <summary>
        /// Passes the stored CardKey through Common.desDecryptBase64, XORs its first six bytes with
        /// the matching bytes of Service1.CardKeyMask and broadcasts the result as twelve uppercase
        /// hex digits in quotes. Example key "123456ABCDEF" with mask "0F0F0F0F0F0F" gives
        /// "1D3B59A4C2E0". The body sets Break before the loop test, so it runs once and then waits
        /// three seconds; a key or mask shorter than twelve digits throws and nothing is sent.
        /// </summary>
        public override void DoSendCardKey()
        {
            try
            {
                bool Break = false;
                int i = 0;
                do
                {
                    string key = Common.desDecryptBase64(SqlTools.ExecuteScalar("SELECT Value FROM card_setting Where Name='CardKey'").ToString());
                    string binkey = "";
                    for (int j = 0; j <= 10; j += 2)
                    {
                        binkey += Convert.ToString(Convert.ToByte(key.Substring(j, 2), 16) ^ Convert.ToByte(Service1.CardKeyMask.Substring(j, 2), 16), 16).PadLeft(2, '0').ToUpper();
                    }
                    Common.BroadcastToDeviceByUDP("cardKey", "\"" + binkey + "\"", 2);
                    Break = true;
                    i++;
                    Thread.Sleep(3000);
                } while (!Break && i < 10);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts the re-ID threads, waits three seconds and then runs
        /// Service1.DoCheckIPTable(false). UpdateInfo2Device returns once all threads are started,
        /// so some may still be waiting on their read-back when the IP table check runs.
        /// </summary>
        public override void DoUpdateInfo2Device()
        {
            UpdateInfo2Device();
            Common.ThreadSleep(3000);
            Service1.DoCheckIPTable(false);
        }

        /// <summary>
        /// For every device with Code '210', the AdminCode value, builds a Manager config whose
        /// IPCamLink lists the devices named by the MACs in its comma-separated CameraList, and
        /// sends it on its own thread, 500 ms apart. An empty CameraList splits into one empty
        /// string, so the lookup runs once with MAC ''.
        /// </summary>
        public override void UpdateAdminCamera2Device()
        {
            using (var dr = SqlTools.ExecuteReader("Select * From system_device_tree Where Code='210'"))
            {
                while (dr.Read())
                {
                    // Copied to locals so each thread keeps its own row's values after the reader
                    // advances.
                    string cameraList = dr["CameraList"].ToString();
                    string ip = dr["IP"].ToString();
                    new Thread(delegate ()
                    {
                        try
                        {
                            deviceConfig_Manager deviceManager = new deviceConfig_Manager();
                            List<ManagerIPCamLink> tmpAdminCamList = new List<ManagerIPCamLink>();
                            foreach (string mac in cameraList.Split(','))
                            {
                                using (var dr1 = SqlTools.ExecuteReader("Select * From system_device_tree Where MAC=@MAC", false, new MySqlParameter[] { new MySqlParameter("@MAC", mac) }))
                                {
                                    while (dr1.Read())
                                    {
                                        tmpAdminCamList.Add(new ManagerIPCamLink() { Name = dr1["NickName"].ToString(), ID = dr1["ID"].ToString(), SubID = dr1["SubID"].ToString(), ModelID = dr1["Code"].ToString(), ModelSubID = dr1["Subcode"].ToString() });
                                    }
                                }
                            }
                            deviceManager.IPCamLink = tmpAdminCamList;
                            // Only IPCamLink is filled in the Manager config that is sent.
                            string sendContent = "{\"action\":\"setConfig\",\"data\":{\"configName\":\"Manager\",\"content\":" + new MyJavaScriptSerializer().Serialize(deviceManager) + "}}";
                            Service1.ConsoleLog(true, "UpdateAdminCamera2Device==>" + sendContent);
                            Common.SendToDeviceByTCP(ip, sendContent, true, 53504);
                        }
                        catch (Exception ex)
                        {
                        }
                    }).Start();
                    Common.ThreadSleep(500);
                }
            }
        }

        /// <summary>
        /// For every row with a pending NewID, runs UpdateInfo2Device4PVPThread on its own thread,
        /// 500 ms apart; row values are copied to locals first because each thread outlives the
        /// reader's current row. Any query failure is swallowed.
        /// </summary>
        private void UpdateInfo2Device()
        {
            try
            {
                using (var dr = SqlTools.ExecuteReader("Select * From system_device_tree Where NewID<>''"))
                {
                    while (dr.Read())
                    {
                        string ip = dr["IP"].ToString();
                        string mac = dr["MAC"].ToString();
                        string newID = dr["NewID"].ToString();
                        string newSubID = dr["NewSubID"].ToString();
                        new Thread(delegate ()
                        {
                            try
                            {
                                // The constructor performs the whole update; anything escaping it
                                // is dropped.
                                new UpdateInfo2Device4PVPThread(ip, mac, newID, newSubID);
                            }
                            catch (Exception ex)
                            {
                            }
                        }).Start();
                        Common.ThreadSleep(500);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// For each code in the comma-separated list, runs ProcessContactList for every model
        /// (Code, SubCode) in system_device_main with that code; identical to
        /// DoUpdateContactList2DeviceNEW.
        /// </summary>
        public override void DoUpdateContactList2Device(string code, EnumContactType type)
        {
            foreach (string i in code.Split(','))
            {
                using (var dr = SqlTools.ExecuteReader("Select * From system_device_main Where Code=@Code", false, new MySqlParameter[] { new MySqlParameter("@Code", i) }))
                {
                    while (dr.Read())
                    {
                        ProcessContactList(dr["Code"].ToString(), dr["SubCode"].ToString(), type);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds and pushes the contact configs of every device of one model. Devices come in
        /// BuildingIdent order and the lists are recomputed only when BuildingIdent changes, so
        /// devices of one building share them; for Admin the up-list is rebuilt per device because
        /// it leaves out that device's MAC. Each device gets all five configs, a list not filled
        /// for its type going out empty, and the five serialized arrays are stored joined with '@'
        /// in ContactList. A type with no case here, such as Camera, sends five empty lists.
        /// </summary>
        private void ProcessContactList(string Code, string SubCode, EnumContactType Type)
        {
            try
            {
                try
                {
                    // Moves this model's devices still at BuildingIdent -2 to 1 before reading; a
                    // failure is logged and processing continues.
                    SqlTools.ExecuteNonQuery("update system_device_tree set BuildingIdent = 1 where (BuildingIdent = -2) and (Code=@Code And SubCode=@SubCode)", false, new MySqlParameter[] { new MySqlParameter("@Code", Code), new MySqlParameter("@SubCode", SubCode) });
                }
                catch (Exception ex)
                {
                    Service1.ConsoleLog(true, "ex =" + ex.ToString());
                }
                using (var dr = SqlTools.ExecuteReader("Select * From system_device_tree Where Code=@Code And SubCode=@SubCode  Order By BuildingIdent", false, new MySqlParameter[] { new MySqlParameter("@Code", Code), new MySqlParameter("@SubCode", SubCode) }))
                {
                    // An empty start value makes the first row trigger a list build.
                    string prevBuildingIdent = "";
                    List<Contact> upList = new List<Contact>();
                    List<Contact> doorList = new List<Contact>();
                    List<Contact> cameraList = new List<Contact>();
                    List<Contact> emergencyList = new List<Contact>();
                    List<ElevatorContact> elevatorList = new List<ElevatorContact>();
                    while (dr.Read())
                    {
                        List<string> SendingContent = new List<string>();

                        // Holds the device's ID column; the Admin case uses the ID of the row
                        // where the building changed to find devices below it.
                        string checkBuildingIdent = dr["ID"].ToString();

                        if (Type == EnumContactType.Admin)
                        {
                            upList.Clear();
                            // Lists every other device with the admin code, so each admin's list
                            // holds the other admin devices but not itself.
                            using (var drUp = SqlTools.ExecuteReader("Select * From system_device_tree Where Code IN (" + AdminCode + ") And MAC<>@MAC Order By Code,SubCode,ID ", false, new MySqlParameter[] { new MySqlParameter("@MAC", dr["MAC"].ToString()) }))
                            {
                                while (drUp.Read())
                                {
                                    string nickname = drUp["NickName"].ToString();
                                    if (nickname == "")
                                    {
                                        try
                                        {
                                            nickname = Building.ParseHouseID2DispName(drUp["ID"].ToString());
                                        }
                                        catch
                                        {
                                            nickname = "";
                                        }
                                    }
                                    upList.Add(new Contact()
                                    {
                                        Name = nickname,
                                        ID = drUp["ID"].ToString(),
                                        SubID = drUp["SubID"].ToString(),
                                        ModelID = drUp["Code"].ToString(),
                                        ModelSubID = drUp["SubCode"].ToString(),
                                        IP = drUp["IP"].ToString()
                                    });
                                }
                            }
                        }
                        if (prevBuildingIdent != dr["BuildingIdent"].ToString())
                        {
                            if (Type != EnumContactType.Admin)
                            {
                                upList.Clear();
                            }
                            doorList.Clear();
                            cameraList.Clear();
                            emergencyList.Clear();
                            elevatorList.Clear();

                            switch (Type)
                            {
                                case EnumContactType.Admin:
                                    doorList = GetDownContactList(checkBuildingIdent, EnumContactType.Door);
                                    emergencyList = GetDownContactList(checkBuildingIdent, EnumContactType.Emergency);
                                    cameraList = GetDownContactList(checkBuildingIdent, EnumContactType.Camera);
                                    break;

                                case EnumContactType.Door:
                                    // Door devices get the admin devices of the building's
                                    // ancestry and, as elevator contacts, the Code '280' devices
                                    // with the same BuildingIdent.
                                    upList= GetUpContactList_New(dr["BuildingIdent"].ToString(), EnumContactType.Admin);//修正大門主機送訊息訪客機器不即時
                                    using (var drDoor = SqlTools.ExecuteReader("Select * From system_device_tree Where Code='280' And BuildingIdent=@BuildingIdent", false, new MySqlParameter[] { new MySqlParameter("@BuildingIdent", dr["BuildingIdent"].ToString()) }))
                                    {
                                        while (drDoor.Read())
                                        {
                                            elevatorList.Add(new ElevatorContact()
                                            {
                                                Index = drDoor["ReportGroup"].ToString(),
                                                ID = drDoor["ID"].ToString(),
                                                SubID = drDoor["SubID"].ToString(),
                                                ModelID = drDoor["Code"].ToString(),
                                                ModelSubID = drDoor["SubCode"].ToString()
                                            });
                                        }
                                    }
                                    break;

                                case EnumContactType.InDoor:
                                    // Indoor devices get door, camera and admin contacts from the
                                    // building's ancestry, and elevator contacts from the first
                                    // matching device row for each distinct MAC in system_elevator
                                    // within that ancestry.
                                    doorList = GetUpContactList_New(dr["BuildingIdent"].ToString(), EnumContactType.Door);
                                    cameraList = GetUpContactList_New(dr["BuildingIdent"].ToString(), EnumContactType.Camera);
                                    upList = GetUpContactList_New(dr["BuildingIdent"].ToString(), EnumContactType.Admin);//修正大門主機送訊息訪客機器不即時
                                    string ancestryIdent = "";
                                    // A failed ancestry lookup leaves only the elevator list
                                    // empty; the other lists are already built.
                                    try
                                    {
                                        ancestryIdent = SqlTools.ExecuteScalar("Select GetAncestryIdent(@BuildingIdent)", false, new MySqlParameter[] { new MySqlParameter("@BuildingIdent", dr["BuildingIdent"].ToString()) }).ToString();
                                    }
                                    catch (Exception ex)
                                    {
                                    }
                                    if (!string.IsNullOrEmpty(ancestryIdent))
                                    {
                                        // The ancestry string is placed directly inside IN (...);
                                        // each distinct MAC contributes at most one contact.
                                        using (var drE = SqlTools.ExecuteReader("Select DISTINCT MAC From system_elevator Where BuildingIdent IN (" + ancestryIdent + ")"))
                                        {
                                            while (drE.Read())
                                            {
                                                using (var drDoor = SqlTools.ExecuteReader("Select * From system_device_tree Where MAC=@MAC And BuildingIdent IN (" + ancestryIdent + ")", false, new MySqlParameter[] { new MySqlParameter("@MAC", drE["MAC"].ToString()) }))
                                                {
                                                    if (drDoor.Read())
                                                    {
                                                        elevatorList.Add(new ElevatorContact()
                                                        {
                                                            Index = drDoor["ReportGroup"].ToString(),
                                                            ID = drDoor["ID"].ToString(),
                                                            SubID = drDoor["SubID"].ToString(),
                                                            ModelID = drDoor["Code"].ToString(),
                                                            ModelSubID = drDoor["SubCode"].ToString()
                                                        });
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    break;

                                case EnumContactType.Emergency:
                                    upList = GetUpContactList_New(dr["BuildingIdent"].ToString(), EnumContactType.Admin);
                                    break;
                            }
                            // Remembered after the lists are built, so following rows with the
                            // same BuildingIdent reuse them.
                            prevBuildingIdent = dr["BuildingIdent"].ToString();
                        }
                        // Each call also starts its own send thread; only the serialized array
                        // comes back and is stored.
                        SendingContent.Add(setConfig2Device(dr["IP"].ToString(), EnumContactType.Admin, upList));
                        SendingContent.Add(setConfig2Device(dr["IP"].ToString(), EnumContactType.Door, doorList));
                        SendingContent.Add(setConfig2Device(dr["IP"].ToString(), EnumContactType.Camera, cameraList));
                        SendingContent.Add(setConfig2Device(dr["IP"].ToString(), EnumContactType.Emergency, emergencyList));
                        SendingContent.Add(setConfig2Device(dr["IP"].ToString(), EnumContactType.Elevator, elevatorList));
                        // ContactList keeps the five arrays in Admin, Door, Camera, Emergency,
                        // Elevator order joined by '@'.
                        SqlTools.ExecuteNonQuery("Update system_device_tree Set ContactList=@ContactList Where MAC=@MAC", false, new MySqlParameter[] { new MySqlParameter("@ContactList", string.Join("@", SendingContent)), new MySqlParameter("@MAC", dr["MAC"].ToString()) });
                    }
                }
            }
            catch (Exception e)
            {
                Service1.ConsoleLog(true, "ProcessContactList==>ex=" + e.Message);
            }
        }

        /// <summary>
        /// Serializes Content as a list of ElevatorContact for Elevator and of Contact for every
        /// other type (any other list type throws InvalidCastException), wraps it in a setConfig
        /// message named after the type, logs it and sends it on a new thread. Returns the bare
        /// array JSON at once, before the send finishes; send failures are dropped.
        /// </summary>
        private string setConfig2Device(string ip, EnumContactType Type, object Content)
        {
            string str = "";
            string configName = "";
            if (Type == EnumContactType.Elevator)
            {
                str = new MyJavaScriptSerializer().Serialize((List<ElevatorContact>)Content);
            }
            else
            {
                str = new MyJavaScriptSerializer().Serialize((List<Contact>)Content);
            }
            switch (Type)
            {
                case EnumContactType.Admin:
                    configName = "AdminContacts";
                    break;

                case EnumContactType.Door:
                    configName = "DoorContacts";
                    break;

                case EnumContactType.Camera:
                    configName = "CameraContacts";
                    break;

                case EnumContactType.Emergency:
                    configName = "EmergencyContacts";
                    break;

                case EnumContactType.Elevator:
                    configName = "ElevatorContacts";
                    break;
            }
            string SendContent = "{\"action\":\"setConfig\",\"data\":{\"configName\":\"" + configName + "\",\"content\":" + str + "}}";
            Service1.ConsoleLog(true, SendContent);
            new Thread(delegate ()
            {
                try
                {
                    Common.SendToDeviceByTCP(ip, SendContent, true, 53504);
                }
                catch (Exception ex)
                {
                }
            }).Start();
            return str;
        }

        /// <summary>
        /// Finds devices whose ID starts with the prefix taken from this device's belong-check
        /// list. "-1" entries and commas are removed and the rest padded with '%' to eight
        /// characters for LIKE: "1,2,-1,-1" gives "12%%%%%%", matching every ID that starts with
        /// "12". Camera ignores the code and selects devices whose IpTableNote starts with "rtsp:".
        /// </summary>
        private List<Contact> GetDownContactList(string ID, EnumContactType Type)
        {
            string idCondition = SqlTools.ExecuteScalar("Select list From system_device_belong_check Where DeviceID=@DeviceID", false, new MySqlParameter[] { new MySqlParameter("@DeviceID", ID) }).ToString();
            idCondition = idCondition.Replace("-1", "").Replace(",", "").PadRight(8, '%');

            List<Contact> list = new List<Contact>();
            string code = "";
            switch (Type)
            {
                case EnumContactType.Admin:
                    code = AdminCode;
                    break;

                case EnumContactType.Door:
                    code = DoorCode;
                    break;

                case EnumContactType.InDoor:
                    code = InDoorCode;
                    break;

                case EnumContactType.Camera:
                    code = CameraCode;
                    break;

                case EnumContactType.Emergency:
                    code = EmergencyCode;
                    break;
            }
            // An empty prefix or a type without a code yields an empty list.
            if (idCondition != "" && code != "")
            {
                string strCmd = "Select * From system_device_tree Where ID LIKE @ID AND Code IN (" + code + ") Order By Code,SubCode,ID ";
                if (Type == EnumContactType.Camera)
                {
                    strCmd = "Select * From system_device_tree Where ID LIKE @ID AND IpTableNote LIKE 'rtsp:%' Order By Code,SubCode,ID ";//只有lookout才有mac，DVR沒有
                }
                using (var dr = SqlTools.ExecuteReader(strCmd, false, new MySqlParameter[] { new MySqlParameter("@ID", idCondition) }))
                {
                    while (dr.Read())
                    {
                        string nickname = dr["NickName"].ToString();
                        if (nickname == "")
                        {
                            try
                            {
                                nickname = Building.ParseHouseID2DispName(dr["ID"].ToString());
                            }
                            catch
                            {
                            }
                        }
                        list.Add(new Contact()
                        {
                            Name = nickname,
                            ID = dr["ID"].ToString(),
                            SubID = dr["SubID"].ToString(),
                            ModelID = dr["Code"].ToString(),
                            ModelSubID = dr["SubCode"].ToString(),
                            IP = dr["IP"].ToString()
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Collects devices of the given type tied to any building in BuildingIdent's ancestry. The
        /// GetAncestryIdent result is placed directly inside IN (...), so it has to be a
        /// comma-separated value list; each matching belong-check row supplies a DeviceID that must
        /// equal a device's ID exactly. Camera matches on an "rtsp:" IpTableNote instead of the
        /// code. Any failure is swallowed and the contacts collected so far are returned.
        /// </summary>
        private List<Contact> GetUpContactList_New(string BuildingIdent, EnumContactType Type)
        {
            string str = SqlTools.ExecuteScalar("Select GetAncestryIdent(@BuildingIdent)", false, new MySqlParameter[] { new MySqlParameter("@BuildingIdent", BuildingIdent) }).ToString();

            List <Contact> list = new List<Contact>();
            try
            {
                using (var dr2 = SqlTools.ExecuteReader("Select DeviceID From system_device_belong_check where ident IN ("+ str + ")"))
                {
                    while (dr2.Read())
                    {
                        string code = "";
                        switch (Type)
                        {
                            case EnumContactType.Admin:
                                code = AdminCode;
                                break;

                            case EnumContactType.Door:
                                code = DoorCode;
                                break;

                            case EnumContactType.InDoor:
                                code = InDoorCode;
                                break;

                            case EnumContactType.Camera:
                                code = CameraCode;
                                break;

                            case EnumContactType.Emergency:
                                code = EmergencyCode;
                                break;
                        }

                        string idCondition = dr2["DeviceID"].ToString();
                        if (idCondition != "" && code != "")
                        {
                            string strCmd = "Select * From system_device_tree Where ID=@ID AND Code=@Code Order By Code,SubCode,ID ";
                            if (Type == EnumContactType.Camera)
                            {
                                strCmd = "Select * From system_device_tree Where ID=@ID AND IpTableNote LIKE 'rtsp:%' Order By Code,SubCode,ID ";//只有lookout才有mac，DVR沒有
                            }
                            using (var dr = SqlTools.ExecuteReader(strCmd, false, new MySqlParameter[] { new MySqlParameter("@ID", idCondition), new MySqlParameter("@Code", code) }))
                            {
                                while (dr.Read())
                                {
                                    string nickname = dr["NickName"].ToString();
                                    if (nickname == "")
                                    {
                                        try
                                        {
                                            nickname = Building.ParseHouseID2DispName(dr["ID"].ToString());
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    list.Add(new Contact()
                                    {
                                        Name = nickname,
                                        ID = dr["ID"].ToString(),
                                        SubID = dr["SubID"].ToString(),
                                        ModelID = dr["Code"].ToString(),
                                        ModelSubID = dr["SubCode"].ToString(),
                                        IP = dr["IP"].ToString()
                                    });
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }
            return list;
        }

        /// <summary>
        /// Builds parent IDs by removing one trailing character at a time and padding with '0' to
        /// eight: "1234" gives '12300000', '12000000', '10000000' and '00000000', then lists
        /// devices with those IDs and the type's code, or an "rtsp:" note for Camera. An empty ID
        /// makes Substring throw.
        /// </summary>
        private List<Contact> GetUpContactList(string ID, EnumContactType Type)
        {
            string idCondition = ID;
            string parents = "";
            do
            {
                idCondition = idCondition.Substring(0, idCondition.Length - 1);
                if (parents != "")
                {
                    parents += ",";
                }
                parents += "'" + idCondition.PadRight(8, '0') + "'";
            } while (idCondition != "");

            List<Contact> list = new List<Contact>();
            string code = "";
            switch (Type)
            {
                case EnumContactType.Admin:
                    code = AdminCode;
                    break;

                case EnumContactType.Door:
                    code = DoorCode;
                    break;

                case EnumContactType.InDoor:
                    code = InDoorCode;
                    break;

                case EnumContactType.Camera:
                    code = CameraCode;
                    break;

                case EnumContactType.Emergency:
                    code = EmergencyCode;
                    break;
            }
            if (parents != "" && code != "")
            {
                string strCmd = "Select * From system_device_tree Where ID IN (" + parents + ") AND Code IN (" + code + ") Order By Code,SubCode,ID ";
                if (Type == EnumContactType.Camera)
                {
                    strCmd = "Select * From system_device_tree Where ID IN (" + parents + ") AND IpTableNote LIKE 'rtsp:%' Order By Code,SubCode,ID ";//只有lookout才有mac，DVR沒有
                }
                using (var dr = SqlTools.ExecuteReader(strCmd))
                {
                    while (dr.Read())
                    {
                        string nickname = dr["NickName"].ToString();
                        if (nickname == "")
                        {
                            try
                            {
                                nickname = Building.ParseHouseID2DispName(dr["ID"].ToString());
                            }
                            catch
                            {
                            }
                        }
                        list.Add(new Contact()
                        {
                            Name = nickname,
                            ID = dr["ID"].ToString(),
                            SubID = dr["SubID"].ToString(),
                            ModelID = dr["Code"].ToString(),
                            ModelSubID = dr["SubCode"].ToString(),
                            IP = dr["IP"].ToString()
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Runs the four contact-list passes in the order InDoor, Door, Admin, Emergency unless one
        /// is already in progress; a call made while the flag is set only logs the finish message.
        /// </summary>
        public void vUpdateContactList2DeviceNEW()
        {
            try
            {
                if (!UpdateContactList2DeviceInProcessNEW)
                {
                    UpdateContactList2DeviceInProcessNEW = true;
                    Service1.ConsoleLog(true, "執行UpdateContactList2Device_NEW");
                    DoUpdateContactList2DeviceNEW(InDoorCode, EnumContactType.InDoor);
                    DoUpdateContactList2DeviceNEW(DoorCode, EnumContactType.Door);
                    DoUpdateContactList2DeviceNEW(AdminCode, EnumContactType.Admin);
                    DoUpdateContactList2DeviceNEW(EmergencyCode, EnumContactType.Emergency);
                    UpdateContactList2DeviceInProcessNEW = false;
                }
            }
            catch (Exception ex)
            {
                UpdateContactList2DeviceInProcessNEW = false;
            }
            Service1.ConsoleLog(true, "執行UpdateContactList2Device_NEW Finish!");
        }

        /// <summary>
        /// Same per-model loop as DoUpdateContactList2Device.
        /// </summary>
        public void DoUpdateContactList2DeviceNEW(string code, EnumContactType type)
        {
            foreach (string i in code.Split(','))
            {
                using (var dr = SqlTools.ExecuteReader("Select * From system_device_main Where Code=@Code", false, new MySqlParameter[] { new MySqlParameter("@Code", i) }))
                {
                    while (dr.Read())
                    {
                        ProcessContactList(dr["Code"].ToString(), dr["SubCode"].ToString(), type);
                    }
                }
            }
        }

        /// <summary>
        /// Same guarded sequence as vUpdateContactList2DeviceNEW, with its own flag and without the
        /// finish log.
        /// </summary>
        public override void UpdateContactList2Device()
        {
            try
            {
                if (!UpdateContactList2DeviceInProcess)
                {
                    UpdateContactList2DeviceInProcess = true;
                    Service1.ConsoleLog(true, "執行UpdateContactList2Device");
                    DoUpdateContactList2Device(InDoorCode, EnumContactType.InDoor);
                    DoUpdateContactList2Device(DoorCode, EnumContactType.Door);
                    DoUpdateContactList2Device(AdminCode, EnumContactType.Admin);
                    DoUpdateContactList2Device(EmergencyCode, EnumContactType.Emergency);
                    UpdateContactList2DeviceInProcess = false;
                }
            }
            catch (Exception ex)
            {
                UpdateContactList2DeviceInProcess = false;
            }
        }

        /// <summary>
        /// For every device with Code '220' or '260' that has a model row, builds fifteen area
        /// flags from its own AreaLabel and, unless its BuildingIdent is -2, the AreaLabels of
        /// every building in its ancestry, then sends them as MifareSetting on a new thread.
        /// Example: a device label "1,3" and a building label "3,15" set slots 1, 3 and 15, sent as
        /// ["1","0","1","0",...,"0","1"].
        /// </summary>
        public override void UpdateArea2Device()
        {
            using (var dr = SqlTools.ExecuteReader("Select A.* From system_device_tree A,system_device_main B Where A.Code=B.Code And A.SubCode=B.SubCode And A.Code IN ('220','260')"))
            {
                while (dr.Read())
                {
                    int[] MifareArea = new int[15];
                    foreach (string area in dr["AreaLabel"].ToString().Split(','))
                    {
                        if (area != "")
                        {
                            // Labels are 1-based; one outside 1-15 throws
                            // IndexOutOfRangeException, which is not caught here and ends the pass
                            // over the remaining devices.
                            MifareArea[Int32.Parse(area) - 1] = 1;
                        }
                    }
                    if (Int32.Parse(dr["BuildingIdent"].ToString()) != -2)
                    {
                        // The ancestry is looked up again by MAC, and its result is placed
                        // directly inside IN (...).
                        string ancestryIdent = SqlTools.ExecuteScalar("Select GetAncestryIdent(BuildingIdent) From system_device_tree Where MAC=@MAC And BuildingIdent<>-2", false, new MySqlParameter[] { new MySqlParameter("@MAC", dr["MAC"].ToString()) }).ToString();
                        if (!string.IsNullOrEmpty(ancestryIdent))
                        {
                            using (var dr1 = SqlTools.ExecuteReader("Select AreaLabel From system_building_tree Where Ident IN (" + ancestryIdent + ")"))
                            {
                                while (dr1.Read())
                                {
                                    foreach (string area in dr1["AreaLabel"].ToString().Split(','))
                                    {
                                        if (area != "")
                                        {
                                            MifareArea[Int32.Parse(area) - 1] = 1;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Flags are written as JSON strings, "0" or "1", not as numbers.
                    string command = "{\"action\":\"setConfig\",\"data\":{\"configName\":\"MifareSetting\",\"content\":{\"MifareArea\":[";
                    for (int i = 0; i < 15; i++)
                    {
                        if (i == 0)
                        {
                            command += "\"" + MifareArea[i] + "\"";
                        }
                        else
                        {
                            command += ",\"" + MifareArea[i] + "\"";
                        }
                    }
                    command += "]}}}";
                    Service1.ConsoleLog(true, "UpdateArea2Device==>" + command);
                    // Copied to a local so the thread keeps this row's IP; command is declared
                    // inside the loop, so each thread also gets its own text.
                    string ip = dr["IP"].ToString();
                    new Thread(delegate ()
                    {
                        try
                        {
                            Common.SendToDeviceByTCP(ip, command, true, 53504);
                        }
                        catch (Exception ex)
                        {
                        }
                    }).Start();
                }
            }
        }
    }
}
