/*
 * Logging contract; the Func overload lets a caller defer building the message text.
 */
using System;

namespace JALMERIX.OpenIDConnect.Login
{
    public interface ILogger
    {
        void Log(string message);

        void Log(Func<string> message);

        void LogException(string message, Exception ex);
    }
}
