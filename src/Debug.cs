/*
 * Static logger with six level methods. Each one stamps the message with the local date and time.
 * It appends the result to the file at LogPath through writeLog when IsLogtoFile is true, and
 * prints it to the console in that level's colour when IsEnabled is true. The two switches are
 * independent, so output can go to either target, both or neither. writeLog reopens the file on
 * every call, so nothing is held open between messages.
 */
using System;
using System.IO;

namespace ObdeDor
{
    static class Debug
    {
        /// <summary>
        /// Log file path that writeLog reads directly; it starts empty, so file logging writes
        /// nothing until a path is assigned through SetGetLogPath.
        /// </summary>
        private static String LogPath = String.Empty;

        public static bool IsEnabled { get; set; }

        public static bool IsLogtoFile { get; set; }

        public static String SetGetLogPath
        {
            get
            {
                if (LogPath != null)
                {
                    return LogPath;
                }
                else
                {
                    return "null-Path";
                }
            }
            set
            {
                // Null and empty input are both stored as an empty string, so this setter never
                // puts null into LogPath.
                LogPath = String.IsNullOrEmpty(value) ? "" : value;
            }
        }

        // VERBOSE
        public static void v(String format, params Object[] arg)
        {
            // Hour, minute and second are not zero-padded, so at 9:05:07 the prefix ends in
            // "-9:5:7 ". The prefix is joined to format before formatting, so the placeholders
            // that refer to arg keep their indexes.
            String curtime= DateTime.Now.ToShortDateString() + "-" + DateTime.Now.Hour.ToString()+":" +DateTime.Now.Minute.ToString()+":" +DateTime.Now.Second.ToString()+" ";

            if (IsLogtoFile)
                writeLog(curtime + format, arg);

            if (IsEnabled)
            {
                // The colour is not reset after writing, so later console output keeps it until
                // another level method sets a new one.
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine(curtime + format, arg);
            }
        }

        // DEBUG
        public static void d(String format, params Object[] arg)
        {
            String curtime = DateTime.Now.ToShortDateString() + "-" + DateTime.Now.Hour.ToString() + ":" + DateTime.Now.Minute.ToString() + ":" + DateTime.Now.Second.ToString() + " ";

            if (IsLogtoFile)
                writeLog(curtime + format, arg);

            if (IsEnabled)
            {
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine(curtime + format, arg);
            }

        }

        // INFO
        public static void i(String format, params Object[] arg)
        {
            String curtime = DateTime.Now.ToShortDateString() + "-" + DateTime.Now.Hour.ToString() + ":" + DateTime.Now.Minute.ToString() + ":" + DateTime.Now.Second.ToString() + " ";

            if (IsLogtoFile)
                writeLog(curtime + format, arg);

            if (IsEnabled)
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine(curtime + format, arg);
            }
        }

        // WARN
        public static void w(String format, params Object[] arg)
        {
            String curtime = DateTime.Now.ToShortDateString() + "-" + DateTime.Now.Hour.ToString() + ":" + DateTime.Now.Minute.ToString() + ":" + DateTime.Now.Second.ToString() + " ";

            if (IsLogtoFile)
                writeLog(curtime + format, arg);

            if (IsEnabled)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine(curtime + format, arg);
            }
        }

        // ERROR
        public static void e(String format, params Object[] arg)
        {
            String curtime = DateTime.Now.ToShortDateString() + "-" + DateTime.Now.Hour.ToString() + ":" + DateTime.Now.Minute.ToString() + ":" + DateTime.Now.Second.ToString() + " ";

            if (IsLogtoFile)
                writeLog(curtime + format, arg);

            if (IsEnabled)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(curtime + format, arg);
            }
        }

        /// <summary>
        /// Same steps as i, including the green console colour.
        /// </summary>
        public static void t(String format, params Object[] arg)
        {
            String curtime = DateTime.Now.ToShortDateString() + "-" + DateTime.Now.Hour.ToString() + ":" + DateTime.Now.Minute.ToString() + ":" + DateTime.Now.Second.ToString() + " ";

            if (IsLogtoFile)
                writeLog(curtime + format, arg);

            if (IsEnabled)
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine(curtime + format, arg);
            }
        }

        /// <summary>
        /// Opens the log file on each call, creating it when absent and appending otherwise. The
        /// using block flushes and disposes the writer, so the file is closed before returning.
        /// </summary>
        public static void writeLog(String strValue, params Object[] arg)
        {
            // Any exception is caught and discarded, for example when the path is empty or cannot
            // be written, so the message is lost without telling the caller.
            try
            {
                String strLogFilePath = LogPath;
                StreamWriter objStreamWriter;

                if (!File.Exists(strLogFilePath))
                {
                    objStreamWriter = File.CreateText(strLogFilePath);
                }
                else
                {
                    objStreamWriter = File.AppendText(strLogFilePath);
                }

                using (objStreamWriter)
                {
                    LogWrite(objStreamWriter, strValue, arg);
                    objStreamWriter.Flush();
                }
            }
            catch (Exception)
            {
            }
        }

        private static void LogWrite(StreamWriter w, String logMessage, params Object[] arg)
        {
            // Formats the message with arg; invalid braces raise a format exception, which
            // writeLog swallows.
            w.WriteLine(logMessage,arg); 
        }
    }
}
