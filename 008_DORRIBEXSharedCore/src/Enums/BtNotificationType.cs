/*
 * Notification kinds numbered from zero; lowercase none is the default, and the trailing comma
 * adds no member.
 */
namespace DORRIBEX.Shared.Core.Enums;

public enum BtNotificationType
{
    none,
    AirplaneMode,
    ConnectToNetwork,
    ActAsHotspot,
    PasswordMessageBoxShown,
    InvalidPassword,
    PrompToApprove,
    ConnectionApproved,
    ConnectionDismissed,
}
