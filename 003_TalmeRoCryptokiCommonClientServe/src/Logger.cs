/*
 * Writes tagged log lines to the console according to one process-wide target set by Configure.
 * Verbose output appears only for the ConsoleVerbose target, while error and info output appear
 * for any target other than None. Null or empty messages are dropped.
 */
using System;
namespace TalmeRo.Cryptoki.Common.ClientServerApi
{
    public static class Logger
    {

        /// <summary>
        /// Shared by every caller in the process, so a Configure call changes the filtering for all
        /// later log calls.
        /// </summary>
        private static LoggerTarget _currentTarget;

        public static void Configure(LoggerTarget target)
        {
            _currentTarget = target;
        }

        public static void LogVerbose(string message)
        {
            if (_currentTarget != LoggerTarget.ConsoleVerbose)
            {
                return;
            }

            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            Console.WriteLine("[VERBOSE] " + message);
        }

        /// <summary>
        /// When the format string and the arguments don't match, string.Format throws
        /// FormatException and the raw format is printed instead; for example, "{0} {1}" with one
        /// argument prints "{0} {1}".
        /// </summary>
        public static void LogVerbose(string format, params object[] args)
        {
            if (_currentTarget != LoggerTarget.ConsoleVerbose)
            {
                return;
            }            

            if (string.IsNullOrEmpty(format))
            {
                return;
            }

            try
            {
                var message = string.Format(format, args);
                Console.WriteLine("[VERBOSE] " + message);
            }
            catch (FormatException)
            {
                Console.WriteLine("[VERBOSE] " + format);
            }
        }

        public static void LogError(string message)
        {
            if (_currentTarget == LoggerTarget.None)
            {
                return;
            }

            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            Console.WriteLine("[ERROR] " + message);
        }

        /// <summary>
        /// Unlike the single-argument overload, an empty message still lets the exception details
        /// print. The stack-trace line is left out when StackTrace is empty, as it is for an
        /// exception that was never thrown.
        /// </summary>
        public static void LogError(string message, Exception exception)
        {
            if (_currentTarget == LoggerTarget.None)
            {
                return;
            }

            if (!string.IsNullOrEmpty(message))
            {
                Console.WriteLine("[ERROR] " + message);
            }

            if (exception == null)
            {
                return;
            }

            Console.WriteLine("[ERROR] Exception: " + exception.GetType().Name);
            Console.WriteLine("[ERROR] Message: " + exception.Message);

            if (!string.IsNullOrEmpty(exception.StackTrace))
            {
                Console.WriteLine("[ERROR] Stack Trace: " + exception.StackTrace);
            }
        }

        public static void LogInfo(string message)
        {
            if (_currentTarget == LoggerTarget.None)
            {
                return;
            }

            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            Console.WriteLine("[INFO] " + message);
        }
    }
}
