using System;
using System.IO;

namespace BRIVERIA.DT.CommonFolder
{
    /// <summary>
    /// Appends timestamped lines to NAME.log in the folder given to init. enable takes a mask of
    /// the levels to write (1 info, 2 error; -1 all); nothing is written before it is called.
    /// </summary>
    public static class Logger
    {
        private const int Info = 1;
        private const int Error = 2;
        private static readonly object sync = new object();
        private static string file;
        private static int levels;

        public static void init(string name, string folder)
        {
            lock (sync)
            {
                Directory.CreateDirectory(folder);
                file = Path.Combine(folder, name + ".log");
            }
        }

        public static void enable(int level)
        {
            levels = level;
        }

        public static void log_info(string msg, string className, string function)
        {
            Write(Info, "INFO  " + className + "." + function + ": " + msg);
        }

        public static void log_error(string msg, int hresult, string className, string function)
        {
            Write(Error, string.Format("ERROR {0}.{1} (0x{2:X8}): {3}", className, function, hresult, msg));
        }

        private static void Write(int level, string line)
        {
            lock (sync)
            {
                if ((levels & level) == 0 || file == null)
                    return;
                File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + line + Environment.NewLine);
            }
        }
    }
}
