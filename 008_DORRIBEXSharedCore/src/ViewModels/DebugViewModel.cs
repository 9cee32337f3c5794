/*
 * Shows the debug service's text in a view and keeps it current. While the view is shown it
 * listens for the service's TextChanged event and re-raises Text, and a cached command clears the
 * text. Text keeps no copy: every read goes to the service.
 */
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class DebugViewModel : BaseViewModel
    {
        private MvxCommand _clearTextCommand;
        private readonly IDebugService _debugService;

        public IMultiWebXiService WebXIService { get; }
        public ICommand ClearTextCommand => _clearTextCommand ?? (_clearTextCommand = new MvxCommand(ClearText));

        public string Text
        {
            get { return _debugService.GetDebugText(); }
        }

        public DebugViewModel(IMvxTextProvider textProvider, IDebugService debugService, IMultiWebXiService webXIService) : base(textProvider)
        {
            _debugService = debugService;
            WebXIService = webXIService;
        }

        public override void ViewAppeared()
        {
            // The handler is attached only while the view is visible and removed in
            // ViewDisappeared, so a hidden view holds no handler and is not refreshed.
            _debugService.TextChanged += DebugServiceTextChanged;
            base.ViewAppeared();
        }

        public override void ViewDisappeared()
        {
            _debugService.TextChanged -= DebugServiceTextChanged;
            base.ViewDisappeared();
        }

        private void DebugServiceTextChanged(object sender, string e)
        {
            RaisePropertyChanged(() => Text);
        }

        private void ClearText()
        {
            _debugService.ClearText();
            // Raised here too, so the view refreshes after clearing whether or not the service
            // also fires TextChanged.
            RaisePropertyChanged(() => Text);
        }
    }
}
