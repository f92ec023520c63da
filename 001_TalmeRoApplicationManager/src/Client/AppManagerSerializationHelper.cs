/*
 * Holds the shared JSON settings for the client's JSON-RPC traffic and rebuilds local exceptions
 * from JSON-RPC error data.
 */
using System;
using System.Reflection;
using System.Text.Json;
using TalmeRo.ApplicationManager.Common;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace TalmeRo.ApplicationManager.Client
{
    public static class AppManagerSerializationHelper
    {
        /// <summary>
        /// A new options object is built on every access, so no caller can alter shared settings.
        /// Names are camel-cased on write and matched case-insensitively on read, and StateData
        /// goes through StateDataSerializer.
        /// </summary>
        public static JsonSerializerOptions MessageSerializationOptions => new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            Converters = { new StateDataSerializer() },
        };

        public static SystemTextJsonFormatter StreamMessageFormatter => new SystemTextJsonFormatter
        {
            JsonSerializerOptions = MessageSerializationOptions,
        };

#pragma warning disable SA1011 // Closing square brackets should not be spaced incorrectly
        /// <summary>
        /// The inner chain is rebuilt first by recursion, then the outer exception. Only
        /// AppManagerInvocationException keeps its type; any other remote type becomes a plain
        /// Exception with the same message.
        /// </summary>
        public static Exception ReconstructExceptionFromRemoteInvocationException(CommonErrorData rie)
        {
            if (rie == null)
            {
                throw new ArgumentNullException(nameof(rie), "CommonErrorData cannot be null.");
            }

            Exception inner = null;
            if (rie.Inner != null)
            {
                inner = ReconstructExceptionFromRemoteInvocationException(rie.Inner);
            }

            Exception reconstructed = null;

            if (rie.TypeName == typeof(AppManagerInvocationException).FullName)
            {
                reconstructed = new AppManagerInvocationException(rie.Message, inner);
            }
            else
            {
                reconstructed = new Exception(rie.Message, inner);
            }

            // Ugly but workable with .NET Framework.
            var stackTraceStringField = typeof(Exception).GetField("_stackTraceString", BindingFlags.NonPublic | BindingFlags.Instance);
            stackTraceStringField?.SetValue(reconstructed, rie.StackTrace);

            var hResultField = typeof(Exception).GetField("_HResult", BindingFlags.NonPublic | BindingFlags.Instance);
            hResultField?.SetValue(reconstructed, rie.HResult);

            return reconstructed;
        }
#pragma warning restore SA1011 // Closing square brackets should not be spaced incorrectly
    }
}
