/*
 * Binds an on/off switch to the analytics setting held by the static AnalyticsHelper. The switch
 * command writes through EnableAnalytics, which reads and writes the service's IsEnabled flag
 * directly, and keeps no copy in this view model.
 */
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class AnalyticsSettingViewModel : BaseViewModel
    {
        #region Backing
        private MvxCommand<bool> _switchValueChanged;
        /// <summary>
        /// The switch's new bool value is passed as the command parameter.
        /// </summary>
        public ICommand SwitchValueChangedCommand
            => _switchValueChanged
               ?? (_switchValueChanged = new MvxCommand<bool>(
                   v => EnableAnalytics = v));

        /// <summary>
        /// With no analytics service this reads false and ignores writes; no property change is
        /// raised, so the view does not refresh from here.
        /// </summary>
        public bool EnableAnalytics
        {
            get => AnalyticsHelper.AnalyticsService?.IsEnabled ?? false;
            set
            {
                if (AnalyticsHelper.AnalyticsService == null) return;
                AnalyticsHelper.AnalyticsService.IsEnabled = value;
            }
        }

        public IMultiWebXiService WebXIService { get; }
        #endregion

        public AnalyticsSettingViewModel(IMvxTextProvider textProvider, IMultiWebXiService webXIService)
            : base(textProvider)
        {
            WebXIService = webXIService;
            Name = GetText("AllowAnalytics");
        }
    }
}
