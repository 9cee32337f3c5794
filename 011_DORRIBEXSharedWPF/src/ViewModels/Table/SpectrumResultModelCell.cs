/*
 * Spectrum result used as a table cell: StringValue formats Value with NumberOfDecimals and a "
 * dB" suffix, or is empty for NaN.
 */
using DORRIBEX.Shared.Core.Helpers;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.ViewModels;

namespace DORRIBEX.Shared.WPF.Models
{
    public class SpectrumResultModelCell : SpectrumResultModel
    {
        private Airb_SingleVal _singleVal;

        public string StringValue => float.IsNaN(Value) ? "" : GeneralHelper.FormatValue(Value, NumberOfDecimals)+" dB";
        public bool Bold { get; set; }

        public double FontSize { get; set; } = 14;

        public Airb_SingleVal SingleVal
        {
            get => _singleVal;
            set
            {
                SetProperty(ref _singleVal, value);
                // Assigning SingleVal also fills both names from its text and sets the frequency
                // label to 1 kHz.
                DisplayName = SingleVal.ToString();
                ParameterName = SingleVal.ToString();
                Frequency = "1 kHz";
            }
        }
    }
}
