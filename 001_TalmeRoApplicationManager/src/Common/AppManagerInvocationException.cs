/*
 * Exception for a failed App Manager invocation, marked serializable with the matching protected
 * constructor.
 */
using System;
using System.Runtime.Serialization;

namespace TalmeRo.ApplicationManager.Common
{
    [Serializable]
    public class AppManagerInvocationException : Exception
    {
        public AppManagerInvocationException(string message)
            : base(message)
        {
        }

        public AppManagerInvocationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Builds the message from path, type and inner message, e.g. ("a.dll", "T", inner "boom")
        /// gives "Invoking type 'T' from assembly 'a.dll' failed: boom"; a null inner exception
        /// leaves the text after the colon empty.
        /// </summary>
        public AppManagerInvocationException(string assemblyPath, string typeName, Exception innerException)
            : base($"Invoking type '{typeName}' from assembly '{assemblyPath}' failed: {innerException?.Message}", innerException)
        {
        }

        protected AppManagerInvocationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
