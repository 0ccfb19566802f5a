/*
 * Hands out loggers that write to standard error, each labelled with the simple name of the type
 * it was made for.
 */
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper
{
    public static class LogManager
    {
        public static ILog GetLogger(Type type)
        {
            // Each call builds a new logger; type.Name drops the namespace, so two types with the
            // same simple name log under the same label.
            return new StandardErrorLog(type.Name);
        }

        /// <summary>
        /// Writes each entry as one line to standard error: time, level, type name, message.
        /// </summary>
        private class StandardErrorLog : ILog
        {
            private readonly string _name;

            public StandardErrorLog(string name)
            {
                _name = name;
            }

            public void Debug(string message)
            {
                Write("DEBUG", message);
            }

            public void Info(string message)
            {
                Write("INFO", message);
            }

            public void Warn(string message)
            {
                Write("WARN", message);
            }

            public void Warn(string message, Exception exception)
            {
                // The exception is appended in its ToString form, which carries its type, message
                // and any stack trace after the message.
                Write("WARN", $"{message} {exception}");
            }

            public void Error(string message)
            {
                Write("ERROR", message);
            }

            private void Write(string level, string message)
            {
                // DateTime.Now gives local time, printed to the millisecond; every logger writes
                // through the same Console.Error stream.
                Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {_name} {message}");
            }
        }
    }
}
