using Plugin.BLE.Abstractions.Contracts;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using System.Collections.Concurrent;

namespace DORRIBEX.Shared.Core.ViewModels
{
    /// <summary>
    /// Table cell that shows a criterion message in place of the measured value when IsCriterion is
    /// set.
    /// </summary>
    public class CriterionCellModel : SpectrumCellModel
    {
        private string _criterion;

        /// <summary>
        /// Message (criterion) shown when the measured value is outside the 
        /// criterion range
        /// </summary>
        public string Criterion
        { 
            get { return _criterion; }
            set 
            {
                _criterion = value;
                // DisplayValue depends on Criterion, so bindings on DisplayValue must be told to
                // refresh; changing IsCriterion raises no notification.
                RaisePropertyChanged("DisplayValue");
            }
        }

        /// <summary>
        /// Returns the Criterion if IsCriterion is true, otherwise it returns the measurement value
        /// </summary>
        public override string DisplayValue
        {
            get
            {
                if(IsCriterion)
                    return Criterion;
                // Background results: "None" is a plain rating number, "Hz" the decisive band.
                if (ParameterName != "None" && (Unit == "None" || Unit == "Hz"))
                    return GeneralHelper.FormatValue(Value, NumberOfDecimals) + (Unit == "Hz" ? " Hz" : "");
                return base.DisplayValue;
            }
        }

        public bool IsCriterion { get; set; } = false;
    }
}
