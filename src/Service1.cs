/*
 * Runs as a Windows service. OnStart fills the static settings from appSettings, sets
 * ServiceRunning and starts a Schedule4IP; OnStop clears the flag and stops that schedule. The
 * settings are public static fields, so every caller in the process shares them, and they hold
 * values only after ReadSettings has run, which tests also call directly. The other static methods
 * work on the CMS database through SqlTools, each statement on its own connection. DoCheckIPTable
 * walks every device MAC and reassigns its building through DoDeviceBelongCheck.
 */
using CMSWinService.UDPTools;
using GigaTech.CMS.Kernel.ExtensionMethod;
using MySql.Data.MySqlClient;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.ServiceProcess;

namespace CMSWinService
{
    /// <summary>
    /// The service: runs Schedule4IP from OnStart to OnStop and holds the settings it reads.
    /// </summary>
    public class Service1 : ServiceBase
    {
        public static bool ServiceRunning;
        public static bool IsCMSMode;
        public static string GetCardLogInterval;
        public static string SendSpecialListInterval;
        public static string SendCardKeyInterval;
        public static string CMSTimeThreadInterval;
        public static string CMSLocationThreadInterval;
        public static string DeviceOnlineCheckInterval;
        public static string MarqueeThreadInterval;
        public static string SingleMode;
        public static string CMSWebLocation;
        public static string CMSVersion;
        public static string SYSTEM_GUID;
        public static string BroadcastIP;
        public static string MqttBroker;
        public static string CardKeyMask;
        public static string[] CMS_IP;
        public static string[] SubnetMask;
        public static string[] AlarmDesc;
        public static List<string> CMS_BroadcastIP;
        public static List<UdpSocketSender> Broadcaster;
        /// <summary>
        /// Created when the class loads rather than in ReadSettings, so it exists before the
        /// service starts and keeps its entries when ReadSettings runs again.
        /// </summary>
        public static Dictionary<string, string> ProcessingScene = new Dictionary<string, string>();

        private Schedule4IP schedule;

        public Service1()
        {
            ServiceName = "CMSWinService";
        }

        protected override void OnStart(string[] args)
        {
            // Settings come first so the static fields are filled before Schedule4IP starts. A
            // missing CMS_IP, SubnetMask or AlarmDesc key, or an IsCMSMode that is not True or
            // False, throws here and the service does not start.
            ReadSettings();
            ServiceRunning = true;
            schedule = new Schedule4IP();
            schedule.Start();
        }

        protected override void OnStop()
        {
            ServiceRunning = false;
            schedule.Stop();
        }

        /// <summary>
        /// Reads appSettings; each broadcast address follows from a CMS_IP and the SubnetMask at
        /// the same place, and gets one sender on the devices' UDP port.
        /// </summary>
        internal static void ReadSettings()
        {
            var settings = ConfigurationManager.AppSettings;
            IsCMSMode = bool.Parse(settings["IsCMSMode"]);
            GetCardLogInterval = settings["GetCardLogInterval"];
            SendSpecialListInterval = settings["SendSpecialListInterval"];
            SendCardKeyInterval = settings["SendCardKeyInterval"];
            CMSTimeThreadInterval = settings["CMSTimeThreadInterval"];
            CMSLocationThreadInterval = settings["CMSLocationThreadInterval"];
            DeviceOnlineCheckInterval = settings["DeviceOnlineCheckInterval"];
            MarqueeThreadInterval = settings["MarqueeThreadInterval"];
            SingleMode = settings["SingleMode"];
            CMSWebLocation = settings["CMSWebLocation"];
            CMSVersion = settings["CMSVersion"];
            SYSTEM_GUID = settings["SYSTEM_GUID"];
            BroadcastIP = settings["BroadcastIP"];
            MqttBroker = settings["MqttBroker"];
            CardKeyMask = settings["CardKeyMask"];
            CMS_IP = settings["CMS_IP"].Split(',');
            SubnetMask = settings["SubnetMask"].Split(',');
            AlarmDesc = settings["AlarmDesc"].Split(',');
            CMS_BroadcastIP = CMS_IP.Select((ip, i) => IPAddress.Parse(ip).GetBroadcastAddress(IPAddress.Parse(SubnetMask[i])).ToString()).ToList();
            int devicePort = int.Parse(settings["DeviceUdpPort"]);
            // One sender for each broadcast address, in the same order as CMS_IP, all on
            // DeviceUdpPort.
            Broadcaster = CMS_BroadcastIP.Select(ip => new UdpSocketSender(ip, devicePort)).ToList();
        }

        public static void ConsoleLog(bool newLine, string msg)
        {
            Common.ConsoleLog(newLine, msg);
        }

        /// <summary>
        /// system_setting's Value for the name, else the default.
        /// </summary>
        public static string getSetting(string name, string defaultValue)
        {
            object value = SqlTools.ExecuteScalar("Select Value From system_setting Where Name=@Name", false, new MySqlParameter[] { new MySqlParameter("@Name", name) });
            // No matching row gives null and so the default, but a row whose Value is NULL comes
            // back as DBNull, whose ToString is an empty string.
            return value == null ? defaultValue : value.ToString();
        }

        /// <summary>
        /// Places the device in the building: the Ident of the system_device_belong_check row for
        /// its ID, else -2 (unassigned).
        /// </summary>
        public static void DoDeviceBelongCheck(string MAC)
        {
            // Updates every tree row with this MAC in one statement. Limit 1 keeps one Ident when
            // several belong_check rows name the device, with no order chosen, and IFNULL turns no
            // row into -2.
            SqlTools.ExecuteNonQuery("Update system_device_tree Set BuildingIdent=IFNULL((Select Ident From system_device_belong_check Where DeviceID=system_device_tree.ID Limit 1),-2) Where MAC=@MAC", false, new MySqlParameter[] { new MySqlParameter("@MAC", MAC) });
        }

        public static void DoCheckIPTable(bool showLog)
        {
            // The reader holds its connection open for the whole loop, while each
            // DoDeviceBelongCheck opens a second connection of its own.
            using (var dr = SqlTools.ExecuteReader("Select MAC From system_device_tree"))
            {
                while (dr.Read())
                {
                    if (showLog)
                    {
                        ConsoleLog(true, "DoCheckIPTable@" + dr["MAC"]);
                    }
                    DoDeviceBelongCheck(dr["MAC"].ToString());
                }
            }
        }
    }
}
