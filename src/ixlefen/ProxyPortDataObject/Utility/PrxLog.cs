using System;

namespace Proxy.Mono.Utility.PrxLog
{
    /// <summary>
    /// writes the proxy's log lines to standard error
    /// </summary>
    public static class Log
    {
        public static void WriteInfo(ulong mask, string format, params object[] args)
        {
            // format is a composite format string, so literal braces in it must be doubled.
            Console.Error.WriteLine(format, args);
        }
        public static void WriteError(ulong mask, string format, params object[] args)
        {
            Console.Error.WriteLine(format, args);
        }
    }
}
