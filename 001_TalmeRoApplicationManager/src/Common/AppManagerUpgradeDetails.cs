using System;

namespace TalmeRo.ApplicationManager.Common
{
    /// <summary>
    /// The upgrader to start: its file, arguments, the version it installs and the base-64 SHA-1 of the file.
    /// </summary>
    [Serializable]
    public class AppManagerUpgradeDetails
    {
        public string FilePath { get; set; }

        public string Arguments { get; set; }

        public Version Version { get; set; }

        public string Sha1HashInBase64 { get; set; }
    }
}
