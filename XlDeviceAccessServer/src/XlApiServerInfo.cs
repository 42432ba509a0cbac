using System;

namespace XlDeviceAccess.Shared
{
    /// <summary>
    /// What installs and starts the server on a gateway.
    /// </summary>
    public class XlApiServerInfo
    {
        public Version Version { get; set; }

        public string ApplicationId { get; set; }

        public string ExecutableName { get; set; }

        public string SourcePath { get; set; }

        public string ProgramOptions { get; set; }
    }
}
