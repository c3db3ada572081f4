using Devices;
using System;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CMSWinService.Tests
{
    /// <summary>
    /// Each test begins with the settings of App.config, empty tables and the stand-ins listening:
    /// devices at Device1 and Device2, the eHome gateway at Gateway, the CMS web page at the
    /// CMSWebLocation's port on CMS_IP, and a listener on the devices' UDP port.
    /// </summary>
    public abstract class CmsTest : IDisposable
    {
        protected const string Device1 = "127.0.0.11";
        protected const string Device2 = "127.0.0.12";
        protected const string Gateway = "127.0.0.20";

        private static readonly string[] Tables =
        {
            "system_device_tree", "system_device_main", "system_device_online", "system_device_belong_check",
            "system_device_alarm_log", "system_building_tree", "system_elevator", "system_id_rule", "system_setting",
            "system_user", "system_debug_log", "card_setting", "message_marquee", "message_marquee_receiver",
            "ehome_gateway", "ehome_device", "ehome_scene", "ehome_scene_device", "mobile_list"
        };
        private static bool standInsStarted;

        protected readonly int Start;
        protected Schedule4IP Schedule;

        protected CmsTest()
        {
            Service1.ReadSettings();
            // Tables also serves as the lock that guards standInsStarted.
            lock (Tables)
            {
                if (!standInsStarted)
                {
                    // Takes the port of the first sender, which ReadSettings built from
                    // DeviceUdpPort.
                    StandIn.ListenUdp(Service1.Broadcaster[0].Port);
                    StandIn.ServeWeb(Service1.CMS_IP[0] + ":" + new Uri(Service1.CMSWebLocation).Port);
                    StandIn.ServeGateway(Gateway);
                    StandIn.ServeDevice(Device1);
                    StandIn.ServeDevice(Device2);
                    standInsStarted = true;
                }
            }
            foreach (string table in Tables)
            {
                Sql("Delete From " + table);
            }
            // Tests look only at lines printed after this mark, so output from earlier tests
            // cannot satisfy them.
            Start = Mark();
        }

        protected static void Sql(string sql)
        {
            SqlTools.ExecuteNonQuery(sql);
        }

        protected static string Scalar(string sql)
        {
            // A query that returns no row gives null and throws here, so every query passed in
            // must return a row.
            return SqlTools.ExecuteScalar(sql).ToString();
        }

        protected static int Mark()
        {
            lock (StandIn.Lines)
            {
                return StandIn.Lines.Count;
            }
        }

        protected static string[] LinesSince(int from)
        {
            lock (StandIn.Lines)
            {
                return StandIn.Lines.Skip(from).ToArray();
            }
        }

        protected void StartSchedule()
        {
            Service1.ServiceRunning = true;
            // Does what OnStart does, except for ReadSettings, which the constructor has already
            // run.
            Schedule = new Schedule4IP();
            Schedule.Start();
        }

        /// <summary>
        /// The first line the stand-ins printed from the mark on that holds every part.
        /// </summary>
        protected static string WaitFor(int from, params string[] parts)
        {
            return WaitFor(from, 20, parts);
        }

        protected static string WaitFor(int from, int seconds, params string[] parts)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            {
                lock (StandIn.Lines)
                {
                    // A line matches only if it contains every part as a substring, and each poll
                    // searches again from the mark.
                    string line = StandIn.Lines.Skip(from).FirstOrDefault(l => parts.All(l.Contains));
                    if (line != null)
                    {
                        return line;
                    }
                }
            }
            // Reached once the time has passed; with zero seconds the loop never runs and this
            // throws at once.
            throw new Xunit.Sdk.XunitException("The stand-ins printed no line with " + string.Join(" and ", parts));
        }

        /// <summary>
        /// Waits until the query gives the expected value.
        /// </summary>
        protected static void WaitForValue(string expected, string sql, int seconds = 20)
        {
            string value = null;
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end && value != expected; Thread.Sleep(200))
            {
                value = Scalar(sql);
            }
            // Fails with the last value read, which is null when seconds is zero or less.
            Assert.Equal(expected, value);
        }

        public virtual void Dispose()
        {
            if (Schedule != null)
            {
                // Only when StartSchedule has run, so tests that never start the schedule skip the
                // two-second wait.
                Service1.ServiceRunning = false;
                Schedule.Stop();
                // Broadcasts under way end before the next test.
                Thread.Sleep(2000);
            }
        }
    }
}
