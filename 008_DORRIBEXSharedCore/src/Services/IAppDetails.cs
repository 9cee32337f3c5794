/*
 * Identifies the running application and its environment, and exposes licenses, known firmware
 * strings, two supported software versions and two settable connection switches.
 */
using DORRIBEX.Shared.Core.Enums;
using System;

namespace DORRIBEX.Shared.Core.Services
{
    /// <summary>
    /// Values are implicit, so numbering follows declaration order: Enviro is 0 and Verifier is 10.
    /// Inserting a member shifts every later value.
    /// </summary>
    public enum BkApplication
    {
        Enviro,
        Noise,
        Test,
        BuildingAcoustic,
        Halo,
        SmartSolo,
        DORRIBEX,
        // Names the WPF settings and views use.
        EasyNet,
        EasyReport,
        SLM,
        Verifier
    }

    public enum BkEnvironment
    {
        Office,
        App,
        Test,
    }

    public interface IAppDetails
    {
        string AppNameTag { get; }
        String AppName { get; }
        BkApplication BkApplication { get; }
        BkEnvironment BkEnvironment { get; }
        string[] Licenses { get; }
        string[] KnownFirmware { get; }
        Version SupportedDORRIBEXSoftwareVersion2245 { get; }
        Version SupportedDORRIBEXSoftwareVersion2255 { get; }
        bool WebSocketsSupported { get; set; }
        bool UseHttpInsteadOfHttps { get; set; }
    }
}
