/*
 * Holds one labelled row of the post-processing parameter editor and mirrors edits into a shared
 * PostProcessingParameter. Setting Value stores it for binding, then compares Name with localised
 * labels to pick which field of Parameter receives it (parameter name, difference parameter name,
 * time or type). Name and Parameter must be set before Value, because the setter reads both.
 */
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using System;

namespace DORRIBEX.Shared.Core.Ba.ViewModels
{
    public class ParameterSetupModel : MvxNotifyPropertyChanged
    {
        private readonly IMvxTextProvider _textProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();

        public PostProcessingParameter Parameter { get; set; }

        private string _name;

        public string Name
        {
            get { return _name; }
            set { SetProperty(ref _name, value); }
        }

        private object _value;

        public object Value
        {
            get { return _value; }
            set
            {
                SetProperty(ref _value, value);
                // Name decides the target field, so a row whose label matches none of the four
                // texts only stores the value and changes nothing in Parameter.
                if (this.Name.Equals(_textProvider.GetText(Constants.PostProcessingSetupLocalisationGroup, "", "PostProcessingParameterParameter")))
                {
                    Parameter.ParameterName = (string)value;
                }
                else if (this.Name.Equals(_textProvider.GetText(Constants.PostProcessingSetupLocalisationGroup, "", "PostProcessingParameterDifferenceParameter")))
                {
                    Parameter.DifferenceParameterName = (string)value;
                }
                else if (this.Name.Equals(_textProvider.GetText(Constants.PostProcessingSetupLocalisationGroup, "", "PostProcessingParameterTime")))
                {
                    // The cast unboxes, so a row with the time label needs a boxed TimeSpan; any
                    // other type throws InvalidCastException here.
                    Parameter.Time = (TimeSpan)value;
                    // Stores the value read back from Parameter, so the row holds what Parameter
                    // now holds.
                    SetProperty(ref _value, Parameter.Time);
                }
                else if (this.Name.Equals(_textProvider.GetText(Constants.PostProcessingSetupLocalisationGroup, "", "PostProcessingParameterType")))
                {
                    Parameter.PostProcessingParameterType = (PostProcessingTypes)value;
                }
            }
        }
    }
}
