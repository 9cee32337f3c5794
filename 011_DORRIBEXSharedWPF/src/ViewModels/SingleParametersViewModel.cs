using System;
using System.Collections.Generic;
using System.Linq;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    /// The single-number ratings of the current partition (all ratings its standard offers for the
    /// selected formula), shown beside the result table.
    /// </summary>
    public class SingleParametersViewModel : BaseViewModel
    {
        private readonly IProjectService _projectService;

        /// <summary>Localized rating name and formatted value, in the standard's order.</summary>
        public MvxObservableCollection<KeyValuePair<string, string>> SingleValues { get; } = new();

        public SingleParametersViewModel(IProjectService projectService, IMvxTextProvider textProvider) : base(textProvider)
        {
            _projectService = projectService;
        }

        public void ClearData() => SingleValues.Clear();

        /// <summary>
        /// Calculates every rating of the current partition on the given band axis. A null axis
        /// (no average) leaves the list empty.
        /// </summary>
        public void SetData(AxisDescriptor axisDescriptor)
        {
            ClearData();
            IProject project = _projectService.CurrentProject;
            if (project == null || axisDescriptor == null)
                return;

            var (paramCol, _) = GetParameterConfigurations(project.AppSetup, project.CurrentPartition, TextProvider, project);
            var values = paramCol.ToDictionary(p => p, _ => float.NaN);
            if (values.Count == 0)
                return;
            ResultCalculation.ResultCalculations(project, axisDescriptor, values);

            // Whole-dB reference curve steps give whole-dB ratings.
            int decimals = project.AppSetup.RefCurveIncrement == Precision.onedB ? 0 : 1;
            foreach (var pair in values)
                SingleValues.Add(new KeyValuePair<string, string>(pair.Key.LocalName, GeneralHelper.FormatValue(pair.Value, decimals)));
        }

        /// <summary>
        /// The ratings the standard offers for the partition's test type and the formula set in the
        /// app setup ("Off" left out), each with its localized name; status is the standard's
        /// default first rating. Empty for test types without a sound insulation rating.
        /// </summary>
        public static (List<ParameterConfiguration> paramCol, short status) GetParameterConfigurations(ProjectAppSetup appSetup, Partition partition, IMvxTextProvider textProvider, IProject project)
        {
            var paramCol = new List<ParameterConfiguration>();
            SuppTask task = partition?.TestType ?? project.CurrentTestType;
            object formula = task switch
            {
                SuppTask.Airborne => appSetup.Formula,
                SuppTask.Impact => appSetup.ImpactFormula,
                SuppTask.Facade => appSetup.FacadeFormula,
                _ => null
            };
            if (formula == null)
                return (paramCol, 0);

            new BACalculation().GetReductionRatingParameters(appSetup.Standard, task, formula, out object[] singleValues, out short[] defaults);
            if (singleValues == null || singleValues.Length == 0)
                return (paramCol, 0);
            short status = Convert.ToInt16(singleValues[defaults[0]]);

            int? bandwidthDelta = partition?.FrequencyRange?.BandwidthDelta;
            foreach (object singleValue in singleValues)
            {
                string name = singleValue.ToString();
                if (name == "Off")
                    continue;
                // Variants over other frequency ranges share one text; the range is appended.
                string localName = Text(textProvider, name.Replace("100_5000", "").Replace("50_3150", "").Replace("50_5000", "").Replace("50_2500", "").Replace("20_2500", ""));
                if (task == SuppTask.Airborne && appSetup.Standard == SuppStd.ISO10140 &&
                    singleValue is Airb_SingleVal.Dnw or Airb_SingleVal.DnwC or Airb_SingleVal.DnwCtr)
                    localName = Text(textProvider, name.Replace("Dn", "Dne"));

                if (name.Contains("100_5000"))
                    localName += bandwidthDelta == 1 ? "125-4000" : "100-5000";
                else if (name.Contains("50_3150"))
                    localName += bandwidthDelta == 1 ? "63-2000" : "50-3150";
                else if (name.Contains("50_5000"))
                    localName += bandwidthDelta == 1 ? "63-4000" : "50-5000";
                else if (name.Contains("50_2500"))
                    localName += bandwidthDelta == 1 ? "63-2000" : "50-2500";
                else if (name.Contains("20_2500"))
                    localName += "20-2500";

                paramCol.Add(new ParameterConfiguration { Name = name, LocalName = localName });
            }
            return (paramCol, status);
        }

        private static string Text(IMvxTextProvider textProvider, string key) => textProvider.GetText(string.Empty, string.Empty, key);
    }
}
