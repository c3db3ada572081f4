using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Xunit;

namespace CMSWinService.Tests
{
    public class ServiceTests : CmsTest
    {
        private static void Call(ServiceBase service, string method, params object[] args)
        {
            typeof(ServiceBase).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
        }

        [Fact]
        public void StartRunsTheScheduleAndStopEndsIt()
        {
            Sql("Insert Into system_setting (Name, Value) Values ('IOTID', 'IOT-42')");
            var service = new Service1();
            Call(service, "OnStart", new object[] { new string[0] });
            Assert.True(Service1.ServiceRunning);
            WaitFor(Start, "UDP", "\"uploadCardLog\"");
            WaitFor(Start, "UDP", "\"downloadBlackList\"");
            WaitFor(Start, "UDP", "\"CMS-Time\"");
            WaitFor(Start, "UDP", "\"onlineCheck\"");
            // Stopping aborts a request to the CMS web page that is under way, and it keeps its
            // connection from the requests of the tests after this one.
            WaitFor(Start, "UDP", "\"CMS-Address\"");
            WaitFor(Start, "UDP", "\"IOT-Address\"");

            Call(service, "OnStop");
            Assert.False(Service1.ServiceRunning);
            Thread.Sleep(2000);
        }

        [Fact]
        public void InstallUtilInstallsAndUninstalls()
        {
            foreach (var run in new[] { new[] { "", "OnCommitted" }, new[] { "/u ", "OnAfterUninstall" } })
            {
                var info = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe " + run[0] + "CMSWinService.exe")
                {
                    WorkingDirectory = System.AppDomain.CurrentDomain.BaseDirectory,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var process = Process.Start(info))
                {
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    Assert.True(process.ExitCode == 0, output + process.StandardError.ReadToEnd());
                    Assert.Contains(run[1], output);
                }
            }
        }

        [Fact]
        public void EachLogLineStandsOnItsOwnLine()
        {
            var log = new System.IO.StringWriter();
            var console = System.Console.Out;
            System.Console.SetOut(log);
            Service1.ConsoleLog(true, "first");
            Service1.ConsoleLog(true, "second");
            System.Console.SetOut(console);
            string[] lines = log.ToString().Split(new[] { System.Environment.NewLine }, System.StringSplitOptions.None);
            Assert.EndsWith("first", lines[0]);
            Assert.EndsWith("second", lines[1]);
        }

        [Fact]
        public void WriteDebugLogKeepsAMonthOfRows()
        {
            Sql("Insert Into system_debug_log (LogTime, LogInfo) Values (DATE_SUB(NOW(), INTERVAL 40 DAY), 'old')");
            Common.WriteDebugLog("card reader 3 restarted");
            Assert.Equal("card reader 3 restarted", Scalar("Select Group_Concat(LogInfo) From system_debug_log"));
        }
    }
}
