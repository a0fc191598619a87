using System;

namespace MelsaVex.Helper.Logger
{
    public enum ISBNHULogLevel
    {
        Info,
        Error,
    }

    public class ISBNHULogger
    {
        private static readonly ISBNHULogger m_logger = new ISBNHULogger();

        public static ISBNHULogger GetLogger()
        {
            return m_logger;
        }

        /// <summary>
        /// Writes one line to standard output: time, level, source and the formatted message.
        /// </summary>
        public void Log(ISBNHULogLevel level, string source, string format, params object[] args)
        {
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3}", DateTime.Now, level, source, string.Format(format, args));
        }
    }
}
