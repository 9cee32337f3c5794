/*
 * Drives the single-value rating page: it builds rows for the SPC, Lr, LD and Lb averages with one
 * position per receiving point, fills them and the Ls result from the current project's
 * SPCResults, and shows an alert for clicked status codes. ViewAppeared attaches the project
 * handler, builds the rows with InitializeParameters and then starts
 * SPCCalculations.CalculateAverages. When the project reports SPCCalculationCompleted while the
 * page is visible, UpdateParameters writes the new values into the existing rows instead of
 * rebuilding them. ViewDisappeared detaches the project handler again.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using Serilog;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using Validation;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class SPCRatingSingleValueViewModel : BaseSpectrumViewModel
    {
        private readonly IWebXiService _webXi;
        private readonly IBKUserDialogs _dialogService;
        private MvxObservableCollection<SPCOverviewAverageModel> _singleValueOverviewCollection;
        public MvxObservableCollection<SPCOverviewAverageModel> SingleValueOverviewCollection
        {
            get => _singleValueOverviewCollection;
            set
            {
                // Moves the status-click subscription from the old rows to the new ones, and also
                // detaches the old rows from their positions.
                UnsubscribeEvents(_singleValueOverviewCollection);
                SetProperty(ref _singleValueOverviewCollection, value);
                SubScribeEvents(value);
            }
        }

        /// <summary>
        /// Starts as an empty result row with a fixed color, zero decimals, status 0 and no
        /// frequency; InitializeParameters later names it Ls and fills its value.
        /// </summary>
        private SPCResultModel _resultParameter = new SPCResultModel { Value = GeneralHelper.TodB100Float(-32768), Color = Color.FromArgb(28, 80, 115), DisplayColor = Color.FromArgb(28, 80, 115), ImageColor = Color.FromArgb(28, 80, 115), NumberOfDecimals = 0, Status = 0, Frequency = "", IsResultParameter = true };
        public SPCResultModel ResultParameter
        {
            get => _resultParameter;
            set => SetProperty(ref _resultParameter, value);
        }


        public SPCRatingSingleValueViewModel(IMeasurementService measurementService,
             IMvxTextProvider textProvider,
             IProjectService projectService,
             IPlotService plotService,
               IWebXiService webXi,
            IBKUserDialogs userDialogs)
            : base(measurementService, projectService, plotService, textProvider)
        {
            ProjectService = projectService;
            MeasurementService = measurementService;
            _webXi = webXi;
            _dialogService = userDialogs;

            // Subscribed here and again in ViewAppeared; removing first keeps a single
            // subscription.
            ProjectService.PropertyChanged -= ProjectService_PropertyChanged;
            ProjectService.PropertyChanged += ProjectService_PropertyChanged;
        }

        private void ProjectService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The handler stays attached from construction onward, so the IsVisible check stops a
            // hidden page from refreshing.
            if (e.PropertyName == "SPCCalculationCompleted"
                && IsVisible)
                UpdateParameters();
        }
        public void SetTheme(Color newColor)
        {
            // Changes the colors on the existing object in place; ResultParameter itself is not
            // replaced, so this method raises no change notification for it.
            _resultParameter.Color = newColor;
            _resultParameter.DisplayColor = newColor;
            _resultParameter.ImageColor = newColor;
        }

        private void UpdateParameters()
        {
            var spcresults = ProjectService?.CurrentProject?.SPCResults;
            // There is nothing to refresh before InitializeParameters has built the rows, or while
            // the project has no results.
            if (spcresults == null || SingleValueOverviewCollection == null)
                return;
            // A missing key yields a default pair with a null Key, hence the checks below; the Ls
            // value shown is the first entry that is not NaN, and it is cleared when Ls is absent.
            var keyValueData = spcresults.FirstOrDefault(r => r.Key.Name == SPCSingleValue.Ls.ToString());

            if (keyValueData.Key != null && keyValueData.Value != null)
            {
                ResultParameter.SingleValue = keyValueData.Value.FirstOrDefault(v => !float.IsNaN(v.Value));
            }
            else
            {
                ResultParameter.SingleValue = null;
            }

            foreach (var overview in SingleValueOverviewCollection)
            {
                // Rows are matched by LocalizedAverage, which InitializeParameters sets to the
                // enum name, so it equals the result key; rows without results keep their previous
                // values.
                var data = spcresults.FirstOrDefault(r => r.Key.Name == overview.LocalizedAverage);

                if (data.Key == null || data.Value == null)
                {
                    continue;
                }
                foreach (var position in overview.OverViewPositions)
                {
                    // Each position takes the entry carrying its number, or null when the results
                    // have none for it.
                    var value = data.Value.FirstOrDefault(v => v.PositionNumber == position.Position);
                    position.SingleValue = value;
                }
            }
            // Re-attaching is harmless because SubScribeEvents removes before adding; the final
            // notification makes bound views re-read the updated rows.
            SubScribeEvents(SingleValueOverviewCollection);
            RaisePropertyChanged(() => SingleValueOverviewCollection);
        }

        private void SubScribeEvents(MvxObservableCollection<SPCOverviewAverageModel> collection)
        {
            foreach (var overview in collection)
            {
                overview.StatusClickedEvent -= Average_StatusClickedEvent;
                overview.StatusClickedEvent += Average_StatusClickedEvent;
            }
        }

        private void UnsubscribeEvents(MvxObservableCollection<SPCOverviewAverageModel> collection)
        {
            if (collection == null) return;
            foreach (var overview in collection)
            {
                // Also detaches each row from its positions, so dropped rows stop forwarding
                // selection and status events.
                overview.UnsubscribeEvents(overview.OverViewPositions);
                overview.StatusClickedEvent -= Average_StatusClickedEvent;

            }
        }

        private void Average_StatusClickedEvent(object sender, long status)
        {
            // Codes with no text, or only whitespace, raise no dialog.
            var message = StatusMessageHelper.GetStatusMessage(status);
            if (!string.IsNullOrWhiteSpace(message))
                _dialogService.Alert(message);
        }

        private void InitializeParameters()
        {
            // Without a WebXi connection the rows are not rebuilt, and any earlier collection
            // stays in place.
            if (!_webXi.Connected) return;
            var singleValueOverviewCollection = new MvxObservableCollection<SPCOverviewAverageModel>();
            var spcresults = ProjectService.CurrentProject?.SPCResults;

            // Ls is the headline value, and its status is reset to 0 on each rebuild.
            ResultParameter.ParameterName = SPCSingleValue.Ls.ToString();
            ResultParameter.DisplayName = SPCSingleValue.Ls.ToString();
            ResultParameter.Status = 0;
            if (spcresults != null)
            {
                var keyValueData = spcresults.FirstOrDefault(r => r.Key.Name == SPCSingleValue.Ls.ToString());

                if (keyValueData.Key != null && keyValueData.Value != null)
                {
                    ResultParameter.SingleValue = keyValueData.Value.FirstOrDefault(v => !float.IsNaN(v.Value));
                }
            }
            // Rows are added in this order. SPC is unitless; Lr, LD and Lb are shown in dB, both
            // on the row and on its positions.
            var singleValues = new[] { SPCSingleValue.SPC, SPCSingleValue.Lr, SPCSingleValue.LD, SPCSingleValue.Lb };

            int? spcNoOfRPMic = ProjectService.CurrentProject?.AppSetup?.SPCNoOfRPMic;

            foreach (var singleValue in singleValues)
            {
                MvxObservableCollection<SPCOverviewPositionModel> overViewPositons = new MvxObservableCollection<SPCOverviewPositionModel>();
                // One position per receiving point, numbered from 1: a count of 3 gives positions
                // 1 to 3, each named with the ReceivingPointPrefix text plus its number. A null
                // count compares false, so the rows get no positions.
                for (int i = 1; i <= spcNoOfRPMic; i++)
                {
                    var keyValue = spcresults?.FirstOrDefault(r => r.Key.Name == singleValue.ToString());
                    var singleValueData = keyValue?.Value?.FirstOrDefault(v => v.PositionNumber == i);
                    overViewPositons.Add(new SPCOverviewPositionModel
                    {
                        PositionName = $"{GetText("ReceivingPointPrefix")}{i}",
                        Position = i,
                        Unit = singleValue == SPCSingleValue.SPC ? "" : "dB",
                        NumberOfDecimals = 0,
                        Type = singleValue,
                        SingleValue = singleValueData
                    });

                }
                singleValueOverviewCollection.Add(new SPCOverviewAverageModel
                {
                    LocalizedAverage = singleValue.ToString(),
                    Unit = singleValue == SPCSingleValue.SPC ? "" : "dB",
                    NumberOfDecimals = 0,
                    Type = singleValue,
                    OverViewPositions = overViewPositons
                });
            }

            // Assigning through the property detaches the previous rows and subscribes the new
            // ones to status clicks.
            SingleValueOverviewCollection = singleValueOverviewCollection;
        }

        public override void ViewAppeared()
        {
            base.ViewAppeared();
            StatusBarFrequencyMessage.PublishStatuBarFrequency(this, null, true, null);
            IsBusy = false;

            // Attached again here because ViewDisappeared removed it.
            ProjectService.PropertyChanged -= ProjectService_PropertyChanged;
            ProjectService.PropertyChanged += ProjectService_PropertyChanged;
            // The rows are built before the averages are started, so UpdateParameters, run on
            // SPCCalculationCompleted, has rows to fill.
            InitializeParameters();
            SPCCalculations.CalculateAverages(ProjectService);
        }

        public override void ViewDisappeared()
        {
            ProjectService.PropertyChanged -= ProjectService_PropertyChanged;
            base.ViewDisappeared();
        }

        protected override void UpdateMeasServiceSubscriptions()
        {
            base.UpdateMeasServiceSubscriptions();
        }

        /// <summary>
        /// Left empty, so live measurement values do not change this page.
        /// </summary>
        protected override void MeasurementService_OnMeasurementValue(object sender, MeasurementValueEventArgs e)
        {
        }

        protected override void MeasService_OnReset()
        {
            // An index outside the current partition's frequency range falls back to the
            // IndexOf1000Hz band, with Category reset to -1.
            if (SelectedIndex < 0 || SelectedIndex >= ProjectService.CurrentProject.CurrentPartition.FrequencyRange.Length)
            {
                SelectedIndex = ProjectService.CurrentProject.CurrentPartition.FrequencyRange.IndexOf1000Hz;
                Category = -1;
            }
        }
    }
}
