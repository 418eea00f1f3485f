/*
 * Integration tests that run the real service exe under Mono, either through mono-service or
 * through the command-reading host in stubs/, with a throwaway directory per test holding that
 * test's registry, event log store and renamed copies of the test command. Each test writes
 * registry values, starts a host process whose environment points at that directory, waits for it
 * to exit, and then loads the event log entries back into `entries` to assert on them. Entries are
 * matched by message text, and most lookups also require that text to occur exactly once, so
 * "launched once" is checked by the lookup itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace RdaSessionManager.Tests
{
    // Each test runs the service as Program creates it, under mono-service or the service control
    // manager stand-in of stubs/, with a registry, an event log and a command of its own, and reads
    // the event log entries that the service wrote.
    public class RdaSessionManagerTests : IDisposable
    {
        /// <summary>
        /// Name passed in "user" commands; summaries expect it as MachineName\nobody.
        /// </summary>
        const string ConsoleUser = "nobody";
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// For example "rda-" followed by 32 hex digits; everything a test writes or starts lives
        /// under this path, so Dispose can find and remove it all.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rda-" + Guid.NewGuid().ToString("N"))).FullName;
        readonly string name;
        readonly string command;
        List<EventLogEntry> entries = new List<EventLogEntry>();

        public RdaSessionManagerTests()
        {
            // Substring(4, 8) skips "rda-" and keeps the first 8 hex digits, e.g. "rda-0123abcd…"
            // gives "Rda0123abcd", which becomes the copied command's file and process name.
            name = "Rda" + Path.GetFileName(dir).Substring(4, 8);
            command = Command(name);
        }

        public void Dispose()
        {
            // Kills every process whose command line contains the test directory (copied commands,
            // a mono-service using a lock file there) before the directory is deleted.
            Process.Start("pkill", "-KILL -f " + dir).WaitForExit();
            Directory.Delete(dir, true);
        }

        // A copy of the test command under a name of this test's own, so that no other test's instances count
        string Command(string fileName)
        {
            string path = Path.Combine(dir, fileName);
            File.Copy(Path.Combine(Bin, "RdaTestCommand"), path);
            return path;
        }

        // Writes HKLM\SOFTWARE\BelmeLin\RDA\RDA Session Manager as Mono keeps it: names and values, in pairs
        void Configure(params object[] values)
        {
            // Mono's file registry lower-cases key names under a LocalMachine folder of
            // MONO_REGISTRY_PATH.
            string key = Path.Combine(dir, "registry", "LocalMachine", "software", "belmelin", "rda", "rda session manager");
            StringBuilder xml = new StringBuilder("<values>");
            // Values must come in name/value pairs; an odd count throws at values[i + 1].
            // Configure("A", "x", "B", 10) writes A as type string and B as type int.
            for (int i = 0; i < values.Length; i += 2)
            {
                xml.AppendFormat("<value name=\"{0}\" type=\"{1}\">{2}</value>", values[i], values[i + 1] is int ? "int" : "string", values[i + 1]);
            }
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), xml + "</values>");
        }

        /// <summary>
        /// The working directory is Bin, so the relative exe names passed by callers resolve there;
        /// standard input is redirected so Control can feed commands.
        /// </summary>
        Process Host(string program, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments) { WorkingDirectory = Bin, UseShellExecute = false, RedirectStandardInput = true };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(dir, "events");
            // Every host starts with no console user; only a later "user NAME" command sets one.
            start.EnvironmentVariables.Remove("WTS_CONSOLE_USER");
            return Process.Start(start);
        }

        // Runs the service under the service control manager stand-in, which reads these commands
        void Control(params string[] commands)
        {
            using (Process host = Host("mono", "ServiceControlManager.exe RdaSessionManager.exe"))
            {
                // With no commands a single empty line is written, which the host skips, so
                // Control() only loads the service and lets its startup log.
                host.StandardInput.Write(string.Join("\n", commands) + "\n");
                // Closing input ends the host's read loop, so WaitForExit returns.
                host.StandardInput.Close();
                host.WaitForExit();
            }
            ReadEntries();
        }

        void ReadEntries()
        {
            // Points this test process's EventLog at the same local store the host wrote to before
            // reading it.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(dir, "events"));
            entries = new EventLog("RDA Session Manager").Entries.Cast<EventLogEntry>().ToList();
        }

        EventLogEntry Entry(string text)
        {
            // Fails unless exactly one entry contains the text, so callers also assert uniqueness.
            return Assert.Single(entries, e => e.Message.Contains(text));
        }

        // The process id of the one launch with these arguments
        int Launched(bool secureDesktop, string arguments)
        {
            // bool prints as "True" or "False", e.g. "ExecuteCommand(False /tmp/rda-…/Rda0123abcd)
            // returned ".
            string launch = Entry("ExecuteCommand(" + secureDesktop + " " + arguments + ") returned ").Message;
            // Only a non-negative id matches \d+; for a logged -1 the group is empty and int.Parse
            // throws.
            return int.Parse(Regex.Match(launch, @"returned (\d+)").Groups[1].Value);
        }

        static string Summary(int pid, string userName)
        {
            // Builds a regex, not plain text: \s+ allows any spacing between fields and the
            // escaped name keeps its backslash literal, e.g. "NT AUTHORITY\SYSTEM" becomes NT
            // AUTHORITY\\SYSTEM. The \s+ after the pid also stops pid 4 from matching "PID: 42".
            return @"PID: " + pid + @"\s+Session: 0\s+User Name: " + Regex.Escape(userName);
        }

        [Fact]
        public void StartWithoutConsoleUserNeedsLicenceAcceptanceAndStopWritesOnStop()
        {
            Configure("SecureDesktopCommand", command);
            // The lock file sits in the test directory, so Dispose's pkill still matches this
            // mono-service if the test fails early.
            using (Process service = Host("mono-service", "--debug -l:" + Path.Combine(dir, "lock") + " RdaSessionManager.exe"))
            {
                // Polls at most 100 times at 200 ms, about 20 seconds, until the third entry's
                // file exists.
                for (int i = 0; i < 100 && !File.Exists(Path.Combine(dir, "events", "RDA Session Manager", "3.log")); i++)
                {
                    Thread.Sleep(200);
                }
                // SIGTERM makes mono-service stop the service, which produces the fourth entry,
                // "OnStop".
                Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                service.WaitForExit();
            }
            ReadEntries();
            Assert.StartsWith("Initializing...", entries[0].Message);
            Assert.StartsWith("OnStart (Secure Desktop) - Session ID: 0 User Token: 0", entries[1].Message);
            Assert.Equal(EventLogEntryType.Error, entries[2].EntryType);
            Assert.Equal("EULA has not been accepted. SecureDesktopCommand was not executed.", entries[2].Message);
            Assert.Equal("OnStop", entries[3].Message);
            Assert.Equal(4, entries.Count);
            // No process carries this test's command name, so the refused command never ran.
            Assert.Empty(Process.GetProcessesByName(name));
        }

        [Fact]
        public void InitializingShowsRegistryValuesWithUserAndOptionsFallingBackToSecureCommand()
        {
            // 10, 20 and 30 are ints and are written with type "int"; the command path is a
            // string.
            Configure("SecureDesktopCommand", command, "SecureDesktopDelayInMilliseconds", 10,
                      "UserDesktopDelayInMilliseconds", 20, "OptionsDesktopDelayInMilliseconds", 30);
            Control();
            string loaded = Entry("Initializing...").Message;
            Assert.Contains("SecureDesktopCommand - " + command + " (" + name + ")", loaded);
            Assert.Contains("UserDesktopCommand - " + command + " (" + name + ")", loaded);
            // No user or options command is configured, so both fall back to the secure command,
            // and the options one gains " /OptionsDesktop".
            Assert.Contains("OptionsDesktopCommand - " + command + " /OptionsDesktop (" + name + ")", loaded);
            Assert.Contains("SecureDesktopDelayInMilliseconds: 10", loaded);
            Assert.Contains("UserDesktopDelayInMilliseconds: 20", loaded);
            Assert.Contains("OptionsDesktopDelayInMilliseconds: 30", loaded);
            Assert.DoesNotContain(entries, e => e.Message.StartsWith("File does not exist"));
        }

        [Fact]
        public void MissingCommandIsReportedAndItsLaunchFailsWithoutStoppingTheService()
        {
            string missing = Path.Combine(dir, "Missing");
            Configure("SecureDesktopCommand", command, "OptionsDesktopCommand", missing);
            // Control code 248 starts the options command; the stop afterwards shows the failed
            // launch left the service running.
            Control("control 248", "stop");
            Assert.Equal(EventLogEntryType.Error, Entry("File does not exist - " + missing).EntryType);
            Assert.Equal(EventLogEntryType.Error, Entry("ExecuteCommand(True " + missing + " /OptionsDesktop) returned -1").EntryType);
            Assert.Equal("OnStop", entries.Last().Message);
        }

        [Fact]
        public void StartWithConsoleUserRunsCommandAsThatUserOnce()
        {
            Configure("SecureDesktopCommand", command);
            // The user is set before start, so OnStart takes the user-desktop path; control 249
            // then asks for a second launch, which is refused with a warning.
            Control("user " + ConsoleUser, "start", "control 249");
            Entry("OnStart (User Desktop) - Session ID: 0");
            int pid = Launched(false, command);
            Assert.Matches(Summary(pid, Environment.MachineName + @"\" + ConsoleUser), entries.Last().Message);
            Assert.Equal(EventLogEntryType.Warning, Entry("detected PID: " + pid + " already running in the current session under a non-SYSTEM account").EntryType);
        }

        [Fact]
        public void SessionLockStartsCommandOnSecureDesktopAsSystemOnce()
        {
            Configure("SecureDesktopCommand", command);
            // The second lock finds the first instance still running and only warns.
            Control("session SessionLock", "session SessionLock");
            int pid = Launched(true, command);
            Assert.Matches(Summary(pid, @"NT AUTHORITY\SYSTEM"), entries.Last().Message);
            Assert.Equal(EventLogEntryType.Warning, Entry("detected PID: " + pid + " already running in the current session under the SYSTEM account").EntryType);
        }

        [Fact]
        public void SessionLogonStartsUserCommandAndLogoffSummarizesInstances()
        {
            Configure("SecureDesktopCommand", command);
            Control("user " + ConsoleUser, "session SessionLogon", "session SessionLogoff");
            int pid = Launched(false, command);
            // The logoff entry comes second to last, followed only by the summary of the running
            // instance.
            Assert.StartsWith("OnSessionChange - SessionLogoff - Session ID: 0", entries[entries.Count - 2].Message);
            Assert.Matches(Summary(pid, Environment.MachineName + @"\" + ConsoleUser), entries.Last().Message);
        }

        [Fact]
        public void ConsoleConnectLaunchesOnSecureDesktopWithoutUserAndOnUserDesktopWithUser()
        {
            Configure("SecureDesktopCommand", command);
            // The same event launches on the secure desktop while no user is logged on, and on the
            // user desktop once "nobody" is.
            Control("session ConsoleConnect", "user " + ConsoleUser, "session ConsoleConnect");
            Launched(true, command);
            Launched(false, command);
            Assert.True(entries.IndexOf(Entry("ExecuteCommand(True")) < entries.IndexOf(Entry("ExecuteCommand(False")));
        }

        [Fact]
        public void CustomCommandsLaunchSecureUserAndOptionsCommands()
        {
            // A second copy with its own process name, so instances of the options command are
            // counted apart from the main one.
            string options = Command(name + "Options");
            Configure("SecureDesktopCommand", command, "OptionsDesktopCommand", options);
            // Together the three codes give exactly one launch each of the secure, user and
            // options commands.
            Control("user " + ConsoleUser, "control 250", "control 249", "control 248");
            Launched(true, command);
            Launched(false, command);
            Launched(true, options + " /OptionsDesktop");
        }

        [Fact]
        public void SasCustomCommandsSendSasAndUserOneLaunchesOptionsCommand()
        {
            Configure("SecureDesktopCommand", command);
            Control("control 255", "control 254");
            Entry("SendSAS Completed (Secure Desktop)");
            int sent = entries.IndexOf(Entry("SendSAS Completed (User desktop)"));
            // The options launch is the entry right after the user-desktop SendSAS entry.
            Assert.Equal(sent + 1, entries.IndexOf(Entry("ExecuteCommand(True " + command + " /OptionsDesktop)")));
        }
    }
}
