namespace DORRIBEX.Shared.Core.Messages
{
    /// <summary>
    /// Lifecycle and setup notices sent as app messages.
    /// </summary>
    public enum AppMessageTypes 
    {
        WillEnterForeground,
        DidEnterBackground,
        WillTerminate,
        ReceiveMemoryWarning,
        UserChangedNetworkSetup,
        UserChangedHotspotPassword,
        InstrumentsConnected,
        // Names the WPF settings and views use.
        RefreshNeeded
    }
}
