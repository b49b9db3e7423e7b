// Stands in for the Windows installer that hosts the runtime plug-ins; it is not that installer.
// It does the installer's part and no more: loads a plug-in, hands it a progress callback as an
// int function pointer, calls RunTimeExecute twice and prints the updated variables.
// Usage: mono InstallerExample.exe <plug-in dll> "<variables>" '<state JSON>'
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace InstallerExample
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: InstallerExample.exe <plug-in dll> \"<variables>\" '<state JSON>'");
                return 2;
            }
            Assembly plugin = Assembly.LoadFrom(args[0]);
            Type pluginType = plugin.GetTypes().Single(t => t.Name == "pluginclass");
            Type callbackType = plugin.GetTypes().Single(t => t.Name == "RunTimeCallback");
            object instance = Activator.CreateInstance(pluginType);

            // The delegate is kept in a local that is used after both calls, so it stays alive.
            Delegate callback = Delegate.CreateDelegate(callbackType, typeof(Program).GetMethod(nameof(Progress), BindingFlags.NonPublic | BindingFlags.Static));
            int callbackPointer = (int)Marshal.GetFunctionPointerForDelegate(callback).ToInt64();
            // The installer stores the design-time settings as Base64 of their UTF-8 JSON.
            string state = Convert.ToBase64String(Encoding.UTF8.GetBytes(args[2]));

            MethodInfo execute = pluginType.GetMethod("RunTimeExecute");
            object[] call = { 0, args[1], state, callbackPointer, 0, "", true };
            int length = (int)execute.Invoke(instance, call);
            call[6] = false;
            execute.Invoke(instance, call);
            GC.KeepAlive(callback);

            string variables = (string)call[5];
            Console.WriteLine("Length: " + length);
            Console.WriteLine("Variables: " + variables);
            return 0;
        }

        static bool Progress(int smartPosition, string text)
        {
            Console.WriteLine("Progress " + smartPosition + ": " + text);
            return true;
        }
    }
}
