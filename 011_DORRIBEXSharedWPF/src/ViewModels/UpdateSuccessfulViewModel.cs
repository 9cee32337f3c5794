/*
 * Backs the dialog shown after a successful update. It looks up localized strings through an
 * indexer and offers two always-enabled commands that report the user's choice to the
 * constructor's callback: true for restart now and false for restart later.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using DevExpress.Mvvm;
using MvvmCross.Localization;
using DORRIBEX.Shared.WPF.Helpers;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class UpdateSuccessfulViewModel : ViewModelBase
    {
        private readonly IMvxTextProvider _textProvider;
        public string GetText(string text) => _textProvider.GetText("", "", text);
        public string this[string key] => GetText(key);

        public RelayCommand RestartNow { get; }
        public RelayCommand RestartLater { get; }

        public UpdateSuccessfulViewModel(IMvxTextProvider textProvider, Action<bool> dialogCallback)
        {
            _textProvider = textProvider;

            RestartNow = new RelayCommand((object o) => true, (object o) => { dialogCallback?.Invoke(true); });
            RestartLater = new RelayCommand((object o) => true, (object o) => { dialogCallback?.Invoke(false); });
        }
    }
}
