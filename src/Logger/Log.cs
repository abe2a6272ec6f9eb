using System;

namespace Encore.Logger
{
    /// <summary>
    /// Writes the library's log lines to standard error, one line an entry: level, the type's name,
    /// the message, then the exception where one is given.
    /// </summary>
    public static class Log
    {
        /// <summary>Logs an error.</summary>
        public static void LogError(string message, Type type)
        {
            Write("ERROR", message, null, type);
        }

        /// <summary>Logs an error with its exception, which may be null.</summary>
        public static void LogError(string message, System.Exception exception, Type type)
        {
            Write("ERROR", message, exception, type);
        }

        /// <summary>Logs a warning.</summary>
        public static void LogWarn(string message, Type type)
        {
            Write("WARN", message, null, type);
        }

        /// <summary>Logs a warning with its exception, which may be null.</summary>
        public static void LogWarn(string message, System.Exception exception, Type type)
        {
            Write("WARN", message, exception, type);
        }

        private static void Write(string level, string message, System.Exception exception, Type type)
        {
            string line = level + " " + (type == null ? "-" : type.Name) + ": " + message;
            if (exception != null)
            {
                line += " " + exception.ToString().Replace(Environment.NewLine, " | ");
            }
            Console.Error.WriteLine(line);
        }
    }
}
