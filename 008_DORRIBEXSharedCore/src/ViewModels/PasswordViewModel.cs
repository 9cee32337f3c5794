/*
 * Shows a password dialog for one of several PasswordType cases and reports the outcome through
 * the messenger. Prepare copies the connection context (client, thin-connect flag, address and
 * device id), which is passed through unchanged into PasswordChangedMessage. Initialize then picks
 * the icon and explanation for the type. CloseIt records success or cancel, publishes a Bluetooth
 * connect request for Network passwords, and closes the view. ViewDisappeared publishes the final
 * PasswordChangedMessage on every close.
 */
using System;
using System.Threading.Tasks;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.EnviroNoise.Messages;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Services.WebXi;
using System.Windows.Input;

using MvvmCross.Navigation;

namespace DORRIBEX.Shared.Core.ViewModels
{
    /// <summary>
    /// Navigation input. By default it has an empty serial and the Dorribex type.
    /// </summary>
    public class PasswordViewModelPrepareData
    {
        public bool ChangeOnInstrument { get; set; }
        public string TypeAndSerialNumber { get; set; } = "";
        public PasswordType PasswordType { get; set; } = PasswordType.Dorribex;
        public WebXiServiceClient Client { get; set; }
        public bool ThinConnect { get; set; }
        public Uri Address { get; set; }
        public string DeviceId { get; set; }
    }

    public sealed class PasswordViewModel : BaseViewModel<PasswordViewModelPrepareData>
    {
        private readonly IMvxMessenger _messenger;
        private readonly IMvxNavigationService _navigationService;
        private PasswordType _passwordType;
        private WebXiServiceClient _client;
        private bool _thinConnect;
        private Uri _address;
        private string _deviceId;

        public PasswordType PasswordType
        {
            get => _passwordType;
            set => SetProperty(ref _passwordType, value);
        }

        private string _localizableString;

        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        
        private string _passwordTitle;

        public string PasswordTitle
        {
            get => _passwordTitle;
            set => SetProperty(ref _passwordTitle, value);
        }

        string _password;

        public string Password
        {
            get => _password;
            set => SetProperty(ref _password, value);
        }

        private string _passwordExplanation;

        public string PasswordExplanation
        {
            get => _passwordExplanation;
            set => SetProperty(ref _passwordExplanation, value);
        }
        
        private string _typeAndSerialNumber;

        public string TypeAndSerialNumber
        {
            get => _typeAndSerialNumber;
            set => SetProperty(ref _typeAndSerialNumber, value);
        }

        private bool? _dialogResult;

        public bool? DialogResult
        {
            get => _dialogResult;
            set => SetProperty(ref _dialogResult, value);
        }

        private string _newPassword;

        public string NewPassword
        {
            get => _newPassword;
            set => SetProperty(ref _newPassword, value);
        }
        
        private string _icon;

        public string Icon
        {
            get => _icon;
            set => SetProperty(ref _icon, value);
        }

        public IMultiWebXiService WebXIService { get; }

        public PasswordViewModel(
            IMvxTextProvider textProvider, 
            IMvxMessenger messenger, 
            IMvxNavigationService navigationService,
            IMultiWebXiService webXIService)
            : base(textProvider)
        {
            _messenger = messenger;
            _navigationService = navigationService;

            // The indexer looks up localized text by key. Prepare and Initialize may overwrite
            // these texts.
            Name = this["Password"];
            PasswordTitle = this["PasswordTitle"];
            PasswordExplanation = this["PasswordExplanation"];
            WebXIService = webXIService;
        }

        public override void Prepare(PasswordViewModelPrepareData parameter)
        {
            if (parameter != null)
            {
                TypeAndSerialNumber = parameter.TypeAndSerialNumber;
                // The backing field is set directly, so no PasswordType change notification is
                // raised here. Initialize reads this field.
                _passwordType = parameter.PasswordType;
                _thinConnect = parameter.ThinConnect;
                _client = parameter.Client;
                _address = parameter.Address;
                _deviceId = parameter.DeviceId;
                // Switches to set-password texts. Initialize runs after Prepare, so Network and
                // ShareDocument still replace this explanation with their own.
                if (parameter.ChangeOnInstrument)
                {
                    Name = this["SetPassword"];
                    PasswordExplanation = this["SetPasswordExplanation"];
                }
            }
        }

        public override Task Initialize()
        {
            // Any other type leaves Icon null and keeps the explanation from the constructor or
            // Prepare.
            switch (_passwordType)
            {
                case PasswordType.Dorribex:
                    // The suffix is "2255" when the serial starts with "2255", for example
                    // "2255-1" gives "Avatar_2255". Any other serial, including an empty one,
                    // gives "Avatar_2245".
                    Icon = "Avatar_" + (!string.IsNullOrEmpty(TypeAndSerialNumber) && TypeAndSerialNumber.StartsWith("2255", StringComparison.InvariantCulture) ? "2255" : "2245");
                    break;
                case PasswordType.Network:
                    PasswordExplanation = this["btPasswordExplanation"];
                    Icon = "AvatarWiFi";
                    break;
                case PasswordType.ShareDocument:
                    PasswordExplanation = this["MeasurementTransferExplanation"];
                    Icon = "upload";
                    break;
            }

            return base.Initialize();
        }

        public ICommand ClickActionCommand => _clickActionCommand 
            ?? (_clickActionCommand = new MvxCommand(()=> { DialogResult = true; }));
        MvxCommand _clickActionCommand;


        public override void ViewDisappeared()
        {
            // Success requires DialogResult to be true. A close that bypasses CloseIt and
            // ClickActionCommand leaves it null, which reports false. A null NewPassword is sent
            // as an empty string.
            _messenger?.Publish(
                new PasswordChangedMessage(
                    this, 
                    NewPassword ?? string.Empty, 
                    DialogResult.HasValue && DialogResult.Value,
                    _client,
                    _thinConnect,
                    _address,
                    _deviceId
                )
            );
            
            base.ViewDisappeared();
        }
        
        public void CloseIt(bool canceled)
        {
            DialogResult = !canceled;

            // DialogResult was just assigned, so reading Value cannot throw here. The connect
            // request goes out before the view closes, and so before PasswordChangedMessage is
            // published.
            if (_passwordType == PasswordType.Network && DialogResult.Value)
                _messenger?.Publish(new BluetoothHandlerMessage(this, BluetoothHandlerMessage.CommandType.ConnectToNetwork, TypeAndSerialNumber, NewPassword ?? string.Empty));

            _navigationService.Close(this);
        }
    }
}
