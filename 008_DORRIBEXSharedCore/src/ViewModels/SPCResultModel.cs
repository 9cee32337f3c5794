/*
 * Cell model for the result parameter. DisplayValue formats either a single result value or the
 * spectrum level at the selected frequency band. Setting Spectrum, SingleValue or Frequency raises
 * a DisplayValue change so that bound cells redraw.
 */
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using System;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class SPCResultModel : SpectrumCellModel
   {
        public bool Bold { get; set; }

        private CPBSpectrum _spectrum;

        public CPBSpectrum Spectrum
        {
            get { return _spectrum; }
            set
            {
                _spectrum = value;
                RaisePropertyChanged("DisplayValue");
            }
        }

        public SPCResultValue _singleValue;

        public SPCResultValue SingleValue
        {
            get { return _singleValue; }
            set
            {
                _singleValue = value;
                RaisePropertyChanged("DisplayValue");
                RaisePropertyChanged("Status");
            }
        }

        public override string DisplayValue
        {
            // A parameter named None shows empty text. The level starts from a SingleValue that
            // has an axis descriptor, otherwise NaN. A spectrum with a frequency label then
            // overrides it, and float.MinValue becomes NaN. A unit of None uses plain formatting;
            // any other unit goes through DBConverter, with a trailing question mark when
            // AddQuestionMark is set.
            get
            {
                if (ParameterName == "None")
                    return string.Empty;

                float level;
                if (SingleValue != null && SingleValue.AxisDescriptor != null)
                    level = SingleValue.Value;
                else
                    level = float.NaN;

                if ((Spectrum == null || string.IsNullOrEmpty(this.Frequency)) && SingleValue == null)
                    level = float.NaN;
                else if (Spectrum != null && !string.IsNullOrEmpty(this.Frequency))
                {
                    var index = Spectrum.AxisDescriptor.IndexFromFrequency(Frequency);
                    // The band index is shifted by FirstValue to get an offset into Values; for
                    // example, index 12 with FirstValue 2 reads Values[10].
                    level = Spectrum.Values[index - Spectrum.AxisDescriptor.FirstValue] == float.MinValue
                        ? float.NaN
                        : Spectrum.Values[index - Spectrum.AxisDescriptor.FirstValue];
                }

                if (Unit == "None")
                    return GeneralHelper.FormatValue(level, NumberOfDecimals);
                return string.Format("{0}{1}", DBConverter.Convert(level, null, NumberOfDecimals, null), AddQuestionMark ? "?" : "");
            }
        }

        public override string Frequency
        {
            get { return base.Frequency; }
            set
            {
                base.Frequency = value;
                RaisePropertyChanged("DisplayValue");
            }
        }

        public double FontSize { get; set; } = 14;
    }
}
