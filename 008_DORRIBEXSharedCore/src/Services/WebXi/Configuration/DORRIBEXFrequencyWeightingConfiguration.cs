/*
 * Keeps a bindable cap on frequency weightings alongside a list of boolean weighting parameters. A
 * weighting counts as active when its value is true.
 */
using System.Collections.Generic;
using System.Linq;
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.Core.Services.WebXi.Configuration
{
    public class DORRIBEXFrequencyWeightingConfiguration : MvxNotifyPropertyChanged
    {
        private int _maxWeightings;

        public int MaxWeightings
        {
            get => _maxWeightings;
            set => SetProperty(ref _maxWeightings, value);
        }

        public List<DORRIBEXBoolParameter> FrequencyWeightings { get; } = new List<DORRIBEXBoolParameter>();

        /// <summary>
        /// The cap defaults to 3. Writing the field directly avoids a change notification during
        /// construction, and the cap is not checked against the list here.
        /// </summary>
        public DORRIBEXFrequencyWeightingConfiguration(int maxWeightings = 3)
        {
            _maxWeightings = maxWeightings;
        }

        /// <summary>
        /// The list is re-filtered on every enumeration and raises no change notification of its
        /// own.
        /// </summary>
        public IEnumerable<DORRIBEXBoolParameter> ActiveFrequencyWeightings => FrequencyWeightings.Where(f => f.Value);
    }
}
