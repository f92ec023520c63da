/*
 * Serializable, read-only outcome of an App Manager call that carries only its status.
 */
using System;

namespace TalmeRo.ApplicationManager.Common
{
    [Serializable]
    public class AppManagerResult
    {
        public AppManagerResult(AppManagerResultStatus status)
        {
            this.Status = status;
        }

        public AppManagerResultStatus Status { get; }
    }
}
