/*
 * Turns one spectrum reading into display text: it picks the band matching the cell's Frequency
 * from a CPBSpectrum and formats it as a T20 time or a decibel string. Setting Spectrum or
 * Frequency raises a change notification for DisplayValue so that bound views re-read the text.
 */
using System;
using MvvmCross.ViewModels;
using MvvmCross.Commands;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Messages;
using Acr.UserDialogs;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models.Settings;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class SpectrumResultModel : SpectrumCellModel
    {
        private CPBSpectrum _spectrum;
        public CPBSpectrum Spectrum
        {
            get => _spectrum;
            set
            {
                _spectrum = value;
                // Only DisplayValue is notified here, and no change event is raised for Spectrum
                // itself.
                RaisePropertyChanged("DisplayValue");
            }
        }

        public override string DisplayValue
        {
            get
            {
                // A cell with no parameter chosen shows blank text.
                if (ParameterName == "None")
                    return string.Empty;

                float value;
                // A missing spectrum or frequency produces NaN, which is then passed to the
                // converters below.
                if (Spectrum == null || string.IsNullOrEmpty(Frequency))
                    value = float.NaN;
                else
                {
                    // IndexFromFrequency returns an absolute band index, and subtracting
                    // FirstValue turns it into a position in Values. For example, index 12 with
                    // FirstValue 10 reads Values[2].
                    var index = Spectrum.AxisDescriptor.IndexFromFrequency(Frequency);
                    // float.MinValue in Values marks a missing reading and is shown as NaN.
                    value = Spectrum.Values[index - Spectrum.AxisDescriptor.FirstValue] == float.MinValue ? float.NaN : Spectrum.Values[index - Spectrum.AxisDescriptor.FirstValue];
                }

                // For unit "None", the inherited Value is formatted with NumberOfDecimals instead
                // of the spectrum reading, and no question mark is appended.
                if (Unit == "s")
                    return $"{T20Converter.Convert(value, null, null, null)}" + (AddQuestionMark ? "?" : "");
                else if (Unit == "None")
                    return GeneralHelper.FormatValue(Value, NumberOfDecimals);
                else
                    return $"{DBConverter.Convert(value, null, null, null)}" + (AddQuestionMark ? "?" : "");
            }
        }

        public override string Frequency
        {
            get
            {
                return base.Frequency;
            }

            set
            {
                base.Frequency = value;
                // DisplayValue depends on the frequency, so it is re-notified after the base
                // setter stores the new value.
                RaisePropertyChanged("DisplayValue");
            }
        }
    }
}
