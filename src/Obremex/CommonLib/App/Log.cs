using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Obremex.CommonLib.App
{
    //
    // 摘要:
    //     Appends time-stamped lines to log.txt beside the program.
    public class Log
    {
        private static readonly object locker = new object();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OutputError(string message)
        {
            Log.Output("ERROR", message);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OutputInfo(string message)
        {
            Log.Output("INFO", message);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OutputException(Exception e)
        {
            Log.Output("EXCEPTION", e.ToString());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Output(string level, string message)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}", DateTime.Now, level, message, Environment.NewLine);
            lock (Log.locker)
            {
                System.IO.File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt"), line);
            }
        }
    }
}
