using System;
using System.Runtime.Serialization;

namespace TalmeRo.ApplicationManager.Client
{
    /// <summary>
    /// A failure reaching or using the App Manager service; the message gives the service's status.
    /// </summary>
    [Serializable]
    public class AppManagerRemotingException : Exception
    {
        public AppManagerRemotingException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected AppManagerRemotingException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
