// Stand-in for the Windows service control manager, which alone sends a service its
// session changes and custom commands. It hosts RdaSessionManager.exe as mono-service does
// (it takes ServiceBase.Run and runs the exe's Main), then reads commands from standard
// input, one a line, and calls the service's own methods:
//   start [args]      OnStart             stop              OnStop
//   control N         OnCustomCommand(N)  session REASON    OnSessionChange, console session
//   user NAME         NAME logs on at the console; "user" alone: everyone logs off
using System;
using System.Reflection;
using System.ServiceProcess;

static class ServiceControlManager
{
    static ServiceBase service;

    static void Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: mono ServiceControlManager.exe RdaSessionManager.exe < commands");
            Environment.Exit(2);
        }
        FieldInfo runService = typeof(ServiceBase).GetField("RunService", BindingFlags.NonPublic | BindingFlags.Static);
        runService.SetValue(null, Delegate.CreateDelegate(runService.FieldType, typeof(ServiceControlManager), "Run"));
        Assembly.LoadFrom(args[0]).EntryPoint.Invoke(null, null);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            string rest = words.Length > 1 ? words[1] : null;
            try
            {
                switch (words.Length > 0 ? words[0] : "")
                {
                    case "": break;
                    case "start": Call("OnStart", (object)(rest ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)); break;
                    case "stop": Call("OnStop"); break;
                    case "control": Call("OnCustomCommand", int.Parse(rest)); break;
                    case "session":
                        int console = (int)Call("WTSGetActiveConsoleSessionId");
                        object[] description = { Enum.Parse(typeof(SessionChangeReason), rest), console };
                        Call("OnSessionChange", Activator.CreateInstance(typeof(SessionChangeDescription),
                            BindingFlags.NonPublic | BindingFlags.Instance, null, description, null));
                        break;
                    case "user": Environment.SetEnvironmentVariable("WTS_CONSOLE_USER", rest); break;
                    default: Console.Error.WriteLine("unknown command: " + line); break;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(line + ": " + (e.InnerException ?? e).Message);
            }
        }
    }

    /// <summary>
    /// Only keeps the first service and returns, so OnStart waits for a "start" command, whereas
    /// mono-service starts the service at once.
    /// </summary>
    static void Run(ServiceBase[] services)
    {
        service = services[0];
    }

    // Calls a method of the service, as the service control manager does
    static object Call(string name, params object[] args)
    {
        MethodInfo method = service.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
        return method.Invoke(service, args);
    }
}
