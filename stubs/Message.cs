// Replacement for the viewer SDK's log: each line goes to the log file set last, flushed at once.
using System.IO;

namespace com.nordenia.tool.message
{
    public static class Message
    {
        private static readonly object sync = new object();
        private static TextWriter logFile;

        /// <summary>Closes the log file set before, if any, and logs to this one.</summary>
        public static void setLogFile(TextWriter writer)
        {
            lock (sync)
            {
                logFile?.Dispose();
                logFile = writer;
            }
        }

        public static void WriteLine(string line)
        {
            lock (sync)
            {
                if (logFile == null) return;
                logFile.WriteLine(line);
                logFile.Flush();
            }
        }
    }
}
