/*
 * Turns the selected plot marker into a background-sound calculation, and starts audio playback
 * when the space bar is pressed. The add path builds a Calculation from the marker, the project's
 * selected measurements and the current program settings. If the overwrite helper handles it, the
 * method stops there; otherwise a dialog opens, and the project gets the calculation only when the
 * dialog is confirmed. Playback hands off to the main profile view model's play command.
 */
using PRIROLOR.Platform.Communication.WebXi;
using PRIROLOR.Platform.Data.Peltavel;
using PRIROLOR.Platform.Presentation.WPFStyles;
using Microsoft.ApplicationInsights;
using Microsoft.Win32;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.Views;
using System.Data;
using System.Data.Common;
using System.Drawing;
using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using WinForms = System.Windows.Forms;
using ColorHelper = DORRIBEX.Shared.WPF.Helpers.ColorHelper;
using CalculationType = DORRIBEX.Shared.Core.Models.PostProcessing.CalculationType;
using Key = System.Windows.Input.Key;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public partial class MeasurementViewModel : MvxNotifyPropertyChanged
    {
        private void AddCalculation_DropDownItemClicked(object e)
        {
            // Without a selected marker there is no name, colour or marker definition to copy, so
            // nothing happens.
            if (_plotService.SelectedMarker == null) return;

            var calculation = new Calculation
            {
                Name = _plotService.SelectedMarker.Name,
                Number = (_projectService.CurrentProject.Calculations.Count > 0 ? _projectService.CurrentProject.Calculations.Max(c => c.Number) : 0) + 1,
                MeasurementGuids = [.. _projectService.SelectedMeasurements.Select(m => Path.GetFileName(m.MeasurementFolder))],
                CalculationSetup = JsonConvert.SerializeObject(new CalculationSetup(_programSettings)),
                Color = _plotService.SelectedMarker.MarkerBrush.ToOxyColor().ToString(),
                CalculationType = CalculationType.BackgroundSound,
                BackgroundSumMethod = _programSettings.CalculateBackgroundSound ? _programSettings.BackgroundSumMethod : SumMethods.None,
                MarkerSetup = _markerService.GetMarkerSetupSnapshot()
            };
            // When FromMarker yields null, a definition carrying only the marker name is stored
            // instead.
            calculation.Marker = MarkerDefinition.FromMarker(_plotService.SelectedMarker) ?? new MarkerDefinition { Name = _plotService.SelectedMarker.Name };

            CalculationMarkerStore.CloneFromMeasurements(_projectService.CurrentProject, calculation);

            // If the selected row does not hold a Marker, m and sf stay null and the calculation
            // gets the red not-found status.
            var m = _rowObjects[SelectedRow.Row] as Marker;
            // Takes the first statistics function on the marker that is not the CPB variant.
            var sf = m?.RangeFunctions.OfType<StatisticsFunction>().FirstOrDefault(r => r is not StatisticsCPBFunction);
            if (sf != null)
            {
                calculation.BackgroundLevel = sf.BackgroundSound;
                // The CustomPercentile(9000) result is divided by 100 as a float before it is
                // formatted after the sum method.
                calculation.StatusText = string.Format(_textProvider.GetText("", "", "BackgroundSoundCalculationTooltipShort"), calculation.BackgroundSumMethod, sf.CustomPercentile(9000) / 100f);
            }
            else
            {
                calculation.StatusColor = StatusColor.Red;
                calculation.StatusText = _textProvider.GetText("", "", "StatisticsFunctionNotFound");
            }

            // A true result means the helper already dealt with the calculation, so no dialog is
            // shown.
            if (CalculationOverwriteHelper.TryOverwriteSelectedCalculation(_projectService, _plotService, _textProvider, calculation))
            {
                return;
            }

            Window window = Mvx.IoCProvider.Resolve<IProgressService>().MainWindow as Window;
            var addCalculationView = new AddCalculationView(window, calculation);

            // ShowDialog returns a nullable bool, and only an explicit true counts as
            // confirmation.
            if (addCalculationView.ShowDialog() == true)
            {
                // The project is marked dirty before the license check, so it stays dirty even
                // when the warning cancels the add.
                _projectService.CurrentProject.IsDirty = true;
                if (addCalculationView.ViewModel.SelectedParentCalculation != null)
                {
                    // The add is refused when the chosen parent is already part of an assessment
                    // and any measurement used by this calculation disallows assessments.
                    if (_projectService.CurrentProject.Assessments.Any(a => a.CalculationParts.Contains(addCalculationView.ViewModel.SelectedParentCalculation.ID))
                        && _projectService.CurrentProject.Measurements.Any(m => calculation.MeasurementGuids.Contains(Path.GetFileName(m.MeasurementFolder)) &&
                            !m.AllowAssessments))
                    {
                        EnvMessageBox.Show(window, GetText("AssessmentLicenseRequired"), GetText("Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                        return;
                    }
                    addCalculationView.ViewModel.SelectedParentCalculation.Add(calculation);
                }
                // The calculation also goes into the project's flat list when it has been attached
                // to a parent.
                _projectService.CurrentProject.Calculations.Add(calculation);
            }
        }

        private void ViewPlayAudio_KeyDownCommandExecute(object e)
        {
            // Any other key, or an argument that is not KeyEventArgs, is ignored and the event
            // stays unhandled.
            if ((e as KeyEventArgs)?.Key != Key.Space) return;
            // If the selected marker is a sum marker, the audio cannot be played.
            if (_plotService.SelectedMarker == null || MarkerCalculation.IsSumMarker(_plotService.SelectedMarker) || !AudioCanBePlayed) return;

            // Marking the event handled after playback starts keeps the space key from reaching
            // other handlers.
            _mainProfileViewModel.PlaySoundClickedCommand.Execute(null);
            ((KeyEventArgs)e).Handled = true;
        }
    }
}
