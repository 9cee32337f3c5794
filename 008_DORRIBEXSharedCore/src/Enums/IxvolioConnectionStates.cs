/*
 * Ixvolio link states; NotUsed is zero, so an unset value reads as NotUsed.
 */
namespace DORRIBEX.Shared.Core.Enums
{
    public enum IxvolioConnectionStates
    {
        NotUsed = 0,
        Unknown,
        Disconnected,
        Connected,
        BadConnection
    }
}
