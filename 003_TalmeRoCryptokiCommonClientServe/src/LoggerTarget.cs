/*
 * Enumerates logging targets, with None as the zero default.
 */
using System;

namespace TalmeRo.Cryptoki.Common.ClientServerApi
{
    public enum LoggerTarget
    {
        None = 0,
        Console = 1,
        ConsoleVerbose = 2,
    }
}
