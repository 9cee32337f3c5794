/*
 * Holds fixed facts about the running app, passed in once through the constructor: its name,
 * application and environment, license and known-firmware strings, and two supported software
 * versions. Only WebSocketsSupported and UseHttpInsteadOfHttps can change later.
 */
using System;

namespace DORRIBEX.Shared.Core.Services
{
    public class AppDetails : IAppDetails
    {
        public AppDetails(string appName, BkApplication bkApplication, BkEnvironment bkEnvironment, string[] licenses, string[] knownFirmware,
            Version supportedDORRIBEXSoftwareVersion2245, Version supportedDORRIBEXSoftwareVersion2255, bool useHttpInsteadOfHttps = false)
        {
            AppName = appName;
            BkApplication = bkApplication;
            BkEnvironment = bkEnvironment;
            Licenses = licenses;
            KnownFirmware = knownFirmware;
            SupportedDORRIBEXSoftwareVersion2245 = supportedDORRIBEXSoftwareVersion2245;
            SupportedDORRIBEXSoftwareVersion2255 = supportedDORRIBEXSoftwareVersion2255;
            UseHttpInsteadOfHttps = useHttpInsteadOfHttps;
        }

        /// <summary>
        /// Prefixes the name with "AppName", so an app named "X" gives "AppNameX".
        /// </summary>
        public string AppNameTag => "AppName" + AppName;
        public string AppName { get; private set; }

        public BkApplication BkApplication { get; private set; }

        public BkEnvironment BkEnvironment { get; private set; }

        public string[] Licenses { get; }

        public string[] KnownFirmware { get; }

        public Version SupportedDORRIBEXSoftwareVersion2245 { get; }
        public Version SupportedDORRIBEXSoftwareVersion2255 { get; }
        /// <summary>
        /// Starts true; UseHttpInsteadOfHttps defaults to false unless the constructor is told
        /// otherwise.
        /// </summary>
        public bool WebSocketsSupported { get; set; } = true;
        public bool UseHttpInsteadOfHttps { get; set; }
    }
}
