/*
 * Holds shared selection state (parameter configurations, instrument names, the selected
 * instrument and the selected marker), all settable; ViewType names three views: Total, Profile
 * and Annotations.
 */
using System.Collections.Generic;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.ViewModels
{
	public interface IParameterSelectionService
    {
        List<ParameterConfiguration> Configurations { get; set; }

        List<string> Instruments { get; set; }
        InstrumentIdentification SelectedInstrument { get; set; }
        Marker SelectedMarker { get; set; }
    }
    public enum ViewType
    {
        Total,
        Profile,
        Annotations
    }
}
