namespace DORRIBEX.Shared.Core.Services.WebXi
{
    public enum ConnectionStatus
    {      
        /// <summary>
        /// Values are explicit, since callers may compare or store the number.
        /// </summary>
        Connected = 0,
        NotConnected = 1,
        Unauthorized = 2,
        UnknownDevice = 3,
        // Names the WPF settings and views use for the same results.
        Offline = NotConnected,
        Online = Connected,
        PasswordProtected = Unauthorized
    }
}
