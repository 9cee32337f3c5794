/*
 * Holds shared parameter-selection state as settable properties: parameter configurations,
 * instrument names, the selected instrument and the selected marker.
 */
using System.Collections.Generic;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class ParameterSelectionService : IParameterSelectionService
    {
        public List<ParameterConfiguration> Configurations { get; set; }
        public List<string> Instruments { get; set; }
        public InstrumentIdentification SelectedInstrument { get; set; }
        public Marker SelectedMarker { get; set; }
    }
}
