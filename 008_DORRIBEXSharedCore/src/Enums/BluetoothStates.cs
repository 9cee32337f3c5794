/*
 * Steps and outcomes of a connection setup flow, numbered from zero in declaration order; None is
 * the default, and inserting a member shifts every later number.
 */
namespace DORRIBEX.Shared.Core.Enums
{
    public enum BluetoothStates
    {
        None,
        Done,
        Error,
        Cancel,
        Connect,
        ConnectionDone,
        SelectHotspot,
        SelectAccessPoint,
        WaitDorribexNetworkOn,
        PhoneConnect,
        CanReachNetwork,
        WaitConnectPhonetoSsid,
        ConnectToInstrument,
        WrongPassword,
        DoPairing,
        WaitingForValidation,
        NetworkParametersReady
    }
}
