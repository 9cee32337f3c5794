using MvvmCross.ViewModels;
using DORRIBEX.Shared.WPF.Models;
using System.Windows.Input;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    /// View model behind the ExitSaveDialog view
    /// </summary>
    public class ExitSaveViewModel : MvxNotifyPropertyChanged
    {
        private string _localizableString;
        private bool? _dialogResult;

        /// <summary>
        /// Both buttons set DialogResult to true, so callers must read DontSave to tell Save from
        /// Don't Save.
        /// </summary>
        private ICommand _clickSaveCommand;

        #region Properties

        /// <summary>
        /// Localizable string that is binded to the xaml of the view.
        /// </summary>
        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        /// <summary>
        /// The user's selection, if they choose YES (true).
        /// </summary>
        public bool? DialogResult
        {
            get => _dialogResult;
            set => SetProperty(ref _dialogResult, value);
        }

        /// <summary>
        /// Command to close the window.
        /// </summary>
        public ICommand ClickSaveCommand
        {
            get
            {
                return _clickSaveCommand ?? (_clickSaveCommand = new CommandHandler(() =>
                {
                    DialogResult = true;
                }, true));
            }
        }

        private ICommand _clickDontSaveCommand;

        /// <summary>
        /// Command to close the window.
        /// </summary>
        public ICommand ClickDontSaveCommand
        {
            get
            {
                return _clickDontSaveCommand ?? (_clickDontSaveCommand = new CommandHandler(() =>
                {
                    // DontSave must be set before DialogResult, because setting DialogResult can
                    // close the dialog and the caller then reads DontSave.
                    DontSave = true;
                    DialogResult = true;
                }, true));
            }
        }

        /// <summary>
        /// Exit app without saving
        /// </summary>
        public bool DontSave { get; private set; }

        #endregion
    }
}
