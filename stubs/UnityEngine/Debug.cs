// A plain stand-in for the Unity engine's UnityEngine.Debug: only the two calls that Platform makes,
// written to the console.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }
}
