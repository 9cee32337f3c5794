/*
 * Extends Acr.UserDialogs with members that retitle or clear the current alert and set an optional
 * theme.
 */
using Acr.UserDialogs;
using DORRIBEX.Shared.Core.Enums;

namespace DORRIBEX.Shared.Core.Services
{
    public interface IBKUserDialogs : IUserDialogs
    {
        void ChangeAlertTitleAndMessage(string title, string message);
        void ChangeAlertMessage(string message);
        void ClearCurrentAlert();
        void UpdateCurrentTheme(ThemeMode? theme);
    }
}
