/*
 * Writes log lines to the console as UTC ISO 8601 time, severity and text.
 */
using System;

namespace GALLANIX.WebServer.Services
{
    public enum Severity { Debug, Info, Warning, Error, info = Info, error = Error }

    public static class Logger
    {
        public static void Write(Severity severity, string text) => Console.WriteLine($"{DateTime.UtcNow:O} {severity} {text}");

        public static void Write(Severity severity, Exception exception) => Write(severity, exception.ToString());

        /// <summary>
        /// Prefixes the text with function(line), as in GetConvertParameter(0).
        /// </summary>
        public static void Write(Severity severity, string text, string function, int line) => Write(severity, $"{function}({line}) {text}");
    }
}
