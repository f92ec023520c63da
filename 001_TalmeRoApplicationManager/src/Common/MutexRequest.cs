using System;

namespace TalmeRo.ApplicationManager.Common
{
    /// <summary>
    /// Asks the host to run the call under the named mutex Id, waiting at most Timeout seconds for it.
    /// </summary>
    [Serializable]
    public class MutexRequest
    {
        public string Id { get; set; }

        public int Timeout { get; set; }
    }
}
