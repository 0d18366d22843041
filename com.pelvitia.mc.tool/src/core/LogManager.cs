using com.pelvitia.mc.tool.common;
using System;
using System.IO;

namespace com.pelvitia.mc.tool.core
{
    public static class LogManager
    {
        /// <summary>
        /// Logging is turned on by creating SYSANOCheckLog.txt in the working directory; without
        /// that file every call is silently skipped.
        /// </summary>
        public static void Log(string logMessage)
        {
            if (!File.Exists(Const.LOG_FILE_NAME))
            {
                return;
            }
            // The file is opened and closed on every call, so each line is on disk at once. Calls
            // from several threads can still collide.
            using (StreamWriter w = File.AppendText(Const.LOG_FILE_NAME))
            {
                w.Write("{0} {1} : ",
                    DateTime.Now.ToShortDateString(),
                    DateTime.Now.ToLongTimeString());

                w.WriteLine("{0}", logMessage);
                w.Flush();
                w.Close();
            }
        }
    }
}
