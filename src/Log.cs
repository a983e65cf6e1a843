using System;

namespace PelteTor.Logger
{
    /// <summary>
    /// Writes one timestamped line to standard error for each message.
    /// </summary>
    public static class Log
    {
        public static void Error(string message)
        {
            Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} ERROR {message}");
        }

        public static void Error(Exception ex)
        {
            Error(ex.ToString());
        }
    }
}
