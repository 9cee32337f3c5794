/*
 * Selector for the vibration display unit, with two rows taken from UnitHelper.VibrationUnitItems.
 * The boolean VibrationUnit setting picks the current item: true means index 1 and false means
 * index 0. A new choice updates the setting, the device's RegionalVibrationUnit node and the
 * static UnitHelper.VibrationUnit, then sends an EngineeringUnitMessage. When the master reports a
 * change to a node named RegionalVibrationUnit, the list is rebuilt and the selection is read
 * again from the setting.
 */
using System.Linq;
using PRIROLOR.Platform.Communication.WebXi;
using Cheesebaron.MvxPlugins.Settings;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class ImperialUnitSelectorViewModel : FFTSelectorViewModel
    {
        private readonly ISettings _settings;
        private readonly IMvxMessenger _messenger;

        public ImperialUnitSelectorViewModel(IMvxTextProvider textProvider, ISettings settings, 
            IFFTService fftService, IMultiWebXiService webxi, IMvxMessenger messenger) : base(textProvider, fftService, webxi)
        {
            _settings = settings;
            _messenger = messenger;
            Name = GetText("VibrationUnit");
            LocalizeTableElements();
            // Removing the handler before adding it leaves at most one subscription of this
            // instance's handler on the master.
            WebXIService.Master.OnConfigurationChanged -= WebXIService_Master_OnConfigurationChanged;
            WebXIService.Master.OnConfigurationChanged += WebXIService_Master_OnConfigurationChanged;
            var currentUnit = _settings.GetValue("VibrationUnit", false, false) ? UnitHelper.VibrationUnitItems[1] : UnitHelper.VibrationUnitItems[0];
            SelectedParameter = ItemsSource.FirstOrDefault(x => x.Parameter == currentUnit.Name);
        }

        /// <summary>
        /// Runs on every configuration change but acts only on the RegionalVibrationUnit node;
        /// SelectedParameter is raised explicitly so the view moves its selection.
        /// </summary>
        private void WebXIService_Master_OnConfigurationChanged(object sender, NodeEventArgs e)
        {
            var node = e.Node;
            if (node.Name == "RegionalVibrationUnit")
            {
                // The rows are rebuilt from the stored setting, not from the node's new value.
                LocalizeTableElements();
                var currentUnit = _settings.GetValue("VibrationUnit", false, false) ? UnitHelper.VibrationUnitItems[1] : UnitHelper.VibrationUnitItems[0];
                SelectedParameter = ItemsSource.FirstOrDefault(x => x.Parameter == currentUnit.Name);
                RaisePropertyChanged(() => SelectedParameter);
            }
        }

        protected override void LocalizeTableElements()
        {
            base.LocalizeTableElements();
            var currentUnit = _settings.GetValue("VibrationUnit", false, false) ? UnitHelper.VibrationUnitItems[1] : UnitHelper.VibrationUnitItems[0];
            ItemsSource.AddRange(new System.Collections.Generic.List<FFTParameter>
            {
                new FFTParameter(UnitHelper.VibrationUnitItems[0].Name, currentUnit == UnitHelper.VibrationUnitItems[0], false),
                new FFTParameter(UnitHelper.VibrationUnitItems[1].Name, currentUnit == UnitHelper.VibrationUnitItems[1], false)
            });
            Description = GetText("SelectImperialUnitDescription");
        }

        protected override void UpdateParameter(FFTParameter parameter)
        {
            var currentUnit = _settings.GetValue("VibrationUnit", false, false) ? UnitHelper.VibrationUnitItems[1] : UnitHelper.VibrationUnitItems[0];
            // Rows hold item names, so the chosen item is found by name, and then units are
            // compared rather than names.
            var newUnit = UnitHelper.VibrationUnitItems.FirstOrDefault(x => x.Name == parameter.Parameter);
            if (newUnit.Unit != currentUnit.Unit)
            {
                _settings.AddOrUpdateValue("VibrationUnit", newUnit.Unit == VibrationUnitType.Imperial, false);
                // The node takes 1 for imperial and 0 otherwise; the steps below run without
                // waiting for the device write to finish.
                WebXIService.Master.CheckIfNodeExistAndSetNodeValue("/WebXi/Applications/SLM/Setup/RegionalVibrationUnit", newUnit.Unit == VibrationUnitType.Imperial ? 1 : 0).ConfigureAwait(false);
                UnitHelper.VibrationUnit = newUnit.Unit;
                // Published last, after the setting and UnitHelper already hold the new unit, so
                // receivers that read them see it.
                _messenger.Publish(new EngineeringUnitMessage(this));
            }
            base.UpdateParameter(parameter);
        }
    }
}
