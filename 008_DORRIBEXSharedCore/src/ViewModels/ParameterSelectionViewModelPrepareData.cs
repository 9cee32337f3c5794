
/*
 * Carries the navigation arguments for parameter selection: the preselected parameter, instrument
 * and master id, and flags that shape the list. Unless a caller overrides them, the marker and
 * instrument are hidden and no "none" entry is offered.
 */
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;

using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class ParameterSelectionViewModelPrepareData
    {
        public string SelectedParameter { get; set; }

        public bool HideMarker { get; set; } = true;

        public bool HideInstrument { get; set; } = true;

        /// <summary>
        /// False by default, so the "none" entry appears only when a caller sets it.
        /// </summary>
        public bool ShowNoneOption { get; set; } = false;

        public string SelectedInstrument { get; set; }

        public string MasterId { get; set; }
    }

}
