/*
 * Groups one background result's spectra and values into a single object. The constructor only
 * stores its four arguments, and the setters allow later replacement.
 */
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;

using OxyPlot;

namespace DORRIBEX.Shared.Core.Models
{
    public class BckSpectrumsWrapper
    {
        public BckSpectrumsWrapper((CPBSpectrum, float, object, ValueOutsideLUTForParameter) resultSpectrum, CPBSpectrum averageSpectrum, (CPBSpectrum, float) lAeqSpectrum, RoomBackgroundResultParameter resultParameter)
        {
            ResultSpectrum = resultSpectrum;
            AverageSpectrum = averageSpectrum;
            LAeqSpectrum = lAeqSpectrum;
            ResultParameter = resultParameter;
        }

        /// <summary>
        /// The named tuple elements give callers Spectrum, Value, DecisiveBand and OutsideLUT
        /// access to the unnamed tuple passed into the constructor.
        /// </summary>
        public (CPBSpectrum Spectrum, float Value, object DecisiveBand, ValueOutsideLUTForParameter OutsideLUT) ResultSpectrum { get; set; }
        public CPBSpectrum AverageSpectrum { get; set; }
        public (CPBSpectrum Spectrum, float LAeq) LAeqSpectrum { get; set; }
        public RoomBackgroundResultParameter ResultParameter { get; set; }

    }

}
