// Stand-in for Braroro.Elvovia.TC.Libs.Abstractions.Logging and the chassis clock: log lines to the console.
using System;

namespace Braroro.Elvovia.TC.Libs.Abstractions
{
    public static class Clock
    {
        public static DateTime Now => DateTime.Now;
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Logging
{
    public static class Logger
    {
        public static void Debug(string message) => Write("DEBUG", message, null);

        public static void Info(string message) => Write("INFO", message, null);

        public static void Warn(string message) => Write("WARN", message, null);

        public static void Warn(string message, Exception exception) => Write("WARN", message, exception);

        public static void Error(string message) => Write("ERROR", message, null);

        public static void Error(Exception exception) => Write("ERROR", exception.Message, exception);

        public static void Error(string message, Exception exception) => Write("ERROR", message, exception);

        private static void Write(string level, string message, Exception? exception)
            => Console.Out.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{(exception == null ? string.Empty : Environment.NewLine + exception)}");
    }
}
