/*
 * Implements ILogger with no-op methods, so delegate messages are never evaluated.
 */
using System;

namespace JALMERIX.OpenIDConnect.Login
{
    public class NullLogger : ILogger
    {
        public void Log(string message) { }

        public void Log(Func<string> message) { }

        public void LogException(string message, Exception ex) { }
    }
}
