/*
 * Presents one partition as a result row. The constructor copies rooms, area, test type, target
 * and note from a Partition, and keeps the text provider, project and settings for later lookups.
 * MeasuredLevelValue starts as NaN and is assigned afterwards; until both it and the target are
 * numbers, Difference shows "---". Reading Difference compares the measured level with the target
 * and, as a side effect, sets PassFail, treating results inside the uncertainty band as not
 * applicable. That band comes from UncertaintyValue, which maps the chosen target parameter name
 * and the configured situation to a standard uncertainty and scales it by a coverage factor, but
 * only for a listed set of standards.
 */
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using BaPostProcessingVM = DORRIBEX.Shared.Core.Ba.ViewModels.PostProcessingViewModel;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class PartitionResultItem : MvxNotifyPropertyChanged
    {
        #region Private members

        /// <summary>
        /// This is nullable. UncertaintyValue checks it with ?. and yields 0 when it or its
        /// AppSetup is missing.
        /// </summary>
        private readonly IProject? _project;
        private IMvxTextProvider _textProvider;
        private IProgramSettings _programSettings;
        /// <summary>
        /// Decimal places that GeneralHelper.FormatValue uses for MeasuredLevel. It is set once, in
        /// the constructor.
        /// </summary>
        private int _nDecimals = 0;

        /// <summary>
        /// Factors indexed by _programSettings.Coverage in UncertaintyValue. Index 3 picks 1.96,
        /// and an index outside 0 to 5 throws IndexOutOfRangeException.
        /// </summary>
        private float[] Coverages = [1.00f, 1.28f, 1.65f, 1.96f, 2.58f, 3.29f];
        #endregion

        #region Public Fields

        public int ID { get; set; }
        public string SourceRoom { get; set; }
        public string ReceivingRoom { get; set; }
        public Models.ValueDouble PartitionArea { get; set; }
        /// <summary>
        /// Recomputed on each read by multiplying by 10.76391042, the number of square feet in a
        /// square metre, so an area of 10 gives 107.6391042.
        /// </summary>
        public Models.ValueDouble PartitionAreaImperialUnit => new(value: PartitionArea.Value * 10.76391042);
        /// <summary>
        /// Difference treats SuppTask.NOISE one way and every other value as insulation, so this
        /// value decides which direction passes.
        /// </summary>
        public SuppTask TestType { get; set; }
        /// <summary>
        /// StandardUncertainty looks up the TargetParameter string held in this cell; the
        /// constructor leaves the cell empty.
        /// </summary>
        public ComboboxCell TargetParameter { get; set; }
        public Models.ValueDouble TargetLevel { get; set; }

        public double MeasuredLevelValue { get; set; }
        /// <summary>
        /// The value is narrowed to float before formatting, so digits beyond float precision are
        /// lost.
        /// </summary>
        public string MeasuredLevel => GeneralHelper.FormatValue((float)MeasuredLevelValue, _nDecimals);
        public Partition Partition { get; set; }
        /// <summary>
        /// Only a read of this getter updates PassFail, so a binding must read Difference before
        /// PassFail matches the current target, measured level or uncertainty.
        /// </summary>
        public string Difference
        {
            get
            {
                // NaN in either value makes the comparison meaningless, so the state is reset to
                // Unspecified rather than kept from an earlier read.
                if(double.IsNaN(TargetLevel.Value) || double.IsNaN(MeasuredLevelValue))
                {
                    PassFail = PassFailEnums.Unspecified;
                    return "---";
                }
                
               // A positive value means the measured level is above the target.
               double difference = MeasuredLevelValue - TargetLevel.Value;

                // Noise
                if (TestType == SuppTask.NOISE)
                {
                    // For noise, lower is better. A measured level at or below the target but
                    // within the uncertainty below it is NotApplicable. With target 50 and
                    // uncertainty 2, measured 49 is NotApplicable, 47 gives Ok and 51 gives Fail.
                    // With uncertainty 0 the band is empty, so only Ok or Fail can result.
                    if (TargetLevel.Value >= MeasuredLevelValue && MeasuredLevelValue > TargetLevel.Value - UncertaintyValue)
                        PassFail = PassFailEnums.NotApplicable;
                    else
                        PassFail = difference <= 0 ? PassFailEnums.Ok : PassFailEnums.Fail;
                }

                // insulation
                else
                {
                    // For insulation, higher is better, and the band is mirrored. With target 50
                    // and uncertainty 2, measured 51 is NotApplicable, 53 is Ok and 49 is Fail. A
                    // level exactly at target plus uncertainty falls outside the band and is Ok.
                    if (TargetLevel.Value <= MeasuredLevelValue && MeasuredLevelValue < TargetLevel.Value + UncertaintyValue)
                        PassFail = PassFailEnums.NotApplicable;
                    else
                        PassFail = difference >= 0 ? PassFailEnums.Ok : PassFailEnums.Fail;    
                }
               
                

                // Formatted to one decimal place in the current culture, so -3 gives "-3.0".
                return difference.ToString("0.0");
            }
        }

        /// <summary>
        /// A plain auto-property with no change notification; the Difference getter writes it.
        /// </summary>
        public PassFailEnums PassFail { get; set; }

        /// <summary>
        /// Finds the standard uncertainty for a parameter name by comparing it, in order, with
        /// localized texts from _textProvider, and the first matching group wins. Band variants
        /// match the localized name followed directly by the range with no space, for example the
        /// RwC text plus "100-5000". Within a group the value depends on
        /// _programSettings.Situation, and Field shares the default branch with any unlisted
        /// situation. A name that matches no group returns 0, which makes UncertaintyValue 0.
        /// </summary>
        float StandardUncertainty(string parameterName)
        {
            // Rw - Source DIN 14208
            if (parameterName == _textProvider.GetText("", "", "Rw")
                || parameterName == _textProvider.GetText("", "", "R_w")
                || parameterName == _textProvider.GetText("", "", "Dnw")
                || parameterName == _textProvider.GetText("", "", "DnTw"))
            {
                // For example, a name equal to the Rw text in a Laboratory situation returns 1.2.
                switch (_programSettings.Situation)
                {
                    case (int)BaPostProcessingVM.Situations.Laboratory:
                        return 1.2f;
                    case (int)BaPostProcessingVM.Situations.Element:
                        return 0.9f;
                    case (int)BaPostProcessingVM.Situations.Field:
                    default:
                        return 0.4f;
                }
            }

            // RwC - Source EN 16283-1, DIN 14208
            if (parameterName == _textProvider.GetText("", "", "RwC")
                || parameterName == _textProvider.GetText("", "", "R_wC")
                || parameterName == _textProvider.GetText("", "", "DnwC")
                || parameterName == _textProvider.GetText("", "", "DnTwC"))
            {
                switch (_programSettings.Situation)
                {
                    case (int)BaPostProcessingVM.Situations.Laboratory:
                        return 1.3f;
                    case (int)BaPostProcessingVM.Situations.Element:
                        return 0.9f;
                    case (int)BaPostProcessingVM.Situations.Field:
                    default:
                        return 0.5f;
                }
            }

            // RwCtr - Source EN 16283-1, DIN 14208
            if (parameterName == _textProvider.GetText("", "", "RwCtr")
                || parameterName == _textProvider.GetText("", "", "R_wCtr")
                || parameterName == _textProvider.GetText("", "", "DnwCtr")
                || parameterName == _textProvider.GetText("", "", "DnTwCtr"))
            {
                switch (_programSettings.Situation)
                {
                    case (int)BaPostProcessingVM.Situations.Laboratory:
                        return 1.5f;
                    case (int)BaPostProcessingVM.Situations.Element:
                        return 1.1f;
                    case (int)BaPostProcessingVM.Situations.Field:
                    default:
                        return 0.7f;
                }
            }

            // RwC 100-5000 - Source EN 16283-1, DIN 14208
            if (parameterName == $"{_textProvider.GetText("", "", "RwC")}100-5000"
                || parameterName == $"{_textProvider.GetText("", "", "R_wC")}100-5000"
                || parameterName == $"{_textProvider.GetText("", "", "DnwC")}100-5000"
                || parameterName == $"{_textProvider.GetText("", "", "DnTwC")}100-5000")
            {
                // These names match only when the localized base text is followed by "100-5000",
                // so a plain RwC name is caught by the earlier block instead.
                switch (_programSettings.Situation)
                {
                    case (int)BaPostProcessingVM.Situations.Laboratory:
                        return 1.3f;
                    case (int)BaPostProcessingVM.Situations.Element:
                        return 1.1f;
                    case (int)BaPostProcessingVM.Situations.Field:
                    default:
                        return 0.5f;
                }
            }

            // RwCtr 100-5000 - Source EN 16283-1, DIN 14208
            if (parameterName == $"{_textProvider.GetText("", "", "RwCtr")}100-5000"
                || parameterName == $"{_textProvider.GetText("", "", "R_wCtr")}100-5000"
                || parameterName == $"{_textProvider.GetText("", "", "DnwCtr")}100-5000"
                || parameterName == $"{_textProvider.GetText("", "", "DnTwCtr")}100-5000")
            {
                switch (_programSettings.Situation)
                {
                    case (int)BaPostProcessingVM.Situations.Laboratory:
                        return 1.5f;
                    case (int)BaPostProcessingVM.Situations.Element:
                        return 1.1f;
                    case (int)BaPostProcessingVM.Situations.Field:
                    default:
                        return 0.7f;
                }
            }

            // RwC 50-3150 - Source EN 16283-1, DIN 14208
            if (parameterName == $"{_textProvider.GetText("", "", "RwC")}50-3150"
                || parameterName == $"{_textProvider.GetText("", "", "R_wC")}50-3150"
                || parameterName == $"{_textProvider.GetText("", "", "DnwC")}50-3150"
                || parameterName == $"{_textProvider.GetText("", "", "DnTwC")}50-3150")
            {
                switch (_programSettings.Situation)
                {
                    case (int)BaPostProcessingVM.Situations.Laboratory:
                        return 1.3f;
                    case (int)BaPostProcessingVM.Situations.Element:
                        return 1.0f;
                    case (int)BaPostProcessingVM.Situations.Field:
                    default:
                        return 0.7f;
                }
            }

            // RwCtr 50-3150 - Source EN 16283-1, DIN 14208
            if (parameterName == $"{_textProvider.GetText("", "", "RwCtr")}50-3150"
                || parameterName == $"{_textProvider.GetText("", "", "R_wCtr")}50-3150"
                || parameterName == $"{_textProvider.GetText("", "", "DnwCtr")}50-3150"
                || parameterName == $"{_textProvider.GetText("", "", "DnTwCtr")}50-3150")
            {
                switch (_programSettings.Situation)
                {
                    case (int)BaPostProcessingVM.Situations.Laboratory:
                        return 1.5f;
                    case (int)BaPostProcessingVM.Situations.Element:
                        return 1.3f;
                    case (int)BaPostProcessingVM.Situations.Field:
                    default:
                        return 1.0f;
                }
            }
            
            // RwC 50-5000 - Source EN 16283-1, DIN 14208
            if (parameterName == $"{_textProvider.GetText("", "", "RwC")}50-5000"
                || parameterName == $"{_textProvider.GetText("", "", "R_wC")}50-5000"
                || parameterName == $"{_textProvider.GetText("", "", "DnwC")}50-5000"
                || parameterName == $"{_textProvider.GetText("", "", "DnTwC")}50-5000")
            {
                switch (_programSettings.Situation)
                {
                    case (int)BaPostProcessingVM.Situations.Laboratory:
                        return 1.3f;
                    case (int)BaPostProcessingVM.Situations.Element:
                        return 1.1f;
                    case (int)BaPostProcessingVM.Situations.Field:
                    default:
                        return 0.7f;
                }
            }
            
            // RwCtr 50-5000 - Source EN 16283-1, DIN 14208
            if (parameterName == $"{_textProvider.GetText("", "", "RwCtr")}50-5000"
                || parameterName == $"{_textProvider.GetText("", "", "R_wCtr")}50-5000"
                || parameterName == $"{_textProvider.GetText("", "", "DnwCtr")}50-5000"
                || parameterName == $"{_textProvider.GetText("", "", "DnTwCtr")}50-5000")
            {
                switch (_programSettings.Situation)
                {
                    case (int)BaPostProcessingVM.Situations.Laboratory:
                        return 1.5f;
                    case (int)BaPostProcessingVM.Situations.Element:
                        return 1.0f;
                    case (int)BaPostProcessingVM.Situations.Field:
                    default:
                        return 1.0f;
                }
            }
            
            // L'n, w - Source DIN 14208
            if (parameterName == _textProvider.GetText("", "", "Lnw") 
                || parameterName == _textProvider.GetText("", "", "L_nw")
                || parameterName == _textProvider.GetText("", "", "L_nTw"))
            {
                // This group and the next list three names each, not four.
                switch (_programSettings.Situation)
                {
                    case (int)BaPostProcessingVM.Situations.Laboratory:
                        return 1.5f;
                    case (int)BaPostProcessingVM.Situations.Element:
                        return 1.0f;
                    case (int)BaPostProcessingVM.Situations.Field:
                    default:
                        return 0.5f;
                }
            }

            // L'nwCi - Source DIN 14208
            if (parameterName == _textProvider.GetText("", "", "LnwCi")
                || parameterName == _textProvider.GetText("", "", "L_nwCi")
                || parameterName == _textProvider.GetText("", "", "L_nTwCi"))
            {
                switch (_programSettings.Situation)
                {
                    case (int)BaPostProcessingVM.Situations.Laboratory:
                        return 1.5f;
                    case (int)BaPostProcessingVM.Situations.Element:
                        return 1.0f;
                    case (int)BaPostProcessingVM.Situations.Field:
                    default:
                        return 0.6f;
                }
            }

            // Reached when no group matches. UncertaintyValue then becomes 0 and Uncertainty shows
            // "---".
            return 0;
        }

        /// <summary>
        /// Only the standards listed below get a nonzero value. Any other standard, or a missing
        /// project or AppSetup, gives 0, which also empties the NotApplicable band in Difference.
        /// </summary>
        public double UncertaintyValue
        {
            get
            {
                if (_project?.AppSetup != null && (_project.AppSetup.Standard == SuppStd.ASTM89
                                                   || _project.AppSetup.Standard == SuppStd.ISOISI16283_3_2022
                                                   || _project.AppSetup.Standard == SuppStd.ISOISI16283_3_2016
                                                   || _project.AppSetup.Standard == SuppStd.ISONRISO4872017_1a1
                                                   || _project.AppSetup.Standard == SuppStd.ISONRISO4872020_1a1
                                                   || _project.AppSetup.Standard == SuppStd.ISONRISO4872020_0
                                                   || _project.AppSetup.Standard == SuppStd.ISONRISO4872022
                                                   || _project.AppSetup.Standard == SuppStd.ISONRISO4872023
                                                   || _project.AppSetup.Standard == SuppStd.ISONRISO4872024
                                                   || _project.AppSetup.Standard == SuppStd.ISONRISO4872025))
                {
                    // The float product is widened to double. Rw in a Laboratory situation with
                    // coverage index 3 gives 1.2 × 1.96, about 2.352, which Uncertainty shows as
                    // "2.4".
                    return StandardUncertainty(TargetParameter.TargetParameter) *
                           Coverages[_programSettings.Coverage];
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Zero is shown as "---", so an unmatched parameter or an unlisted standard reads as no
        /// uncertainty.
        /// </summary>
        public string Uncertainty => UncertaintyValue == 0 ? "---" : UncertaintyValue.ToString("0.0");
        public StringCell Notes { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// partition and partition.ReceiverRoom are dereferenced without null checks, so both must
        /// be non-null. SourceRoom may be null and becomes an empty string.
        /// </summary>
        public PartitionResultItem(IMvxTextProvider textProvider, IProject project, IProgramSettings programSettings, Partition partition, int nDecimals)
        {
            Partition = partition;
            _nDecimals = nDecimals;
            ID = partition.PartitionID;
            SourceRoom = partition.SourceRoom?.Name ?? string.Empty;
            ReceivingRoom = partition.ReceiverRoom.Name;
            PartitionArea = new Models.ValueDouble(partition.Area);
            TestType = partition.TestType;
            // This starts with no choices, so Enabled is false and the parameter name stays null
            // until the caller fills it.
            TargetParameter = new ComboboxCell();
            TargetLevel = new Models.ValueDouble(partition.Target);
            // NaN marks that no measurement exists yet, which keeps Difference at "---" and
            // PassFail at Unspecified until a value is assigned.
            MeasuredLevelValue = double.NaN;
            Notes = new StringCell(partition.Note);

            // The dependencies are stored after the copied fields; nothing in the constructor
            // reads them, so this order does no harm.
            _project = project;
            _textProvider = textProvider;
            _programSettings = programSettings;
        }

        #endregion
    }
}
