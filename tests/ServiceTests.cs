/*
 * Runs the service through the stubs/start script in a throwaway work folder, sends it real
 * snmptrap calls and raw UDP packets, and checks its daily log and the alarms.jsonl file that the
 * openaccess.py stub writes. Service wraps one run: its constructor clears the log, starts the
 * script and waits for the trap port line, and Dispose stops the script and deletes the folder.
 * Tests run one at a time because every run shares UDP port 1162 and the same log file. The last
 * two tests call RenneVex statics inside the test process itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenneVex.Tests
{
    // RenneVex as stubs/start runs it, with its stand-ins on their default ports and a work folder of its own.
    sealed class Service : IDisposable
    {
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// A new GUID-named folder for each instance keeps one run's alarms and start output apart
        /// from another's.
        /// </summary>
        public readonly string Work = Path.Combine(Path.GetTempPath(), "rennevex-" + Guid.NewGuid().ToString("N"));
        private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RenneVex.exe");
        /// <summary>
        /// This is fixed once when the class loads, as the file named after the date at that
        /// moment.
        /// </summary>
        public static readonly string LogFile = Path.GetDirectoryName(Exe) + "Log/" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
        private readonly Process start;

        public Service(params string[] environment)
        {
            // Deleting the old log makes the waits and asserts below see only this run's lines.
            if (File.Exists(LogFile))
                File.Delete(LogFile);
            // bash gets Root as $0 and execs the script, so the started process is the script
            // itself and Stop's kill reaches it. Its stdout and stderr go to start.out in the work
            // folder.
            ProcessStartInfo info = new ProcessStartInfo("bash", "-c 'exec \"$0\"/stubs/start >\"$WORK\"/start.out 2>&1' " + Root);
            info.UseShellExecute = false;
            Directory.CreateDirectory(Work);
            info.EnvironmentVariables["WORK"] = Work;
            info.EnvironmentVariables["EXE"] = Exe;
            foreach (string pair in environment)
                info.EnvironmentVariables[pair.Split('=')[0]] = pair.Substring(pair.IndexOf('=') + 1);
            start = Process.Start(info);
            // Start-up counts as done once the log shows gTrapPort, after at most 60 seconds; on a
            // timeout it goes on anyway and the test's asserts fail instead.
            WaitFor(() => Log.Contains("gTrapPort: "), 60);
        }

        public string Log { get { return File.Exists(LogFile) ? File.ReadAllText(LogFile) : ""; } }

        public bool Running { get { return !start.HasExited; } }

        public List<string> Alarms
        {
            get
            {
                string file = Path.Combine(Work, "alarms.jsonl");
                // Each line of the file is one JSON alarm; only its Description is kept, in file
                // order, and a missing file gives an empty list.
                return File.Exists(file) ? File.ReadAllLines(file).Select(l => (string)JObject.Parse(l)["Description"]).ToList() : new List<string>();
            }
        }

        /// <summary>
        /// The kernel's UDP table writes local ports in hex, so ":048A " is port 1162, and the
        /// colon and space keep it from matching a longer number.
        /// </summary>
        public static bool TrapPortBound { get { return File.ReadAllText("/proc/net/udp").Contains(":048A "); } }

        public static void WaitFor(Func<bool> done, int seconds)
        {
            // Polls every 100 ms, up to seconds × 10 times, and returns quietly on timeout, so
            // callers must assert afterwards.
            for (int i = 0; i < seconds * 10 && !done(); i++)
                Thread.Sleep(100);
        }

        public static void Run(string file, string arguments)
        {
            using (Process p = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
                p.WaitForExit();
        }

        public static void TrapV3(string user, string password, string text)
        {
            // Sends an authPriv v3 trap that uses one password for both the MD5 and DES keys; the
            // empty "" uptime lets snmptrap fill in its own. The text goes inside quotes without
            // escaping, so it must not contain a double quote.
            Run("snmptrap", "-v 3 -l authPriv -u " + user + " -a MD5 -A " + password + " -x DES -X " + password +
                " 127.0.0.1:1162 \"\" 1.3.6.1.4.1.8072.2.3.0.1 1.3.6.1.4.1.8072.2.3.2.1 s \"" + text + "\"");
        }

        public void Stop()
        {
            // Killing only while the process still runs lets Dispose call Stop again after a test
            // has already stopped it, and the wait ends after 60 seconds.
            if (!start.HasExited)
                Run("kill", start.Id.ToString());
            start.WaitForExit(60000);
        }

        public void Dispose()
        {
            Stop();
            Directory.Delete(Work, true);
        }

        private static string FindRoot(string dir)
        {
            // Walks up through parent folders until one holds stubs/start; TrimEnd lets
            // GetDirectoryName step up from a path with a trailing slash. Reaching the filesystem
            // root without a match ends in an exception.
            return File.Exists(Path.Combine(dir, "stubs", "start")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
        }
    }

    public class ServiceTests
    {
        [Fact]
        public void StartReadsSettingsSignsInAndBindsTrapPort()
        {
            using (Service service = new Service())
            {
                Assert.Contains("MySQL: 127.0.0.1,14330, 14330, SQL Server Authentication", service.Log);
                Assert.Contains("Log in SUCCESS", service.Log);
                Assert.Contains("gTrapPort: 1162", service.Log);
                // Binding may come after the gTrapPort log line, so the test polls the UDP table
                // before asserting.
                Service.WaitFor(() => Service.TrapPortBound, 10);
                Assert.True(Service.TrapPortBound);
            }
        }

        [Fact]
        public void WrongDatabasePasswordOrMissingMSSqlCfgIsLoggedAndServiceStaysUp()
        {
            using (Service service = new Service("SETTINGS_SQL_PASSWORD=wrong-password"))
            {
                // A wrong database password is logged as Ex1018 followed by the server's login
                // error, and the process must still be running afterwards.
                Assert.Contains("Ex1018Login failed for user 'sa'.", service.Log);
                Assert.True(service.Running);
            }
            using (Service service = new Service("NO_MSSQLCFG=1"))
            {
                // Without the settings file, the logged values show an empty server and the ports
                // 1433 and 3306.
                Assert.Contains("MySQL: , 1433, 3306", service.Log);
                Assert.Contains("Ex1018", service.Log);
                Assert.True(service.Running);
            }
        }

        [Fact]
        public void StopRunsOnStop()
        {
            using (Service service = new Service())
            {
                // The log is read only after the process has exited, so the stop message must be
                // written while the process shuts down after kill.
                service.Stop();
                Assert.Contains("StopListenTrap, StopTrapToEvent!", service.Log);
            }
        }

        [Fact]
        public void WrongOperatorPasswordLogsLoginFail()
        {
            using (Service service = new Service("SETTINGS_OPERATOR_PASSWORD=wrong-password"))
            {
                // A rejected password makes sign-in return the HTTP code and body, which appear
                // right after "Log in FAIL".
                Assert.Contains("Log in FAIL401", service.Log);
            }
        }

        [Fact]
        public void TrapsFromConfiguredUsersBecomeAlarmsInOrder()
        {
            using (Service service = new Service())
            {
                Service.TrapV3("alice", "password1", "door forced");
                Service.TrapV3("bob", "password2", "window open");
                Service.WaitFor(() => service.Alarms.Count >= 2, 20);
                // Splitting on '\n' puts the trap text at index 2, after a first line starting
                // with the sender's IP and a second holding the trap OID.
                Assert.Equal(new[] { "door forced", "window open" }, service.Alarms.Select(a => a.Split('\n')[2].TrimEnd('\r')));
                Assert.StartsWith("127.0.0.1: ", service.Alarms[0]);
                Assert.EndsWith("\r\n1.3.6.1.4.1.8072.2.3.0.1\r\ndoor forced\r\n", service.Alarms[0]);
            }
        }

        [Fact]
        public void UnknownUserWrongPasswordV2cAndTruncatedTrapsRaiseNoAlarm()
        {
            using (Service service = new Service())
            using (UdpClient udp = new UdpClient())
            {
                // Each of these must be dropped: an unconfigured user, a wrong key, a v2c
                // community trap, a SEQUENCE declaring 3 bytes with only 1 present, and a
                // version-3 message whose header is an empty SEQUENCE.
                Service.TrapV3("carol", "password3", "unknown user");
                Service.TrapV3("alice", "password2", "wrong password");
                Service.Run("snmptrap", "-v 2c -c public 127.0.0.1:1162 \"\" 1.3.6.1.4.1.8072.2.3.0.1 1.3.6.1.4.1.8072.2.3.2.1 s v2c");
                udp.Send(new byte[] { 0x30, 0x03, 0x02 }, 3, "127.0.0.1", 1162);
                udp.Send(new byte[] { 0x30, 0x05, 0x02, 0x01, 0x03, 0x30, 0x00 }, 7, "127.0.0.1", 1162);
                // The valid marker trap is sent last; waiting for it and then one more second
                // gives the earlier packets time to show up before the exact-list assert.
                Service.TrapV3("alice", "password1", "marker");
                Service.WaitFor(() => service.Alarms.Count >= 1, 20);
                Thread.Sleep(1000);
                Assert.Equal(new[] { "marker" }, service.Alarms.Select(a => a.Split('\n')[2].TrimEnd('\r')));
            }
        }

        [Fact]
        public void AlarmAfterOnGuardRestartSignsInAgain()
        {
            using (Service service = new Service())
            {
                // The OnGuard stub is replaced by a fresh one with the same credentials and alarms
                // file, so the service's next alarm is refused with 401. The service must then
                // sign in again, which shows in the log as Ex1019401.
                Service.Run("pkill", "-f openaccess.py");
                Process onGuard = Process.Start(new ProcessStartInfo("python3", Service.Root + "/stubs/openaccess.py --user admin --password OnGuard-1 --directory id-1 --alarms " + service.Work + "/alarms.jsonl") { UseShellExecute = false });
                try
                {
                    // This gives the new stub a second to start listening before the trap is sent.
                    Thread.Sleep(1000);
                    Service.TrapV3("alice", "password1", "after restart");
                    Service.WaitFor(() => service.Alarms.Count >= 1, 20);
                    Assert.Contains("after restart", service.Alarms.Single());
                    Assert.Contains("Ex1019401", service.Log);
                }
                finally
                {
                    // The stub this test started is killed even when an assert fails, since
                    // Dispose only stops the start script's process.
                    onGuard.Kill();
                }
            }
        }

        [Fact]
        public void LinesLoggedFromSeveralThreadsAtOnceAreAllWritten()
        {
            string mark = Guid.NewGuid().ToString("N");
            // This runs in the test process: 400 concurrent WritLog calls carry a unique mark, and
            // each one must land as its own line in the log.
            Parallel.For(0, 400, i => RenneVex.WritLog(mark + " " + i));
            Assert.Equal(400, File.ReadAllLines(Service.LogFile).Count(l => l.Contains(mark)));
        }

        [Fact]
        public void TrapListsTakeTurnsAtTotalCount()
        {
            // AddEventMsg is private, so it is reached through reflection.
            MethodInfo addEventMsg = typeof(RenneVex).GetMethod("AddEventMsg", BindingFlags.NonPublic | BindingFlags.Instance);
            // With gTotalCnt at 2, the first two messages fill gTrapMsgList, the next two go to
            // gTrapMsgListSe, and gTrapMsgLisStep ends at 1. These statics stay set for any later
            // code in the same process.
            RenneVex.gTotalCnt = 2;
            RenneVex service = new RenneVex();
            foreach (string message in new[] { "1", "2", "3", "4" })
                addEventMsg.Invoke(service, new object[] { "time", "10.0.0.1", message });
            Assert.Equal(new[] { "1", "2" }, RenneVex.gTrapMsgList.Select(t => t.Message));
            Assert.Equal(new[] { "3", "4" }, RenneVex.gTrapMsgListSe.Select(t => t.Message));
            Assert.Equal(1, RenneVex.gTrapMsgLisStep);
        }
    }
}
