using System.Windows;
using MvvmCross.Localization;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Helpers;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    /// A new analysis run while a calculation of the same kind is selected in the project can
    /// replace that calculation's results instead of adding a new calculation.
    /// </summary>
    public static class CalculationOverwriteHelper
    {
        /// <summary>
        /// Asks whether the selected calculation is to be overwritten with the results of the new
        /// one. On yes, the results are copied into it (its name, colour, number and markers stay)
        /// and true is returned: the caller then adds nothing. False when nothing is selected, the
        /// kinds differ or the user declines.
        /// </summary>
        public static bool TryOverwriteSelectedCalculation(IProjectService projectService, IPlotService plotService, IMvxTextProvider textProvider, Calculation calculation)
        {
            var project = projectService?.CurrentProject;
            var selected = project?.SelectedCalculation;
            if (selected == null || calculation == null || ReferenceEquals(selected, calculation) || !IsSameKind(selected, calculation))
                return false;

            var text = string.Format(textProvider.GetText(string.Empty, string.Empty, "OverwriteSelectedCalculation"), selected.Name);
            if (EnvMessageBox.Show(text, textProvider.GetText(string.Empty, string.Empty, "Warning"), MessageBoxButton.YesNo,
                    BKMessageBoxIcons.Question) != MessageBoxResult.Yes)
                return false;

            selected.UpdateResultsFrom(calculation);
            project.IsDirty = true;
            // The views of the selected calculation follow the cursor and marker events.
            plotService?.FireSelectedLiveMarkerUpdated();
            return true;
        }

        private static bool IsSameKind(Calculation a, Calculation b) =>
            a.CalculationType == b.CalculationType || (a.IsTonal && b.IsTonal) || (a.IsImpulsive && b.IsImpulsive);
    }
}
