/*
 * Drives a rating spectrum screen made of six cells and a plot. The cells are a reference curve, a
 * result curve, an empty separator and three single values, and the plot shows the reference and
 * result spectra. InitializeParameters rebuilds the cells from ResultCalculation's current formula
 * and single-value settings, plots the two curves and fits the level axis; UpdateLegends then
 * fills each cell with its value at the selected band or broadband entry. Tapping a cell opens a
 * selection screen, and the reply arrives as a ParameterSelectionMessage; OnParameterChanged
 * writes the choice back into ResultCalculation, recalculates and rebuilds.
 * GetParameterConfigurations lists the choices for the cell held in _parameterIndex, so every
 * caller sets that field first, and for single-value cells it can itself reset settings and
 * recalculate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

using Acr.UserDialogs;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;

using OxyPlot;


using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using static DORRIBEX.Shared.Core.Models.Measurement;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class RatingSpectrumViewModel : BaseSpectrumViewModel
    {
        #region Private members and properties

        /// <summary>
        /// Subscription to the selection reply, live only between NavigateToParameterSelection and
        /// OnParameterChanged. It is disposed on the reply, before each new navigation and in
        /// Dispose, so at most one is held at a time.
        /// </summary>
        private IDisposable _parameterChangedSubscription;

        private readonly IWebXiService _webXi;
        private readonly IMvxMessenger _messenger;
        private readonly IParameterSelectionService _parameterSelectionService;
        private readonly IMvxNavigationService _navigationService;
        private readonly IBKUserDialogs _dialogService;

        /// <summary>
        /// One calculation object, used to ask which formulas and rating single values the current
        /// standard and test type allow. It is not replaced after construction.
        /// </summary>
        private BACalculation _baCalculation;
        /// <summary>
        /// Cell index that GetParameterConfigurations answers for. The meaningful values are 0
        /// (reference), 1 (result formula) and 3 to 5 (single values); any other value yields an
        /// empty list. InitializeParameters leaves it at 5, and NavigateToParameterSelection sets
        /// it to the tapped cell.
        /// </summary>
        private int _parameterIndex;
        private MvxCommand<int> _parameterSelectionCommand;
        /// <summary>
        /// The argument is the tapped cell's index into Parameters. The command is created on first
        /// access and can run only while IsBusy is false.
        /// </summary>
        public ICommand ParameterSelectionCommand =>
                    _parameterSelectionCommand ?? (_parameterSelectionCommand = new MvxCommand<int>(NavigateToParameterSelection, i => !IsBusy));
        /// <summary>
        /// Created on the first InitializeParameters and handed to every rebuilt result cell, so
        /// all rebuilds share one command instance.
        /// </summary>
        private IMvxCommand<long> _statusCommand;

        /// <summary>
        /// Typed view of the base PlotModel. The constructor stores a ResultSpectrumPlotModel, and
        /// assigning any other plot model type would make this getter throw on the cast.
        /// </summary>
        public ResultSpectrumPlotModel SpectrumPlotModel { get => (ResultSpectrumPlotModel)PlotModel; set => PlotModel = value; }
        /// <summary>
        /// Text color for newly built cells. SetTheme changes only this field, so a new color
        /// appears after the next InitializeParameters.
        /// </summary>
        private System.Drawing.Color _textColor = System.Drawing.Color.FromArgb(0, 55, 90);
        #endregion
        #region Public members and properties
        /// <summary>
        /// Layout after InitializeParameters: 0 reference curve, 1 result formula, 2 empty
        /// separator, 3 to 5 single values. Other methods index it by these fixed positions, so the
        /// order must not change.
        /// </summary>
        public MvxObservableCollection<SpectrumCellModel> Parameters { get; } = new MvxObservableCollection<SpectrumCellModel>();
        #endregion

        public RatingSpectrumViewModel(IMeasurementService measurementService,
                                       IMvxTextProvider textProvider,
                                       IMvxMessenger messenger,
                                       IProjectService projectService,
                                       IPlotService plotService,
                                       IWebXiService webXi,
                                       IParameterSelectionService parameterSelectionService,
                                       IMvxNavigationService navigationService,
                                       IBKUserDialogs userDialogs)
                                    : base(measurementService, projectService, plotService, textProvider)
        {
            ProjectService = projectService;
            MeasurementService = measurementService;
            _messenger = messenger;
            _parameterSelectionService = parameterSelectionService;
            _navigationService = navigationService;
            _dialogService = userDialogs;
            _webXi = webXi;

            // Must be a ResultSpectrumPlotModel for the SpectrumPlotModel cast to succeed.
            PlotModel = new ResultSpectrumPlotModel();
            _baCalculation = new BACalculation();
            // Moving the plot cursor refreshes the cell values at the new position.
            PlotModelCursorAction += PlotModelCursorActionHandler;
            // Removing the handler before adding it keeps a single subscription when both the
            // constructor and ViewAppeared attach it.
            ProjectService.PropertyChanged -= ProjectService_PropertyChanged;
            ProjectService.PropertyChanged += ProjectService_PropertyChanged;
        }

        public void SetTheme(System.Drawing.Color color)
        {
            _textColor = color;
        }

        private void ProjectService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Rebuilds only when calculation completes while the view is visible; ViewDisappeared
            // also detaches this handler.
            if (e.PropertyName == nameof(IProject.CalculationCompleted) && IsVisible)
                InitializeParameters();
        }

        private void PlotModelCursorActionHandler(object sender, EventArgs e)
        {
            UpdateLegends();
        }

        /// <summary>
        /// Picks a starting cursor position. In band mode (Category below zero) it starts at the
        /// first cell's frequency, or at 1 kHz when that lies outside the band range. In broadband
        /// mode it keeps SelectedIndex if it is a valid BBParameters position, else uses 0. It
        /// returns without marking legends initialized when no result has an axis or there are no
        /// cells.
        /// </summary>
        private void InitializeLegends()
        {
            // Any result carrying an AxisDescriptor serves as the axis reference for turning
            // frequencies into array positions.
            var dataSpectrum = ProjectService?.CurrentProject?.Results?.FirstOrDefault(s => s.Value.AxisDescriptor != null).Value;
            if (dataSpectrum == null || Parameters.Count == 0) return;
            if (Category < 0)
            {
                var axisDesc = dataSpectrum.AxisDescriptor;
                // IndexFromFrequency gives an absolute band index, and FirstValue is subtracted to
                // get an array position. If it returns 20 and FirstValue is 14, SelectedIndex
                // becomes 6.
                SelectedIndex = axisDesc.IndexFromFrequency(Parameters.First().Frequency) - axisDesc.FirstValue;
                if (SelectedIndex < 0 || SelectedIndex >= dataSpectrum.AxisDescriptor.NoOfBands)
                {
                    // Falls back to the 1 kHz band when the first cell's frequency maps outside 0
                    // to NoOfBands - 1.
                    SelectedIndex = axisDesc.IndexFromFrequency("1 kHz") - axisDesc.FirstValue;
                    Category = -1;
                    IsLegendInitialized = true;
                }
            }
            else
            {
                // In broadband mode SelectedIndex indexes BBParameters, and an out-of-range value
                // resets to the first broadband entry.
                if (SelectedIndex < 0 || SelectedIndex >= dataSpectrum.BBParameters.Count)
                {
                    SelectedIndex = 0;
                    Category = 0;
                    IsLegendInitialized = true;
                }
            }
            // The cursor is placed in every case, and legends count as initialized even when no
            // fallback was needed.
            UpdateCursor(Category, SelectedIndex);
            IsLegendInitialized = true;
        }

        /// <summary>
        /// Refreshes every cell's Frequency, Value and Status for the current cursor position, then
        /// reports the first non-empty frequency to the status bar. It is called from the cursor
        /// event, from touch handling and at the end of InitializeParameters.
        /// </summary>
        private void UpdateLegends()
        {
            // Re-initializes whenever the cursor has not been placed yet or was left at a negative
            // position.
            if (!IsLegendInitialized || SelectedIndex < 0)
                InitializeLegends();

            // Update Frequency and Values of the parameter cells     
            foreach (var parameter in Parameters)
            {
                // Separator cells (empty DisplayName) get float.MinValue, the same placeholder the
                // axis fitting in InitializeParameters skips. Real cells start as NaN until a
                // spectrum or single value supplies a value.
                parameter.Frequency = "";
                parameter.Value = string.IsNullOrEmpty(parameter.DisplayName) ? float.MinValue : float.NaN;
                // Spectra are matched by result key name. Cells named "None", or with no matching
                // result, keep the reset values.
                var dataSpectrum = ProjectService?.CurrentProject?.Results?.FirstOrDefault(s => s.Key.Name == parameter.ParameterName).Value;
                if (dataSpectrum?.Values != null)
                {
                    if (Category < 0)
                    {
                        // Guards against a band position beyond this spectrum's value array; in
                        // that case the cell keeps an empty frequency and NaN.
                        if (SelectedIndex < dataSpectrum.Values.Length)
                        {
                            var axisDesc = dataSpectrum.AxisDescriptor;
                            // Band values and status are read at SelectedIndex. A missing or
                            // shorter Status is treated as 0.
                            parameter.Frequency = AxisDescriptor.FrequencyFromDescriptors(SelectedIndex, axisDesc.FirstValue, axisDesc.Delta);
                            // The value is read at the band position even when Status is absent.
                            parameter.Value = dataSpectrum.Values[SelectedIndex];
                            parameter.Status = dataSpectrum.Status != null && SelectedIndex < dataSpectrum.Status.Count() ? dataSpectrum.Status[SelectedIndex] : 0;
                        }
                    }
                    else
                    {
                        // In broadband mode the weighting name becomes the cell's frequency label
                        // and the broadband level becomes its value.
                        if (SelectedIndex < dataSpectrum.BBParameters.Count)
                        {
                            var bb = dataSpectrum.BBParameters[SelectedIndex];
                            parameter.Frequency = bb.Weighting.ToString();
                            parameter.Value = bb.Value;
                        }
                    }
                }

                // A matching single value overrides whatever the spectrum gave, whatever the
                // cursor position. It is shown with one decimal when RefCurveIncrement is tenthdB
                // and with none otherwise.
                if (ProjectService?.CurrentProject?.SingleValues != null)
                {
                    if (ProjectService.CurrentProject.SingleValues.Any(s => s.Key.Name == parameter.ParameterName))
                    {
                        var singleParam = ProjectService.CurrentProject.SingleValues.First(s => s.Key.Name == parameter.ParameterName);
                        parameter.Value = singleParam.Value;
                        parameter.NumberOfDecimals = ProjectService.CurrentProject.AppSetup.RefCurveIncrement ==
                            BACalculation.Precision.tenthdB ? 1 : 0;
                    }
                }
            }

            // Only the first cell with a frequency is reported, and only while visible, so a
            // hidden view does not write to the status bar.
            if (IsVisible && Parameters.Any(p => !string.IsNullOrEmpty(p.Frequency)))
                StatusBarFrequencyMessage.PublishStatuBarFrequency(this, Parameters.FirstOrDefault(p => !string.IsNullOrEmpty(p.Frequency)).Frequency, hideElapsed: true);
        }

        /// <summary>
        /// Rebuilds all six cells from the current ResultCalculation settings, replots the
        /// reference and result curves and fits the level axis. Each GetParameterConfigurations
        /// call is preceded by setting _parameterIndex to the cell being built. The single-value
        /// lookups read Parameters[1], so the result cell must be added before them.
        /// </summary>
        private void InitializeParameters()
        {
            // Without a WebXi connection nothing changes: the old cells and plot stay as they
            // were.
            if (!_webXi.Connected)
                return;

            // The test type chooses which family of formula and single-value settings each cell
            // reads.
            var testType = ProjectService.CurrentProject.CurrentTestType;
            Parameters.Clear();
            // With index 0, the next lookup lists reference-curve results.
            _parameterIndex = 0;

            //Parameter 1
            var param = GetParameterConfigurations().Item1;
            // The reference name comes from AirborneReference for every test type.
            string name = ResultCalculation.AirborneReference;
            // If the stored name is not among the offered configurations, the cell shows the
            // localized "None" text and its ParameterName becomes "None".
            Parameters.Add(
                    new SpectrumCellModel
                    {
                        DisplayName = param.Any(s => s.Name == name) ? param.First(s => s.Name == name).LocalName : GetText("None"),
                        ParameterName = param.Any(s => s.Name == name) ? param.First(s => s.Name == name).Name : "None",
                        Value = float.MinValue,
                        Color = _textColor,
                        DisplayColor = _textColor,
                        ImageColor = BKColors.PrimaryGreen,
                        Frequency = "",
                        SpectrumType = SpectrumType.Dashed,
                        Status = 0
                    });

            //Parameter2
            _parameterIndex = 1;
            // The lookup for cell 1 returns the formulas allowed for the current standard and test
            // type.
            var parameterConfig2 = GetParameterConfigurations().Item1;
            // Impact and Facade tests use their own formula setting; every other test type uses
            // Formula.
            name = testType == BACalculation.SuppTask.Impact ? ResultCalculation.ImpactFormula.ToString()
                                : testType == BACalculation.SuppTask.Facade ? ResultCalculation.FacadeFormula.ToString()
                                : ResultCalculation.Formula.ToString();
            // Only this cell gets the status command and IsResultParameter. Its name later decides
            // whether any curve is plotted.
            Parameters.Add(
                    new SpectrumCellModel
                    {
                        DisplayName = parameterConfig2.Any(s => s.Name == name) ? parameterConfig2.First(s => s.Name == name).LocalName : GetText("None"),
                        ParameterName = parameterConfig2.Any(s => s.Name == name) ? parameterConfig2.First(s => s.Name == name).Name : "None",
                        Value = GeneralHelper.TodB100Float(Int16.MinValue),
                        Color = _textColor,
                        DisplayColor = _textColor,
                        ImageColor = _textColor,
                        SpectrumType = SpectrumType.Linear,
                        Status = 0,
                        StatusCommand = _statusCommand ?? (_statusCommand = new MvxCommand<long>(StatusClicked)),
                        IsResultParameter = true
                    });

            //Add a seperation line
            Parameters.Add(
                    new SpectrumCellModel
                    {
                        DisplayName = "",
                        ParameterName = "",
                        Value = float.MinValue,
                        Color = _textColor,
                        DisplayColor = _textColor,
                        Unit = "",
                        Frequency = "",
                        Status = 0,
                    });

            //Parameter 3
            _parameterIndex = 3;
            // For cells 3 to 5 this call may change ResultCalculation's single value for the slot
            // and recalculate, when the stored value is not offered by the current formula. The
            // name read next already reflects that change.
            var parameterConfig3 = GetParameterConfigurations().Item1;
            name = testType == BACalculation.SuppTask.Impact ? ResultCalculation.ImpactSingleValue1.ToString()
                                : testType == BACalculation.SuppTask.Facade ? ResultCalculation.FacadeSingleValue1.ToString()
                                : ResultCalculation.AirborneSingleValue1.ToString();
            Parameters.Add(
                    new SpectrumCellModel
                    {
                        DisplayName = parameterConfig3.Any(s => s.Name == name) ? parameterConfig3.First(s => s.Name == name).LocalName : GetText("None"),
                        ParameterName = parameterConfig3.Any(s => s.Name == name) ? parameterConfig3.First(s => s.Name == name).Name : "None", //First element of the list is selected 
                        Value = GeneralHelper.TodB100Float(Int16.MinValue),
                        Color = _textColor,
                        DisplayColor = _textColor,
                        Frequency = "",
                        Status = 0,
                    });

            //Parameter 4
            _parameterIndex = 4;
            // Same pattern as cell 3 for the second slot; _parameterIndex 4 selects
            // singleValueLock[1] inside GetParameterConfigurations.
            var parameterConfig4 = GetParameterConfigurations().Item1;
            name = testType == BACalculation.SuppTask.Impact ? ResultCalculation.ImpactSingleValue2.ToString()
                                : testType == BACalculation.SuppTask.Facade ? ResultCalculation.FacadeSingleValue2.ToString()
                                : ResultCalculation.AirborneSingleValue2.ToString();
            Parameters.Add(
                    new SpectrumCellModel
                    {
                        DisplayName = parameterConfig4.Any(s => s.Name == name) ? parameterConfig4.First(s => s.Name == name).LocalName : GetText("None"),
                        ParameterName = parameterConfig4.Any(s => s.Name == name) ? parameterConfig4.First(s => s.Name == name).Name : "None",
                        Value = GeneralHelper.TodB100Float(Int16.MinValue),
                        Color = _textColor,
                        DisplayColor = _textColor,
                        Frequency = "",
                        Status = 0,
                    });

            //Parameter 5
            _parameterIndex = 5;
            // Third slot; _parameterIndex 5 selects singleValueLock[2].
            var parameterConfig5 = GetParameterConfigurations().Item1;
            name = testType == BACalculation.SuppTask.Impact ? ResultCalculation.ImpactSingleValue3.ToString()
                                : testType == BACalculation.SuppTask.Facade ? ResultCalculation.FacadeSingleValue3.ToString()
                                : ResultCalculation.AirborneSingleValue3.ToString();
            Parameters.Add(
                    new SpectrumCellModel
                    {
                        DisplayName = parameterConfig5.Any(s => s.Name == name) ? parameterConfig5.First(s => s.Name == name).LocalName : GetText("None"),
                        ParameterName = parameterConfig5.Any(s => s.Name == name) ? parameterConfig5.First(s => s.Name == name).Name : "None",
                        Value = GeneralHelper.TodB100Float(Int16.MinValue),
                        Color = _textColor,
                        DisplayColor = _textColor,
                        Frequency = "",
                        Status = 0,
                    });

            // All series are dropped and the cursor hidden first, so a project without the result
            // parameter leaves an empty plot with no cursor.
            PlotModel.RemoveAllSeries(true);
            SpectrumPlotModel.SetCursorVisibility(false);
            // Presence is tested against result key names, while the curves below are found by
            // each spectrum's ParameterName.
            if (ProjectService.CurrentProject.Results.Any(r => r.Key.Name == Parameters[1].ParameterName))
            {
                SpectrumPlotModel.SetCursorVisibility(true);
                //Reference Curve
                var referenceSpectrum = ProjectService.CurrentProject.Results.Values.
                                FirstOrDefault(v => v.ParameterName == Parameters[0].ParameterName);
                // Each curve is plotted only if found, and ShowSpectrum also skips spectra whose
                // name matches no cell.
                if (referenceSpectrum != null) ShowSpectrum(referenceSpectrum);

                //Result Curve
                var resultSpectrum = ProjectService.CurrentProject.Results.Values.
                                FirstOrDefault(v => v.ParameterName == Parameters[1].ParameterName);
                if (resultSpectrum != null) ShowSpectrum(resultSpectrum);

                // set the axis on algorithmic order from min(ref) - 5 dB to max(Result) + 5 dB
                float minRef = referenceSpectrum == null || !referenceSpectrum.Values.Any(m => m != float.MinValue && !float.IsNaN(m))
                                ? float.NaN
                                : referenceSpectrum.Values.Where(m => m != float.MinValue && !float.IsNaN(m)).Min();
                // Both reference bounds skip the float.MinValue and NaN placeholders. They become
                // NaN when the reference is missing or no real value remains.
                float maxRef = referenceSpectrum == null || !referenceSpectrum.Values.Any(m => m != float.MinValue && !float.IsNaN(m))
                                ? float.NaN
                                : referenceSpectrum.Values.Where(m => m != float.MinValue && !float.IsNaN(m)).Max();
                // Result bounds use the same filtering and are NaN when no real value remains.
                float minResult = resultSpectrum.Values.Any(m => m != float.MinValue && !float.IsNaN(m))
                                ? resultSpectrum.Values.Where(m => m != float.MinValue && !float.IsNaN(m)).Min()
                                : float.NaN;
                float maxResult = resultSpectrum.Values.Any(m => m != float.MinValue && !float.IsNaN(m))
                               ? resultSpectrum.Values.Where(m => m != float.MinValue && !float.IsNaN(m)).Max()
                               : float.NaN;
                // A flat result curve would give a zero-height axis, so it is widened by 1 dB on
                // each side: a minimum and maximum of 40 become 39 and 41. Equals is used because
                // NaN == NaN is false, while float.Equals treats NaN as equal to itself.
                if (!minResult.Equals(float.NaN) && !maxResult.Equals(float.NaN) && minResult == maxResult)
                {
                    minResult -= 1f;
                    maxResult += 1f;
                }
                // With reference bounds, the axis runs from the lower minimum minus 5 to the
                // higher maximum plus 5. A reference of 30 to 60 and a result of 20 to 55 give 15
                // to 65. Without reference bounds the result range is used unpadded.
                SpectrumPlotModel.ZoomDBAxis(Single.IsNaN(minRef) ? minResult : Math.Min(minResult, minRef) - 5, Single.IsNaN(maxRef) ? maxResult : Math.Max(maxResult, maxRef) + 5);
            }

            // Cell values are refreshed after the curves are in place, so they follow the cursor
            // that ShowSpectrum may have moved.
            UpdateLegends();

            // The redraw runs on a worker thread after 100 ms and is not awaited, so this method
            // returns before it happens.
            Task.Run(async () => //Make sure the plot is updated after all curves are added
            {
                await Task.Delay(100).ConfigureAwait(false);
                await PlotModel.InvalidatePlot(true).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Runs when the result cell's status is tapped. With an Ok calculation status, the cell's
        /// status code is turned into a message. Otherwise the calculation status name is used as a
        /// text key and the cell status is ignored.
        /// </summary>
        private void StatusClicked(long status)
        {
            if (ResultCalculation.CalculationStatus == ResultCalculation.CalculationStati.Ok)
            {
                string message = StatusMessageHelper.GetStatusMessage(status);
                _dialogService.Alert(message);
            }
            else
                _dialogService.Alert(this[ResultCalculation.CalculationStatus.ToString()]);
        }

        /// <summary>
        /// Order matters here. The formula is first brought into line with the allowed list, and
        /// the cells are built. ResultCalculations then runs and the cells are built again with its
        /// results. Only after that is the base class activated.
        /// </summary>
        public override void ViewAppeared()
        {
            //Initialize parameters before init base class lists, so the correct adjustments are made when context is changed
            object formula = ProjectService.CurrentProject.CurrentTestType == BACalculation.SuppTask.Impact
                ? (object)ResultCalculation.ImpactFormula
                : ProjectService.CurrentProject.CurrentTestType == BACalculation.SuppTask.Facade
                            ? (object)ResultCalculation.FacadeFormula
                            : ResultCalculation.Formula;

            //Reference Curve is always available
            _parameterIndex = 1;
            // The allowed formula list is also handed to the selection service.
            _parameterSelectionService.Configurations = GetParameterConfigurations().Item1;
            // If the stored formula is not allowed for the current standard and test type, the
            // first allowed one replaces it; an empty list leaves it unchanged. Enum.Parse expects
            // the list names to be members of the matching formula enum.
            if (_parameterSelectionService.Configurations.Any() && _parameterSelectionService.Configurations.All(p => p.Name != formula.ToString()))
            {
                if (ProjectService.CurrentProject.CurrentTestType == BACalculation.SuppTask.Impact)
                    ResultCalculation.ImpactFormula = (BACalculation.Impact_Formula)Enum.Parse(typeof(BACalculation.Impact_Formula), _parameterSelectionService.Configurations[0].Name);
                else if (ProjectService.CurrentProject.CurrentTestType == BACalculation.SuppTask.Facade)
                    ResultCalculation.FacadeFormula = (BACalculation.Facade_Formula)Enum.Parse(typeof(BACalculation.Facade_Formula), _parameterSelectionService.Configurations[0].Name);
                else
                    ResultCalculation.Formula = (BACalculation.Airb_Formula)Enum.Parse(typeof(BACalculation.Airb_Formula), _parameterSelectionService.Configurations[0].Name);
            }
            //In case the configuration of what kind of calcuation should be performed has changed
            StatusBarFrequencyMessage.PublishStatuBarFrequency(this, Parameters.Any() ? Parameters[0].Frequency : "", hideElapsed: true);
            SpectrumPlotModel.IsReference = true;
            // Clearing IsBusy lets ParameterSelectionCommand run again.
            IsBusy = false;
            // Cells are built before ResultCalculations runs, and built a second time afterwards
            // with fresh values.
            InitializeParameters();
            // The axis descriptor comes from the first average's axis configuration, or is null
            // when there is no average or it has no configuration.
            ResultCalculation.ResultCalculations(ProjectService.CurrentProject, ProjectService.CurrentProject.Averages.Keys.FirstOrDefault()?.AxisConfiguration?.AxisDescriptor);
            InitializeParameters();
            ProjectService.PropertyChanged -= ProjectService_PropertyChanged;
            ProjectService.PropertyChanged += ProjectService_PropertyChanged;

            // Restores the band last stored in PlotService.SelectedBandIndex, which
            // TouchPlotHandler writes.
            UpdateCursor(Category, PlotService.SelectedBandIndex);
            //Activate base class after all renderings are done
            base.ViewAppeared();
        }

        public override void ViewDisappeared()
        {
            // Detached so calculation events while hidden do not rebuild; ViewAppeared reattaches
            // the handler.
            ProjectService.PropertyChanged -= ProjectService_PropertyChanged;
            //Deactivate base class to avoid triggering renderings in wrong context
            base.ViewDisappeared();
        }

        #region Private methods

        protected override void UpdateMeasServiceSubscriptions()
        {
            base.UpdateMeasServiceSubscriptions();
        }

        /// <summary>
        /// Live measurement values are ignored by this view.
        /// </summary>
        protected override void MeasurementService_OnMeasurementValue(object sender, MeasurementValueEventArgs e)
        {

        }

        /// <summary>
        /// Plots one spectrum and writes its value at the cursor into every cell with the same
        /// ParameterName. If the cursor lies outside the spectrum's bands, it is moved to 1 kHz in
        /// band mode.
        /// </summary>
        private void ShowSpectrum(CPBSpectrum spectrum)
        {
            string spectrumName = spectrum.ParameterName;
            var parameterInfos = Parameters.Where(x => x.ParameterName == spectrumName).ToList();
            if (!parameterInfos.Any()) return; //Parameter not contained
            if (!IsLegendInitialized)
                InitializeLegends();
            //In case of broadband values , the name shows only the overall value
            if (SelectedIndex < 0 || !(SelectedIndex < spectrum.AxisDescriptor.NoOfBands))
            {
                // IndexFromFrequency minus FirstValue gives an array position, as in
                // InitializeLegends.
                SelectedIndex = spectrum.AxisDescriptor.IndexFromFrequency("1 kHz") - spectrum.AxisDescriptor.FirstValue;
                Category = -1;
            }

            // Cell updates and series changes are made while holding PlotModel.SyncRoot.
            lock (PlotModel.SyncRoot)
            {
                foreach (var parameterInfo in parameterInfos)
                {
                    if (Category < 0)
                    {
                        if (SelectedIndex < spectrum.Values.Length)
                            parameterInfo.Value = spectrum.Values[SelectedIndex];
                        // Status is read only when Status has exactly one entry per value; any
                        // other length gives 0.
                        if (spectrum.Status != null && spectrum.Status.Count() == spectrum.Values.Count())
                            parameterInfo.Status = spectrum.Status[SelectedIndex];
                        else
                            parameterInfo.Status = 0;
                    }
                    else
                    {
                        // Broadband values here are taken at position Category in BBParameters.
                        if (Category < spectrum.BBParameters.Count)
                            parameterInfo.Value = spectrum.BBParameters[Category].Value;
                    }

                    // A series is added once per name and line style; later calls reuse it.
                    if (!PlotModel.SeriesExists(spectrumName, parameterInfo.SpectrumType.ToOxyplotType()))
                        PlotModel.AddSeries(spectrumName, parameterInfo.SpectrumType.ToOxyplotType());
                    // Axis labels are refilled from this spectrum's descriptor on every call.
                    FillLabels(new[] { spectrum.AxisDescriptor });
                    UpdatePlotSpectrumValues(spectrum, parameterInfo);
                }
            }
        }

        /// <summary>
        /// Opens the selection screen for one cell, and the separator (index 2) is ignored. When
        /// there are no choices, an info alert appears instead. Otherwise a one-shot subscription
        /// is made for the reply before navigating.
        /// </summary>
        private void NavigateToParameterSelection(int parameterIndex)
        {
            if (_parameterSelectionService == null || parameterIndex == 2) return; //Sepereation line not needed
            // IsBusy surrounds the configuration lookup, which may recalculate for single-value
            // cells, and blocks the command meanwhile.
            IsBusy = true;
            _parameterIndex = parameterIndex;
            string selectedParam = string.Empty;
            // _parameterIndex must be set before this lookup, since the lookup reads it.
            var param = GetParameterConfigurations().Item1;
            _parameterSelectionService.Configurations = param;
            // parameterIndex indexes Parameters directly, so the cells must already be built.
            selectedParam = Parameters[parameterIndex].ParameterName;
            IsBusy = false;
            if (_parameterSelectionService != null && _parameterSelectionService.Configurations.Count == 0)
            {
                // Dialogs are resolved from the IoC container here; if resolution fails, no alert
                // is shown.
                if (!MvvmCross.Mvx.IoCProvider.TryResolve<IBKUserDialogs>(out IBKUserDialogs bKUserDialogs)) return;
                // The message uses the reference text for cell 0 and the spectrum text for every
                // other cell.
                Acr.UserDialogs.AlertConfig alertConfig = new AlertConfig()
                {
                    Title = GetText("Info"),
                    Message = _parameterIndex == 0 ? GetText("NoReferenceParameters") : GetText("NoSpectrumParameters"),
                    OkText = GetText("OK"),
                };
                bKUserDialogs.Alert(alertConfig);
            }
            else if (!string.IsNullOrEmpty(selectedParam))
            {
                // Any earlier pending subscription is dropped, so only one reply handler exists.
                _parameterChangedSubscription?.Dispose();
                _parameterChangedSubscription = _messenger?.Subscribe<ParameterSelectionMessage>(OnParameterChanged);
                // "None" is offered for every cell except index 1, the result formula cell.
                _navigationService.Navigate<ParameterSelectionViewModel, ParameterSelectionViewModelPrepareData>(new ParameterSelectionViewModelPrepareData()
                {
                    SelectedParameter = selectedParam,
                    ShowNoneOption = !(_parameterIndex == 1), //The reference Parameter cannot be none
                    HideMarker = true
                });
            }
        }

        /// <summary>
        /// Handles the selection reply. It is ignored unless a value arrived and the project has
        /// averages; the subscription is dropped either way.
        /// </summary>
        public void OnParameterChanged(ParameterSelectionMessage parameterMessage)
        {
            _parameterChangedSubscription?.Dispose();
            if (parameterMessage != null && parameterMessage.Value != null && ProjectService.CurrentProject.Averages.Any())
            {
                // _parameterIndex still holds the cell chosen when navigating. The formula is
                // parsed again from Parameters[1] on every change while it holds a formula, even
                // for other cells, so it stays in step with that cell.
                Parameters[_parameterIndex].ParameterName = parameterMessage.Value;
                // While the result cell is "None", the formula settings are left unchanged.
                if (Parameters[1].ParameterName != "None")
                {
                    if (ProjectService.CurrentProject.CurrentTestType == BACalculation.SuppTask.Impact)
                        ResultCalculation.ImpactFormula = (BACalculation.Impact_Formula)Enum.Parse(typeof(BACalculation.Impact_Formula), Parameters[1].ParameterName);
                    else if (ProjectService.CurrentProject.CurrentTestType == BACalculation.SuppTask.Facade)
                        ResultCalculation.FacadeFormula = (BACalculation.Facade_Formula)Enum.Parse(typeof(BACalculation.Facade_Formula), Parameters[1].ParameterName);
                    else
                        ResultCalculation.Formula = (BACalculation.Airb_Formula)Enum.Parse(typeof(BACalculation.Airb_Formula), Parameters[1].ParameterName);
                }

                // Index 0 writes AirborneReference for every test type and does not recalculate
                // before the rebuild.
                if (_parameterIndex == 0)
                {
                    //Reference curve parameter changed in cell
                    ResultCalculation.AirborneReference = Parameters[0].ParameterName;
                }
                else if (_parameterIndex == 1)
                {
                    //Result params must be recalculated when a calc parameter is changes
                    if (ProjectService.CurrentProject.CurrentTestType == BACalculation.SuppTask.Impact)
                    {
                        // The app setup is updated and the project uploaded only when the formula
                        // differs from the stored setup.
                        if (ProjectService.CurrentProject.AppSetup.ImpactFormula != ResultCalculation.ImpactFormula)
                        {
                            ProjectService.UpdateAppSetup(nameof(ProjectAppSetup.ImpactFormula), ResultCalculation.ImpactFormula);
                            (ProjectService as IBaProjectService)?.UploadProjectToSlm(ProjectService.CurrentProject);
                        }
                        // For each slot, _parameterIndex selects which default
                        // GetParameterConfigurations returns in Item2. That default replaces the
                        // slot's single value, so a new formula starts with its default single
                        // values.
                        _parameterIndex = 3;
                        ResultCalculation.ImpactSingleValue1 = (BACalculation.Impact_SingleVal)GetParameterConfigurations().Item2;
                        _parameterIndex = 4;
                        ResultCalculation.ImpactSingleValue2 = (BACalculation.Impact_SingleVal)GetParameterConfigurations().Item2;
                        _parameterIndex = 5;
                        ResultCalculation.ImpactSingleValue3 = (BACalculation.Impact_SingleVal)GetParameterConfigurations().Item2;
                    }
                    else if (ProjectService.CurrentProject.CurrentTestType == BACalculation.SuppTask.Facade)
                    {
                        // Same steps as the Impact branch, using the facade formula and single
                        // values.
                        if (ProjectService.CurrentProject.AppSetup.FacadeFormula != ResultCalculation.FacadeFormula)
                        {
                            ProjectService.UpdateAppSetup(nameof(ProjectAppSetup.FacadeFormula), ResultCalculation.FacadeFormula);
                            (ProjectService as IBaProjectService)?.UploadProjectToSlm(ProjectService.CurrentProject);
                        }
                        _parameterIndex = 3;
                        ResultCalculation.FacadeSingleValue1 = (BACalculation.Facade_SingleVal)GetParameterConfigurations().Item2;
                        _parameterIndex = 4;
                        ResultCalculation.FacadeSingleValue2 = (BACalculation.Facade_SingleVal)GetParameterConfigurations().Item2;
                        _parameterIndex = 5;
                        ResultCalculation.FacadeSingleValue3 = (BACalculation.Facade_SingleVal)GetParameterConfigurations().Item2;
                    }
                    else
                    {
                        // Same steps for every other test type, using the airborne formula and
                        // single values.
                        if (ProjectService.CurrentProject.AppSetup.Formula != ResultCalculation.Formula)
                        {
                            ProjectService.UpdateAppSetup(nameof(ProjectAppSetup.Formula), ResultCalculation.Formula);
                            (ProjectService as IBaProjectService)?.UploadProjectToSlm(ProjectService.CurrentProject);
                        }
                        _parameterIndex = 3;
                        ResultCalculation.AirborneSingleValue1 = (BACalculation.Airb_SingleVal)GetParameterConfigurations().Item2;
                        _parameterIndex = 4;
                        ResultCalculation.AirborneSingleValue2 = (BACalculation.Airb_SingleVal)GetParameterConfigurations().Item2;
                        _parameterIndex = 5;
                        ResultCalculation.AirborneSingleValue3 = (BACalculation.Airb_SingleVal)GetParameterConfigurations().Item2;
                    }
                    //Calculate Results with new Single Values
                    ResultCalculation.ResultCalculations(ProjectService.CurrentProject, ProjectService.CurrentProject.Averages.Keys.First()?.AxisConfiguration?.AxisDescriptor);
                    ProjectService.CurrentProject.OnCalculationCompleted();
                }
                else if (_parameterIndex == 3 || _parameterIndex == 4 || _parameterIndex == 5)
                {
                    //Next three parameters are single Values
                    if (ProjectService.CurrentProject.CurrentTestType == BACalculation.SuppTask.Impact)
                    {
                        // All three slots are parsed again from their cells, not only the changed
                        // one, and "None" is stored as the enum's Off member.
                        ResultCalculation.ImpactSingleValue1 = (BACalculation.Impact_SingleVal)Enum.Parse(
                                    typeof(BACalculation.Impact_SingleVal), Parameters[3].ParameterName == "None" ? "Off" : Parameters[3].ParameterName);
                        ResultCalculation.ImpactSingleValue2 = (BACalculation.Impact_SingleVal)Enum.Parse(
                                typeof(BACalculation.Impact_SingleVal), Parameters[4].ParameterName == "None" ? "Off" : Parameters[4].ParameterName);
                        ResultCalculation.ImpactSingleValue3 = (BACalculation.Impact_SingleVal)Enum.Parse(
                                typeof(BACalculation.Impact_SingleVal), Parameters[5].ParameterName == "None" ? "Off" : Parameters[5].ParameterName);
                    }
                    else if (ProjectService.CurrentProject.CurrentTestType == BACalculation.SuppTask.Facade)
                    {
                        ResultCalculation.FacadeSingleValue1 = (BACalculation.Facade_SingleVal)Enum.Parse(
                                    typeof(BACalculation.Facade_SingleVal), Parameters[3].ParameterName == "None" ? "Off" : Parameters[3].ParameterName);
                        ResultCalculation.FacadeSingleValue2 = (BACalculation.Facade_SingleVal)Enum.Parse(
                                typeof(BACalculation.Facade_SingleVal), Parameters[4].ParameterName == "None" ? "Off" : Parameters[4].ParameterName);
                        ResultCalculation.FacadeSingleValue3 = (BACalculation.Facade_SingleVal)Enum.Parse(
                                typeof(BACalculation.Facade_SingleVal), Parameters[5].ParameterName == "None" ? "Off" : Parameters[5].ParameterName);
                    }
                    else
                    {
                        ResultCalculation.AirborneSingleValue1 = (BACalculation.Airb_SingleVal)Enum.Parse(
                                    typeof(BACalculation.Airb_SingleVal), Parameters[3].ParameterName == "None" ? "Off" : Parameters[3].ParameterName);
                        ResultCalculation.AirborneSingleValue2 = (BACalculation.Airb_SingleVal)Enum.Parse(
                                typeof(BACalculation.Airb_SingleVal), Parameters[4].ParameterName == "None" ? "Off" : Parameters[4].ParameterName);
                        ResultCalculation.AirborneSingleValue3 = (BACalculation.Airb_SingleVal)Enum.Parse(
                                typeof(BACalculation.Airb_SingleVal), Parameters[5].ParameterName == "None" ? "Off" : Parameters[5].ParameterName);
                    }
                    //Calculate Results with new Single Values
                    ResultCalculation.ResultCalculations(ProjectService.CurrentProject, ProjectService.CurrentProject.Averages.Keys.First()?.AxisConfiguration?.AxisDescriptor);
                    ProjectService.CurrentProject.OnCalculationCompleted();
                }
                // The rebuild runs for every handled index, including index 0, which changes only
                // the reference name.
                InitializeParameters();
            }
        }

        /// <summary>
        /// Sends a spectrum's band values and broadband values to the plot series named after the
        /// cell, then redraws. A null spectrum is skipped, and the argument is returned unchanged
        /// in both cases.
        /// </summary>
        private CPBSpectrum UpdatePlotSpectrumValues(CPBSpectrum spectrum, SpectrumCellModel spectrumInfo)
        {
            if (spectrum != null)
            {
                var values = spectrum.Values.Select(x => (double)x).ToArray();
                // Each broadband entry becomes a pair of level and weighting name.
                var bb = spectrum.BBParameters.Select(x => ((double)x.Value, x.Weighting.ToString())).ToArray();
                PlotModel.AddSpectrumValues(spectrumInfo.ParameterName, spectrumInfo.SpectrumType.ToOxyplotType(), values, bb, true, markerColor: System.Drawing.Color.Empty, status: spectrum.Status);
                PlotModel.InvalidatePlot(true);
            }
            return spectrum;
        }

        /// <summary>
        /// Returns the choices for the cell in _parameterIndex together with a short status. For
        /// the result cell the status comes from GetReductionFormulars; for single-value cells it
        /// is the slot's default single value. For single-value cells it also resets a stored slot
        /// setting that the current formula no longer offers, and then recalculates.
        /// </summary>
        private (List<ParameterConfiguration>, short) GetParameterConfigurations()
        {
            var parameterConfigList = new List<ParameterConfiguration>();
            short status = 0;

            if (ProjectService.CurrentProject != null)
            {
                var baCalculation = _baCalculation;
                var suppTask = ProjectService.CurrentProject.CurrentTestType;

                //Reference Curve
                if (_parameterIndex == 0 && ProjectService.CurrentProject.Results?.Keys != null)
                {
                    // Reference choices are the existing result configurations whose name contains
                    // "ShiftedRefCurve"; status stays 0.
                    foreach (var resultConfiguration in ProjectService.CurrentProject.Results.Keys
                        .Where(r => r.Name.Contains("ShiftedRefCurve")))
                    {
                        parameterConfigList.Add(resultConfiguration);
                    }
                }
                else if (_parameterIndex == 1) // Result curve (Settings from study)
                {
                    // Allowed formulas depend on standard, test type, outdoor method and the
                    // traffic flag. Each is listed under its enum name with a localized label.
                    baCalculation.GetReductionFormulars(ProjectService.CurrentProject.AppSetup.Standard, suppTask, ProjectService.CurrentProject.AppSetup.OutDoorMethod,
                                                        ProjectService.CurrentProject.AppSetup.TrafficMeasured, out object[] reductionFlags, out status);
                    foreach (var reductionflag in reductionFlags)
                    {
                        parameterConfigList.Add(new ParameterConfiguration
                        {
                            Name = reductionflag.ToString(),
                            LocalName = GetLocalResultName(reductionflag)
                        });
                    }
                }
                else if (_parameterIndex == 3 || _parameterIndex == 4 || _parameterIndex == 5) //Single Values
                {
                    //No Single Values for reference-curves
                    if (Parameters[1].ParameterName == "None") return (parameterConfigList, status);

                    // Parameters[1] must hold a member name of the formula enum for the test type;
                    // "None" was ruled out just above.
                    object formula = suppTask == BACalculation.SuppTask.Impact ? Enum.Parse(typeof(BACalculation.Impact_Formula), Parameters[1].ParameterName)
                                   : suppTask == BACalculation.SuppTask.Facade ? Enum.Parse(typeof(BACalculation.Facade_Formula), Parameters[1].ParameterName)
                                   : Enum.Parse(typeof(BACalculation.Airb_Formula), Parameters[1].ParameterName);

                    baCalculation.GetReductionRatingParameters(ProjectService.CurrentProject.AppSetup.Standard, suppTask, formula,
                                                            out object[] singleValues, out short[] singleValueLock);
                    // singleValueLock maps a slot to a position in singleValues: cell 3 uses
                    // singleValueLock[0], cell 4 uses [1] and cell 5 uses [2]. The entry at that
                    // position, cast to short, is the slot's default.
                    status = suppTask == BACalculation.SuppTask.Impact ? (short)(BACalculation.Impact_SingleVal)singleValues.GetValue(singleValueLock[_parameterIndex - 3])
                                        : suppTask == BACalculation.SuppTask.Facade ? (short)(BACalculation.Facade_SingleVal)singleValues.GetValue(singleValueLock[_parameterIndex - 3])
                                        : (short)(BACalculation.Airb_SingleVal)singleValues.GetValue(singleValueLock[_parameterIndex - 3]);

                    string name = string.Empty;
                    string localName = string.Empty;
                    bool needSinValueAdj = false;
                    foreach (var singleVal in singleValues)
                    {
                        // Off is never listed; a cell set to "None" is stored as Off by
                        // OnParameterChanged.
                        if (suppTask == BACalculation.SuppTask.Airborne && (BACalculation.Airb_SingleVal)singleVal == BACalculation.Airb_SingleVal.Off)
                            continue;
                        else if (suppTask == BACalculation.SuppTask.Impact && (BACalculation.Impact_SingleVal)singleVal == BACalculation.Impact_SingleVal.Off)
                            continue;
                        else if (suppTask == BACalculation.SuppTask.Facade && (BACalculation.Facade_SingleVal)singleVal == BACalculation.Facade_SingleVal.Off)
                            continue;

                        name = singleVal.ToString();
                        // The text key is the enum name with its frequency-range part removed, so
                        // names that differ only in range share one label.
                        localName = GetText(name.Replace("100_5000", "").Replace("50_3150", "").Replace("50_5000", "").Replace("50_2500", "").Replace("20_2500", ""));
                        // For airborne tests under ISO10140, Dnw, DnwC and DnwCtr use a key with
                        // "Dn" turned into "Dne"; for example "DnwC" becomes "DnewC".
                        if (suppTask == BACalculation.SuppTask.Airborne && ProjectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.ISO10140 &&
                                ((BACalculation.Airb_SingleVal)singleVal == BACalculation.Airb_SingleVal.Dnw || (BACalculation.Airb_SingleVal)singleVal == BACalculation.Airb_SingleVal.DnwC
                                || (BACalculation.Airb_SingleVal)singleVal == BACalculation.Airb_SingleVal.DnwCtr))
                            localName = GetText(name.Replace("100_5000", "").Replace("50_3150", "").Replace("50_5000", "").Replace("Dn", "Dne"));

                        //Dependant on 1/3 or 1/1 lock the singleValues on 100_5000, 50_3150,  50_5000 or 50_2500
                        if (name.Contains("100_5000"))
                            localName += ProjectService?.CurrentProject?.CurrentPartition?.FrequencyRange?.BandwidthDelta == 1 ? "125-4000" : "100-5000";
                        else if (name.Contains("50_3150"))
                            localName += ProjectService?.CurrentProject?.CurrentPartition?.FrequencyRange?.BandwidthDelta == 1 ? "63-2000" : "50-3150";
                        else if (name.Contains("50_5000"))
                            localName += ProjectService?.CurrentProject?.CurrentPartition?.FrequencyRange?.BandwidthDelta == 1 ? "63-4000" : "50-5000";
                        else if (name.Contains("50_2500"))
                            localName += ProjectService?.CurrentProject?.CurrentPartition?.FrequencyRange?.BandwidthDelta == 1 ? "63-2000" : "50-2500";
                        else if (name.Contains("20_2500"))
                            localName += "20-2500";

                        // Name keeps the full enum name for later parsing; only LocalName is
                        // shortened and given a range suffix. A name containing 50_3150 gets
                        // 63-2000 when BandwidthDelta is 1 and 50-3150 otherwise, and 20_2500
                        // always gets 20-2500.
                        parameterConfigList.Add(new ParameterConfiguration
                        {
                            Name = name,
                            LocalName = localName
                        });
                    }
                    // A slot whose stored value is neither Off nor in the offered list is set to
                    // the slot default. Only the branch matching the test type can fire.
                    switch (_parameterIndex)
                    {
                        case 3:
                            if (suppTask == BACalculation.SuppTask.Airborne && ResultCalculation.AirborneSingleValue1 != BACalculation.Airb_SingleVal.Off &&
                                        !parameterConfigList.Any(s => s.Name == ResultCalculation.AirborneSingleValue1.ToString()))
                            {
                                ResultCalculation.AirborneSingleValue1 = (BACalculation.Airb_SingleVal)status;
                                needSinValueAdj = true;
                            }
                            if (suppTask == BACalculation.SuppTask.Impact && ResultCalculation.ImpactSingleValue1 != BACalculation.Impact_SingleVal.Off &&
                                        !parameterConfigList.Any(s => s.Name == ResultCalculation.ImpactSingleValue1.ToString()))
                            {
                                ResultCalculation.ImpactSingleValue1 = (BACalculation.Impact_SingleVal)status;
                                needSinValueAdj = true;
                            }
                            if (suppTask == BACalculation.SuppTask.Facade && ResultCalculation.FacadeSingleValue1 != BACalculation.Facade_SingleVal.Off &&
                                        !parameterConfigList.Any(s => s.Name == ResultCalculation.FacadeSingleValue1.ToString()))
                            {
                                ResultCalculation.FacadeSingleValue1 = (BACalculation.Facade_SingleVal)status;
                                needSinValueAdj = true;
                            }
                            break;
                        case 4:
                            if (suppTask == BACalculation.SuppTask.Airborne && ResultCalculation.AirborneSingleValue2 != BACalculation.Airb_SingleVal.Off &&
                                        !parameterConfigList.Any(s => s.Name == ResultCalculation.AirborneSingleValue2.ToString()))
                            {
                                ResultCalculation.AirborneSingleValue2 = (BACalculation.Airb_SingleVal)status;
                                needSinValueAdj = true;
                            }
                            if (suppTask == BACalculation.SuppTask.Impact && ResultCalculation.ImpactSingleValue2 != BACalculation.Impact_SingleVal.Off &&
                                        !parameterConfigList.Any(s => s.Name == ResultCalculation.ImpactSingleValue2.ToString()))
                            {
                                ResultCalculation.ImpactSingleValue2 = (BACalculation.Impact_SingleVal)status;
                                needSinValueAdj = true;
                            }
                            if (suppTask == BACalculation.SuppTask.Facade && ResultCalculation.FacadeSingleValue2 != BACalculation.Facade_SingleVal.Off &&
                                        !parameterConfigList.Any(s => s.Name == ResultCalculation.FacadeSingleValue2.ToString()))
                            {
                                ResultCalculation.FacadeSingleValue2 = (BACalculation.Facade_SingleVal)status;
                                needSinValueAdj = true;
                            }
                            break;
                        case 5:
                            if (suppTask == BACalculation.SuppTask.Airborne && ResultCalculation.AirborneSingleValue3 != BACalculation.Airb_SingleVal.Off &&
                                        !parameterConfigList.Any(s => s.Name == ResultCalculation.AirborneSingleValue3.ToString()))
                            {
                                ResultCalculation.AirborneSingleValue3 = (BACalculation.Airb_SingleVal)status;
                                needSinValueAdj = true;
                            }
                            if (suppTask == BACalculation.SuppTask.Impact && ResultCalculation.ImpactSingleValue3 != BACalculation.Impact_SingleVal.Off &&
                                        !parameterConfigList.Any(s => s.Name == ResultCalculation.ImpactSingleValue3.ToString()))
                            {
                                ResultCalculation.ImpactSingleValue3 = (BACalculation.Impact_SingleVal)status;
                                needSinValueAdj = true;
                            }
                            if (suppTask == BACalculation.SuppTask.Facade && ResultCalculation.FacadeSingleValue3 != BACalculation.Facade_SingleVal.Off &&
                                        !parameterConfigList.Any(s => s.Name == ResultCalculation.FacadeSingleValue3.ToString()))
                            {
                                ResultCalculation.FacadeSingleValue3 = (BACalculation.Facade_SingleVal)status;
                                needSinValueAdj = true;
                            }
                            break;
                        default:
                            break;
                    }
                    // At most one recalculation per call, and only when a slot changed.
                    if (needSinValueAdj)
                        ResultCalculation.ResultCalculations(ProjectService.CurrentProject, ProjectService.CurrentProject.Averages.Keys.FirstOrDefault()?.AxisConfiguration?.AxisDescriptor);
                }
            }
            return (parameterConfigList, status);
        }

        /// <summary>
        /// Resets the cursor to the partition's 1 kHz index in band mode when SelectedIndex lies
        /// outside the partition's frequency range.
        /// </summary>
        protected override void MeasService_OnReset()
        {
            //Set cursor to the center of the result parameter (suppTask dependant) if the index is out of range for the result axis
            if (SelectedIndex < 0 || !(SelectedIndex < ProjectService.CurrentProject.CurrentPartition.FrequencyRange.Length))
            {
                SelectedIndex = ProjectService.CurrentProject.CurrentPartition.FrequencyRange.IndexOf1000Hz;
                Category = -1;  // bounds are also used for narrowbands in IndexChanged
            }
        }

        /// <summary>
        /// Drops a pending selection subscription, so a late reply no longer reaches this instance.
        /// </summary>
        public void Dispose()
        {
            _parameterChangedSubscription?.Dispose();
        }

        /// <summary>
        /// Handles a tap on the plot. It ignores a null event, an X position of 0 and a plot
        /// without series. Otherwise it shows the cursor at the tapped band and refreshes the
        /// cells.
        /// </summary>
        protected override void TouchPlotHandler(PlotModel model, OxyTouchEventArgs args)
        {
            //Show cursors only of something is pressed
            if (args == null || args.Position.X == 0 || !SpectrumPlotModel.AnySeries()) return;
            SpectrumPlotModel.SetCursorVisibility(true);
            // The tap's X position is mapped to a band position and stored both here and in
            // PlotService, where ViewAppeared reads it back.
            int index = SpectrumPlotModel.GetBandAxisIndex(args.Position.X);
            SelectedIndex = index;
            PlotService.SelectedBandIndex = index;
            SpectrumPlotModel.InvalidatePlot(true);
            UpdateLegends();
        }

        #endregion
    }
}
