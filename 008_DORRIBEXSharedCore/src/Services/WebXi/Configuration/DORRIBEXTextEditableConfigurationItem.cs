/*
 * Lets the user edit a configuration value as free text and commits it on save. Setting Value
 * refills the bound UserInput text. Saving first applies two rules based on the item's name, then
 * closes the view. Unless the save was cancelled, it then sends the text to ValueChangedCommand,
 * parsed to float when the value type is float.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Messages;

namespace DORRIBEX.Shared.Core.Services.WebXi.Configuration
{
    public class DORRIBEXTextEditableConfigurationItem : DORRIBEXConfigurationItem
    {
        /// <summary>
        /// The bool argument means cancel. The command is disabled while ReadOnly is true and is
        /// created once on first access.
        /// </summary>
        public ICommand SaveAndNavigateBackCommand => _saveAndNavigateBackCommand = (_saveAndNavigateBackCommand == null) ? new MvxAsyncCommand<bool>(SaveAndNavigateBackAsync, _ => !ReadOnly) : _saveAndNavigateBackCommand;
        private MvxAsyncCommand<bool> _saveAndNavigateBackCommand;

        private string _userInput;
        
        public DORRIBEXTextEditableConfigurationItem(IMvxTextProvider textProviderService, IUiAccessibilityService uiAccessibilityService, IMvxNavigationService navigationService, IMultiWebXiService webxiService) : base(textProviderService, uiAccessibilityService, navigationService, webxiService) { }

        public override object Value
        {
            get => base.Value;
            set
            {
                base.Value = value;

                // The text box is refilled from the stored value each time it is set; a null value
                // clears it.
                UserInput = Value?.ToString();
            }
        }

        public string UserInput
        {
            get => _userInput;
            set => SetProperty(ref _userInput, value);
        }
        
        /// <summary>
        /// With cancel true, this only closes the view, and ValueChangedCommand is never run.
        /// </summary>
        private async Task SaveAndNavigateBackAsync(bool cancel)
        {
            if (!cancel)
            {
                // UserInput must be non-null for this name. The trimmed password goes to listeners
                // through the messenger instead of ValueChangedCommand.
                if (Name == "NetworkHotspotPassword")
                {
                    // A trimmed length under 8 shows a notice and keeps the view open.
                    if (UserInput.Trim().Length < 8)
                    {
                        await WaitForUserAcknowledgeAsync(this["PasswordTooShort"]).ConfigureAwait(false);
                        return;
                    }

                    Mvx.IoCProvider.Resolve<MvvmCross.Plugin.Messenger.IMvxMessenger>()?.Publish(new AppMessages(this, AppMessageTypes.UserChangedHotspotPassword, UserInput.Trim()));
                    await NavigationService.Close(this).ConfigureAwait(false);
                    return;
                }

                // Any name starting with NetworkWifi is refused: a notice is shown, the view
                // closes, and nothing is sent.
                if (Name.StartsWith("NetworkWifi", System.StringComparison.InvariantCulture))
                {
                    await WaitForUserAcknowledgeAsync(this["NotAllowedFromApp"]).ConfigureAwait(false);
                    await NavigationService.Close(this).ConfigureAwait(false);
                    return;
                }
            }
            
            // The view closes before the value is sent.
            if (CloseViewCommand != null && CloseViewCommand.CanExecute(null))
                CloseViewCommand.Execute(null);

            if (ValueChangedCommand != null && !cancel)
            {
                object input = UserInput;
                
                if ((this.ValueType == typeof(float)))
                {
                    // float.TryParse uses the current culture for the decimal separator. Text that
                    // fails to parse is dropped, and the view has already closed.
                    if (!float.TryParse(UserInput, out var newFloat))
                        return;
                    input = newFloat;
                }
                
                if (ValueChangedCommand is IMvxAsyncCommand asyncCommand)
                    await asyncCommand.ExecuteAsync(input).ConfigureAwait(false);
                else
                    ValueChangedCommand.Execute(input);
            }
        }
    }
}
