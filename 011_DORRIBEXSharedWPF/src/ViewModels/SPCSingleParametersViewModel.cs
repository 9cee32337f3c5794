using System.Collections.Generic;
using System.Linq;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    /// The speech privacy single values of one level type (SPC, Ls, Lr, Lb, LD) per receiving
    /// position, as SPCCalculations left them in the project's SPC results.
    /// </summary>
    public class SPCSingleParametersViewModel : BaseViewModel
    {
        private readonly IProjectService _projectService;

        /// <summary>Position name and formatted value (one decimal), by position number.</summary>
        public MvxObservableCollection<KeyValuePair<string, string>> SingleValues { get; } = new();

        public SPCSingleParametersViewModel(IProjectService projectService, IMvxTextProvider textProvider) : base(textProvider)
        {
            _projectService = projectService;
        }

        public void ClearData() => SingleValues.Clear();

        public void SetData(SPCSingleValue singleValue)
        {
            ClearData();
            var results = _projectService.CurrentProject?.SPCResults?.FirstOrDefault(r => r.Key.Name == singleValue.ToString()).Value;
            if (results == null)
                return;
            foreach (var result in results.OrderBy(r => r.PositionNumber))
                SingleValues.Add(new KeyValuePair<string, string>($"{GetText("Position")} {result.PositionNumber}", GeneralHelper.FormatValue(result.Value, 1)));
        }
    }
}
