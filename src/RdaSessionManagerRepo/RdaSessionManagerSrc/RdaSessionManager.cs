/*
 * Runs as a Windows service that starts a configured program in the active console session. It
 * runs the program as SYSTEM on the secure desktop when no user token can be obtained, and as the
 * logged-on user otherwise. The constructor reads three command and delay pairs from HKLM, logs
 * them and checks that the files exist. OnStart, OnSessionChange and OnCustomCommand then hand off
 * to the three Do...Launch methods. Each launcher scans the session's processes by name and owning
 * account to avoid starting a duplicate, then calls the native ExecuteCommand after its delay. All
 * diagnostics go to the service's own event log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace RdaSessionManager
{
    public partial class RdaSessionManager : ServiceBase
    {
        /// <summary>
        /// Returns the session attached to the physical console, or -1 (0xFFFFFFFF) when none is
        /// attached; OnStart checks for that value.
        /// </summary>
        [DllImport("Kernel32.dll")]
        internal static extern Int32 WTSGetActiveConsoleSessionId();

        /// <summary>
        /// Fills TokenHandle with the primary token of the user logged on to the session. The
        /// handle stays zero when there is no user, and callers use that to tell the secure desktop
        /// from a user desktop.
        /// </summary>
        [DllImport("WtsApi32.dll")]
        internal static extern bool WTSQueryUserToken(Int32 sessionID, ref IntPtr TokenHandle);

        /// <summary>
        /// Simulates the Ctrl+Alt+Del secure attention sequence.
        /// </summary>
        [DllImport("Sas.dll")]
        internal static extern void SendSAS(bool user);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// Native helper that looks up a process's owning account. It returns -1 on failure; on
        /// success both out pointers must be released with LocalFree, as the two GetProcessAccount
        /// methods do.
        /// </summary>
        [DllImport("RdaSessionManagerWin32.dll", CharSet = CharSet.Auto)]
        static extern Int32 GetProcessNameAndDomainByPID(int PID, out IntPtr ptrName, out IntPtr ptrDomain);

        /// <summary>
        /// Native helper that starts pCommand with the command line pArgs, on the secure desktop
        /// when secureDesktop is true and as the session user otherwise. It returns the new PID, or
        /// -1 on failure.
        /// </summary>
        [DllImport("RdaSessionManagerWin32.dll", CharSet = CharSet.Auto)]
        internal static extern Int32 ExecuteCommand(bool secureDesktop, [In, MarshalAs(UnmanagedType.LPTStr)] String pCommand, [In, MarshalAs(UnmanagedType.LPTStr)] String pArgs);

        /// <summary>
        /// Custom control codes received by OnCustomCommand. Windows only passes codes 128 to 255
        /// to a service, and these values lie in that range.
        /// </summary>
        public const int RDA_SECURE_DESKTOP_SAS = 255;
        public const int RDA_USER_DESKTOP_SAS = 254;
        public const int RDA_SECURE_DESKTOP_COMMAND = 250;
        public const int RDA_USER_DESKTOP_COMMAND = 249;
        public const int RDA_OPTIONS_DESKTOP_COMMAND = 248;

        /// <summary>
        /// Paths are relative to HKLM. A 32-bit process on 64-bit Windows is redirected to the
        /// Wow6432Node view, which the next message notes in the log.
        /// </summary>
        const string RDASessionManagerSubKeyName = @"SOFTWARE\BelmeLin\RDA\RDA Session Manager";
        const string RDASubKeyName = @"SOFTWARE\BelmeLin\RDA";
        const string SubKey64BitMessage = @"Note: 64-bit systems use HKLM\SOFTWARE\Wow6432Node\BelmeLin\RDA\RDA Session Manager";
        /// <summary>
        /// Used by GenerateDefaultCommand when no SecureDesktopCommand is configured.
        /// </summary>
        const string defaultFileName = "Webs.Exe";

        /// <summary>
        /// For each desktop the code keeps a full path, a command line, a process name and a delay.
        /// The process name is the file name without extension so it matches Process.ProcessName.
        /// </summary>
        String secureDesktopCommand = "";
        String secureDesktopArgs = "";
        String secureDesktopProcessName = "";
        int secureDesktopDelayInMilliseconds;

        String userDesktopCommand = "";
        String userDesktopArgs = "";
        String userDesktopProcessName = "";
        int userDesktopDelayInMilliseconds;

        String optionsDesktopCommand = "";
        String optionsDesktopArgs = "";
        String optionsDesktopProcessName = "";
        int optionsDesktopDelayInMilliseconds;

        /// <summary>
        /// Order matters here. The event source must exist before RdaEventLog is pointed at it, and
        /// the secure desktop values must load first because the user and options loaders fall back
        /// to secureDesktopCommand.
        /// </summary>
        public RdaSessionManager()
        {
            InitializeComponent();
            CanHandleSessionChangeEvent = true;
            // Creating an event source needs administrative rights; the service runs as
            // LocalSystem per the installer.
            if(!EventLog.SourceExists("RdaSessionManagerService"))
            {
                EventLog.CreateEventSource("RdaSessionManagerService", "RDA Session Manager");
            }
            RdaEventLog.Source = "RdaSessionManagerService";
            RdaEventLog.Log = "RDA Session Manager";
            LoadSecureDesktopConfigValues();
            LoadUserDesktopConfigValues();
            LoadOptionsDesktopConfigValues();
            DisplayLoadedValues();
            ValidateCommandFilenames();
        }


        private void LoadSecureDesktopConfigValues()
        {
            // Negative delays are clamped to 0, because Thread.Sleep throws for negative values
            // other than -1 and waits forever on -1. A missing value reads as 0.
            secureDesktopDelayInMilliseconds = Math.Max(0, GetRDARegistryVal(RDASessionManagerSubKeyName, "SecureDesktopDelayInMilliseconds", false));
            secureDesktopCommand = GetRDARegistryString(RDASessionManagerSubKeyName, "SecureDesktopCommand", false);
            // GetRDARegistryString returns null when the value is absent and "" when the key
            // cannot be read, so both cases are checked.
            if (secureDesktopCommand == null || secureDesktopCommand.Length == 0)
            {
                secureDesktopCommand = GenerateDefaultCommand();
            }
            // The command line starts with the program path itself, like argv[0]. For example,
            // C:\Tools\app.exe gives the args "C:\Tools\app.exe" and the process name "app".
            secureDesktopArgs = secureDesktopCommand;
            secureDesktopProcessName = System.IO.Path.GetFileNameWithoutExtension(secureDesktopCommand);
        }

        private void LoadUserDesktopConfigValues()
        {
            userDesktopDelayInMilliseconds = Math.Max(0, GetRDARegistryVal(RDASessionManagerSubKeyName, "UserDesktopDelayInMilliseconds", false));
            userDesktopCommand = GetRDARegistryString(RDASessionManagerSubKeyName, "UserDesktopCommand", false);
            if (userDesktopCommand == null || userDesktopCommand.Length == 0)
            {
                // With no UserDesktopCommand, the user desktop runs the same program as the secure
                // desktop.
                userDesktopCommand = secureDesktopCommand;
            }
            userDesktopArgs = userDesktopCommand;
            userDesktopProcessName = System.IO.Path.GetFileNameWithoutExtension(userDesktopCommand);
        }

        private void LoadOptionsDesktopConfigValues()
        {
            optionsDesktopDelayInMilliseconds = Math.Max(0, GetRDARegistryVal(RDASessionManagerSubKeyName, "OptionsDesktopDelayInMilliseconds", false));
            optionsDesktopCommand = GetRDARegistryString(RDASessionManagerSubKeyName, "OptionsDesktopCommand", false);
            if (optionsDesktopCommand == null || optionsDesktopCommand.Length == 0)
            {
                optionsDesktopCommand = secureDesktopCommand;
            }
            // The options launch uses the same executable with an extra switch. For example,
            // C:\Tools\app.exe gives the args "C:\Tools\app.exe /OptionsDesktop".
            optionsDesktopArgs = optionsDesktopCommand + " /OptionsDesktop";
            optionsDesktopProcessName = System.IO.Path.GetFileNameWithoutExtension(optionsDesktopCommand);
        }

        /// <summary>
        /// Builds the default path next to the service's own executable. For example, a service at
        /// C:\Svc\svc.exe yields C:\Svc\ followed by defaultFileName.
        /// </summary>
        private String GenerateDefaultCommand()
        {
            Process currentProc = Process.GetCurrentProcess();
            ProcessModule procModule = currentProc.MainModule;
            return Path.GetDirectoryName(procModule.FileName) + "\\" + defaultFileName;
        }

        protected override void OnStart(string[] args)
        {
            // Logs any instances already running before deciding what to launch.
            DisplayAllRunningInstances();

            Int32 sessionID = WTSGetActiveConsoleSessionId();
            if (-1 != sessionID)
            {
                IntPtr token = IntPtr.Zero;
                // A zero token means no user is logged on to the console session, which the code
                // treats as the logon or secure desktop.
                WTSQueryUserToken(sessionID, ref token);
                if (0 == token.ToInt32())
                {
                    RdaEventLog.WriteEntry("OnStart (Secure Desktop) - Session ID: " + sessionID.ToString() + " User Token: " + token.ToString());
                    // A missing or unreadable RDALicenseAccepted value reads as 0 and so blocks
                    // the secure desktop launch. The user desktop path below does not check this
                    // value.
                    int accepted = GetRDARegistryVal(RDASubKeyName, "RDALicenseAccepted", false);

                    if (accepted == 0)
                    {
                        RdaEventLog.WriteEntry("EULA has not been accepted. SecureDesktopCommand was not executed.", EventLogEntryType.Error);
                    }
                    else
                    {
                        DoSecureDesktopLaunch(sessionID);
                    }
                }
                else
                {
                    RdaEventLog.WriteEntry("OnStart (User Desktop) - Session ID: " + sessionID.ToString() + " User Token: " + token.ToString());
                    DoUserDesktopLaunch(sessionID);
                }
            }
            else
            {
                RdaEventLog.WriteEntry("OnStart - GetActiveConsoleSessionId failed", EventLogEntryType.Error);
            }
        }

        protected override void OnStop()
        {
            RdaEventLog.WriteEntry("OnStop");
        }

        //--------------------------------------------------------------------------
        //  Collects list of processIDs that match a processName into an string
        //  and formats the output as multiple lines.
        //  Returns true if we recorded one or more PIDs.
        //--------------------------------------------------------------------------
        private bool SummarizeInstances(String processName, StringBuilder instances)
        {
            // Matching is by process name only, compared case-insensitively, across all sessions
            // and accounts. Each match appends a multi-line block from GetProcessSummary.
            bool recordedOne = false;
            Process[] diagnoseProcList = Process.GetProcesses();
            foreach (Process p in diagnoseProcList)
            {
                //  Is this the process we're interested in?
                if (String.Compare(processName, p.ProcessName, true) == 0)
                {
                    instances.Append(GetProcessSummary(p));
                    recordedOne = true;
                }
            }
            return recordedOne;
        }

        /// <summary>
        /// Logs only when at least one instance of the secure or user desktop program is found. The
        /// options program is not searched separately.
        /// </summary>
        private void DisplayAllRunningInstances()
        {
            bool recordedSecureDesktopInstance = false;
            bool recordedUserDesktopInstance = false;
            StringBuilder instances = new StringBuilder("Summary of all running Command instances:\r\n");
            recordedSecureDesktopInstance = SummarizeInstances(secureDesktopProcessName, instances);
            // When both desktops use the same program, a second pass would list every instance
            // twice, so it is skipped.
            if (secureDesktopProcessName != userDesktopProcessName)
            {
                recordedUserDesktopInstance = SummarizeInstances(userDesktopProcessName, instances);
            }
            if (recordedSecureDesktopInstance || recordedUserDesktopInstance)
            {
                RdaEventLog.WriteEntry(instances.ToString());
            }
        }

        /// <summary>
        /// Only logs errors; the service still starts with a missing file, and the failure shows
        /// later as an ExecuteCommand result of -1.
        /// </summary>
        private void ValidateCommandFilenames()
        {
            if (!System.IO.File.Exists(secureDesktopCommand))
            {
                RdaEventLog.WriteEntry("File does not exist - " + secureDesktopCommand, EventLogEntryType.Error);
            }
            if (!System.IO.File.Exists(userDesktopCommand))
            {
                RdaEventLog.WriteEntry("File does not exist - " + userDesktopCommand, EventLogEntryType.Error);
            }
            if (!System.IO.File.Exists(optionsDesktopCommand))
            {
                RdaEventLog.WriteEntry("File does not exist - " + optionsDesktopCommand, EventLogEntryType.Error);
            }
        }

        private void DisplayLoadedValues()
        {
            StringBuilder str = new StringBuilder("Initializing...\r\n");
            str.AppendLine();
            str.AppendLine(@"HKLM\" + RDASessionManagerSubKeyName);
            str.AppendLine();
            str.Append("  SecureDesktopCommand - ");
            str.Append(secureDesktopArgs);
            str.AppendLine(" (" + secureDesktopProcessName + ")");
            str.AppendLine();

            str.Append("  UserDesktopCommand - ");
            str.Append(userDesktopArgs);
            str.AppendLine(" (" + userDesktopProcessName + ")");
            str.AppendLine();

            str.Append("  OptionsDesktopCommand - ");
            str.Append(optionsDesktopArgs);
            str.AppendLine(" (" + optionsDesktopProcessName + ")");
            str.AppendLine();

            str.Append("  SecureDesktopDelayInMilliseconds: ");
            str.AppendLine(secureDesktopDelayInMilliseconds.ToString());
            str.AppendLine();

            str.Append("  UserDesktopDelayInMilliseconds: ");
            str.AppendLine(userDesktopDelayInMilliseconds.ToString());
            str.AppendLine();

            str.Append("  OptionsDesktopDelayInMilliseconds: ");
            str.AppendLine(optionsDesktopDelayInMilliseconds.ToString());
            str.AppendLine();

            // Appended without a trailing newline as the last line of the entry.
            str.Append(SubKey64BitMessage);

            RdaEventLog.WriteEntry(str.ToString());
        }

        /// <summary>
        /// Reads a DWORD from HKLM and returns 0 when it cannot. A missing value makes the unbox of
        /// null throw, and a non-integer value throws InvalidCastException; both are swallowed
        /// unless required is true. A missing key makes OpenSubKey return null, so GetValue throws
        /// (swallowed) and Close throws into the outer catch, which logs the error.
        /// </summary>
        private int GetRDARegistryVal(String subKeyName, String valueName, bool required)
        {
            int val = 0;
            try
            {
                RegistryKey RDAKey = Registry.LocalMachine.OpenSubKey(subKeyName);
                try
                {
                    val = (int)RDAKey.GetValue(valueName);
                }
                catch (Exception ex)
                {
                    if (required)
                    {
                        // Goes to the outer catch, which logs it; the caller still receives 0.
                        throw ex;
                    }
                }
                RDAKey.Close();
            }
            catch (Exception ex)
            {
                RdaEventLog.WriteEntry("Unable to open registry key: HKLM\\" + subKeyName + "\r\nException: " + ex.Message, EventLogEntryType.Error);
            }

            return val;
        }

        /// <summary>
        /// Same error handling as GetRDARegistryVal, except that a missing value casts to null
        /// without throwing, so callers receive null. A key that cannot be opened leaves the
        /// initial "".
        /// </summary>
        private String GetRDARegistryString(String subKeyName, String valueName, bool required)
        {
            String val = "";
            try
            {
                RegistryKey RDAKey = Registry.LocalMachine.OpenSubKey(subKeyName);
                try
                {
                    val = (String)RDAKey.GetValue(valueName);
                }
                catch (Exception ex)
                {
                    if (required)
                    {
                        throw ex;
                    }
                }
                RDAKey.Close();
            }
            catch (Exception ex)
            {
                RdaEventLog.WriteEntry("Unable to open registry key: HKLM\\" + subKeyName + "\r\nException: " + ex.Message, EventLogEntryType.Error);
            }


            return val;
        }

        /// <summary>
        /// The sleep happens before the launch and blocks the calling thread, which is the
        /// service's control or event handler thread. Returns the new PID, or -1 if the native call
        /// fails or throws.
        /// </summary>
        private int StartCommandOnDesktop(String command, String args, int delayMilliSeconds, bool secureDesktop)
        {
            int pid = -1;
            System.Threading.Thread.Sleep(delayMilliSeconds);
            try
            {
                //  Call into the native DLL which execs the process into the specified context
                pid = ExecuteCommand(secureDesktop, command, args);
                String msg = "ExecuteCommand(" + secureDesktop.ToString() + " " + args + ") returned " + pid.ToString();
                // The -1 result is logged as an error, and any other PID as information.
                if (-1 == pid)
                {
                    RdaEventLog.WriteEntry(msg, EventLogEntryType.Error);
                }
                else
                {
                    RdaEventLog.WriteEntry(msg, EventLogEntryType.Information);
                }
            }
            catch (Exception exp)
            {
                RdaEventLog.WriteEntry(exp.Message, EventLogEntryType.Error);
            }
            return pid;
        }

        /// <summary>
        /// Returns "" when the lookup fails. Both native buffers are freed even though only the
        /// name is kept.
        /// </summary>
        private String GetProcessAccountName(int PID)
        {
            String accountName = string.Empty;

            IntPtr nameOfUser = System.IntPtr.Zero;
            IntPtr domainName = System.IntPtr.Zero;

            if (-1 != GetProcessNameAndDomainByPID(PID, out nameOfUser, out domainName))
            {
                //  Convert return value from pointer to string
                accountName = Marshal.PtrToStringAuto(nameOfUser);
                LocalFree(nameOfUser);
                LocalFree(domainName);
            }
            return accountName;
        }

        /// <summary>
        /// Makes its own native lookup, separate from GetProcessAccountName, and keeps only the
        /// domain.
        /// </summary>
        private String GetProcessAccountDomain(int PID)
        {
            String accountDomain = string.Empty;

            IntPtr nameOfUser = System.IntPtr.Zero;
            IntPtr domainName = System.IntPtr.Zero;

            if (-1 != GetProcessNameAndDomainByPID(PID, out nameOfUser, out domainName))
            {
                //  Convert return value from pointer to string
                accountDomain = Marshal.PtrToStringAuto(domainName);
                LocalFree(nameOfUser);
                LocalFree(domainName);
            }
            return accountDomain;
        }

        //--------------------------------------------------------------------------
        //  Returns true if the process runs under the SYSTEM account
        //--------------------------------------------------------------------------
        bool IsProcessRunningUnderSystemAccount(int PID)
        {
            // An empty name from a failed lookup does not equal "SYSTEM", so an account that
            // cannot be read counts as non-SYSTEM.
            String accountName = GetProcessAccountName(PID);
            if (String.Compare("SYSTEM", accountName, true) == 0)
            {
                return true;
            }
            return false;
        }
        String GetProcessSummary(Process p)
        {
            StringBuilder process = new StringBuilder();
            String accountName = GetProcessAccountName(p.Id);
            String accountDomain = GetProcessAccountDomain(p.Id);
            process.AppendLine();
            process.Append("\tProcess: ");
            process.AppendLine(p.ProcessName);
            process.Append("\tPID: ");
            process.AppendLine(p.Id.ToString());
            process.Append("\tSession: ");
            process.AppendLine(p.SessionId.ToString());
            process.Append("\tUser Name: ");
            process.Append(accountDomain);
            process.Append(@"\");
            process.AppendLine(accountName);
            return process.ToString();
        }

        /// <summary>
        /// An instance in this session blocks a new launch only if it runs as SYSTEM; a copy owned
        /// by the user does not. The command is launched at most once, however many instances
        /// match.
        /// </summary>
        private void DoSecureDesktopLaunch(int sessionID)
        {
            Process[] processes = Process.GetProcesses();
            bool ProcessAlreadyRunning = false;

            foreach (Process p in processes)
            {
                //  Is this the process we're interested in?
                if (p.SessionId == sessionID)
                {
                    if (String.Compare(p.ProcessName, secureDesktopProcessName, true) == 0)
                    {
                        if (IsProcessRunningUnderSystemAccount(p.Id))
                        {
                            RdaEventLog.WriteEntry("RDA Session Manager detected PID: " + p.Id.ToString() + " already running in the current session under the SYSTEM account", EventLogEntryType.Warning);
                            ProcessAlreadyRunning = true;
                        }
                    }
                }
            }

            if (!ProcessAlreadyRunning)
            {
                StartCommandOnDesktop(secureDesktopCommand, secureDesktopArgs, secureDesktopDelayInMilliseconds, true);
            }

            // The logged summary shows the state after the launch attempt.
            DisplayAllRunningInstances();
        }

        /// <summary>
        /// Mirrors DoSecureDesktopLaunch with the account test reversed: only an instance not owned
        /// by SYSTEM counts as already running. Because a failed account lookup counts as
        /// non-SYSTEM, such a process also blocks the launch.
        /// </summary>
        private void DoUserDesktopLaunch(int sessionID)
        {
            Process[] processes = Process.GetProcesses();
            bool ProcessAlreadyRunning = false;

            foreach (Process p in processes)
            {
                //  Is this the process we're interested in?
                if (p.SessionId == sessionID)
                {
                    if (String.Compare(p.ProcessName, userDesktopProcessName, true) == 0)
                    {
                        if (IsProcessRunningUnderSystemAccount(p.Id) == false)
                        {
                            RdaEventLog.WriteEntry("RDA Session Manager detected PID: " + p.Id.ToString() + " already running in the current session under a non-SYSTEM account", EventLogEntryType.Warning);
                            ProcessAlreadyRunning = true;
                        }
                    }
                }
            }

            if (!ProcessAlreadyRunning)
            {
                StartCommandOnDesktop(userDesktopCommand, userDesktopArgs, userDesktopDelayInMilliseconds, false);
            }

            DisplayAllRunningInstances();
        }

        /// <summary>
        /// Compares against optionsDesktopProcessName, which is the same as the secure desktop name
        /// when no options command is configured. A SYSTEM-owned secure desktop instance then also
        /// blocks this launch.
        /// </summary>
        private void DoOptionsDesktopLaunch(int sessionID)
        {
            Process[] processes = Process.GetProcesses();
            bool ProcessAlreadyRunning = false;

            foreach (Process p in processes)
            {
                //  Is this the process we're interested in?
                if (p.SessionId == sessionID)
                {
                    if (String.Compare(p.ProcessName, optionsDesktopProcessName, true) == 0)
                    {
                        if (IsProcessRunningUnderSystemAccount(p.Id))
                        {
                            RdaEventLog.WriteEntry("RDA Session Manager detected PID: " + p.Id.ToString() + " already running in the current session under the SYSTEM account", EventLogEntryType.Warning);
                            ProcessAlreadyRunning = true;
                        }
                    }
                }
            }

            if (!ProcessAlreadyRunning)
            {
                // The options program is started on the secure desktop.
                StartCommandOnDesktop(optionsDesktopCommand, optionsDesktopArgs, optionsDesktopDelayInMilliseconds, true);
            }

            DisplayAllRunningInstances();
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            IntPtr token = IntPtr.Zero;
            // The token is queried for every event, but only the ConsoleConnect case uses it.
            WTSQueryUserToken(changeDescription.SessionId, ref token);
            RdaEventLog.WriteEntry("OnSessionChange - " + changeDescription.Reason.ToString() + " - Session ID: " + changeDescription.SessionId.ToString() + " User Token: " + token.ToString());

            switch (changeDescription.Reason)
            {
                // A user has logged on, so the user desktop program is started in that session.
                case SessionChangeReason.SessionLogon:
                    DoUserDesktopLaunch(changeDescription.SessionId);
                    break;
                // Logoff and console disconnect launch nothing; they only log what is still
                // running.
                case SessionChangeReason.SessionLogoff:
                    DisplayAllRunningInstances();
                    break;
                case SessionChangeReason.ConsoleDisconnect:
                    DisplayAllRunningInstances();
                    break;
                case SessionChangeReason.ConsoleConnect:	// return from locked or unlocked RDP
                    {
                        // A zero token means nobody is logged on to the reconnected session, so
                        // the secure desktop is shown.
                        if (0 == token.ToInt32())	// locked returned
                        {
                            DoSecureDesktopLaunch(changeDescription.SessionId);
                        }
                        else	// unlocked return
                        {
                            DoUserDesktopLaunch(changeDescription.SessionId);
                        }
                    }
                    break;
                // A locked session shows the secure desktop, so the SYSTEM instance is started
                // there.
                case SessionChangeReason.SessionLock:	// lock detected
                    DoSecureDesktopLaunch(changeDescription.SessionId);
                    break;
                case SessionChangeReason.SessionUnlock:	// unlock detected
                // Remote connect and disconnect are handled like an unlock and start the user
                // desktop program in the event's session.
                case SessionChangeReason.RemoteConnect:
                case SessionChangeReason.RemoteDisconnect:
                    DoUserDesktopLaunch(changeDescription.SessionId);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Custom commands act on the console session from WTSGetActiveConsoleSessionId, not on a
        /// session passed by the sender. Unknown codes are ignored.
        /// </summary>
        protected override void OnCustomCommand(int command)
        {
            switch (command)
            {
                case RDA_SECURE_DESKTOP_SAS:
                                    //  Send SAS (administrator scope)
                    try
                    {
                        SendSAS(false);
                        RdaEventLog.WriteEntry("SendSAS Completed (Secure Desktop)");
                    }
                    catch (Exception exp)
                    {
                        RdaEventLog.WriteEntry(exp.Message, EventLogEntryType.Error);
                    }
                    break;
                case RDA_USER_DESKTOP_SAS:
                                    //  Send SAS (user scope)
                    try
                    {
                        SendSAS(false);
                        RdaEventLog.WriteEntry("SendSAS Completed (User desktop)");
                    }
                    catch (Exception exp)
                    {
                        RdaEventLog.WriteEntry(exp.Message, EventLogEntryType.Error);
                    }
                    // After the SAS, this code also starts the options program in the console
                    // session.
                    DoOptionsDesktopLaunch(WTSGetActiveConsoleSessionId());
                    break;
                case RDA_SECURE_DESKTOP_COMMAND:
                                    // Launch the command as SYSTEM
                    DoSecureDesktopLaunch(WTSGetActiveConsoleSessionId());
                    break;
                case RDA_USER_DESKTOP_COMMAND:
                                    // Launch the command as the desktop user
                    DoUserDesktopLaunch(WTSGetActiveConsoleSessionId());
                    break;
                case RDA_OPTIONS_DESKTOP_COMMAND:
                                    // Launch the options app as the desktop user
                    DoOptionsDesktopLaunch(WTSGetActiveConsoleSessionId());
                    break;
                default:
                    break;
            }
        }
    }
}
