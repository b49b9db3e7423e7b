using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

// The installer runs one plug-in at a time; the tests do the same, so that no two plug-ins marshal
// their callbacks or reach the stand-in at once in one Mono process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PluginTests
{
    /// <summary>
    /// Calls a plug-in the way the installer does: the callback as an int function pointer, the
    /// state as Base64 JSON, RunTimeExecute first with firstiteration true and then false.
    /// </summary>
    static class Host
    {
        public delegate int Execute(int window, string variables, string state, int callback, ref int returnVal, ref string newval, bool firstiteration);

        public sealed class Result
        {
            public int Length;
            public string Variables;
            public List<int> Progress;
        }

        // The plug-ins call back on the calling thread. Mono gives a static method a function
        // pointer that fits in an int; a delegate with a target gets one that does not.
        [ThreadStatic]
        static List<int> progress;

        public static bool Record(int smartPosition, string text)
        {
            progress.Add(smartPosition);
            return true;
        }

        public static Result Run(Execute execute, Delegate callback, string variables, string stateJson)
        {
            progress = new List<int>();
            int pointer = callback == null ? 0 : (int)Marshal.GetFunctionPointerForDelegate(callback).ToInt64();
            string state = Convert.ToBase64String(Encoding.UTF8.GetBytes(stateJson));
            int returnVal = 0;
            string newval = "";
            var result = new Result { Progress = progress };
            result.Length = execute(0, variables, state, pointer, ref returnVal, ref newval, true);
            execute(0, variables, state, pointer, ref returnVal, ref newval, false);
            GC.KeepAlive(callback);
            result.Variables = newval;
            return result;
        }
    }
}
