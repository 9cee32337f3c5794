#region Using Directives

using MvvmCross.Plugin.Messenger;
using OxyPlot;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using DORRIBEX.Shared.Core.Enums;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using Acr.UserDialogs;
using MvvmCross.ViewModels;
using System.Windows.Input;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using static DORRIBEX.Shared.Core.Models.PostProcessing.ResultCalculation;
using static DORRIBEX.Shared.Core.Helpers.GeneralHelper;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Helpers;

#endregion

namespace DORRIBEX.Shared.Core.ViewModels;

/// <summary>
/// Logical assumptions:
/// After LoadCalculatedAverages has been called average should exist for all functions except L1L2 (only LXLY)
/// </summary>
public class RatingOverviewViewmodel : BaseSpectrumViewModel
{
    private readonly IBKUserDialogs _dialogService;
    /// <summary>
    /// Both commands are created once in the constructor and attached to the initial
    /// _resultParameter; the ??= always creates them because the readonly fields are still null at
    /// that point.
    /// </summary>
    private   readonly IMvxCommand<long> _statusCommand;
    private readonly ICommand _touchCommand;
    private readonly IMvxMessenger _messenger;
    private readonly IParameterSelectionService _parameterSelectionService;
    private readonly IMvxNavigationService _navigationService;
    /// <summary>
    /// Token for the ParameterSelectionMessage subscription; it is disposed before each new
    /// subscription and again when the message arrives, so at most one subscription is live.
    /// </summary>
    private IDisposable _parameterChangedSubscription;
    /// <summary>
    /// Reentrancy guard for PopulateLists: while a rebuild runs, any further call returns at once
    /// instead of rebuilding again.
    /// </summary>
    private bool _isPopulating;

    /// <summary>
    /// Initializes a new instance of the <see cref="RatingOverviewViewmodel"/> class.
    /// </summary>
    /// <param name="measurementService">The current measurement service</param>
    /// <param name="projectService">The current project service</param>
    /// <param name="plotService">The current plot service</param>
    /// <param name="textProvider">The current text provider</param>
    public RatingOverviewViewmodel(IMeasurementService measurementService, IProjectService projectService, IPlotService plotService, IMvxTextProvider textProvider, IMvxMessenger messenger, IParameterSelectionService parameterSelectionService,IMvxNavigationService navigationService,IBKUserDialogs userDialogs)
        : base(measurementService, projectService, plotService, textProvider)
    {
        _messenger = messenger;
        _parameterSelectionService = parameterSelectionService;
        _navigationService = navigationService;
        _dialogService = userDialogs;

        // SpectrumPlotModel hard-casts PlotModel to ResultSpectrumPlotModel, so PlotModel has to
        // hold that type from here on.
        PlotModel = new ResultSpectrumPlotModel();
        // The _resultParameter field initializer has already run at this point, so the model
        // exists and only needs its commands wired.
        _resultParameter.StatusCommand = _statusCommand ??= new MvxCommand<long>(StatusClicked);
        _resultParameter.TouchCommand = _touchCommand ??= new MvxCommand(NavigateToParameterSelection);
    }

    /// <summary>
    /// Accesses the <see cref="SpectrumResultModel"/> with the calculated result
    /// </summary>
    private SpectrumResultModel _resultParameter =new SpectrumResultModel {Value = GeneralHelper.TodB100Float(short.MinValue), Color = Color.FromArgb(28, 80, 115), DisplayColor = Color.FromArgb(28, 80, 115), ImageColor = Color.FromArgb(28, 80, 115), SpectrumType = SpectrumType.Linear, Status = 0, IsResultParameter = true };
    public SpectrumResultModel ResultParameter
    {
        get => _resultParameter;
        set
        {
            SetProperty(ref _resultParameter, value);
        }
    }

    /// <summary>
    /// Accesses the <see cref="ObservableCollection{T}"/> with the calculated averages
    /// </summary>
    private MvxObservableCollection<OverviewAverageModel> _overviewCollection;
    public MvxObservableCollection<OverviewAverageModel> OverviewCollection
    {
        get
        {
            return _overviewCollection;
        }

        set
        {
            // UnsubscribeEvents accepts null, which covers the first assignment; SubScribeEvents
            // iterates the new value directly, so a null collection must not be assigned here.
            UnsubscribeEvents(_overviewCollection);
            SetProperty(ref _overviewCollection, value);
            SubScribeEvents(value);
        }
    }

    /// <summary>
    /// Accesses the text for the remove button
    /// </summary>
    private string _deleteText;
    public string DeleteText
    {
        get
        {
            return _deleteText;
        }

        set
        {
            SetProperty(ref _deleteText, value);
        }
    }

    /// <summary>
    /// Accesses the plot model holding the result bands
    /// </summary>
    public ResultSpectrumPlotModel SpectrumPlotModel
    {
        // The cast throws if PlotModel has been set to any other plot type.
        get { return (ResultSpectrumPlotModel)this.PlotModel; }
        set { PlotModel = value; }
    }

    /// <summary>
    /// Filled by SetupRelationSelection: index 0 is the localized "Total" entry, followed by one
    /// entry per source/position average.
    /// </summary>
    public MvxObservableCollection<string> Relations { get; } = new();
    private string _selectedRelation;
    public string SelectedRelation
    {
        get
        {
            return _selectedRelation;
        }

        set
        {
            SetProperty(ref _selectedRelation, value);
            
            if (value == null)
                return;
            
            // Index 0 is "Total", so ShowingRelation becomes true only for a specific relation; a
            // value missing from the list gives -1 and also false.
            ShowingRelation = Relations.IndexOf(value) > 0;
            // The localized "RelationOnly" text is a format template that receives the selected
            // relation name.
            RelationOnly = string.Format(GetText("RelationOnly"), SelectedRelation);
        }
    }

    private bool _showRelations = false;
    public bool ShowRelations
    {
        get
        {
            return _showRelations;
        }

        set
        {
            SetProperty(ref _showRelations, value);
            // Hiding the relation picker also clears ShowingRelation, so no single relation stays
            // active while the picker is hidden.
            if (value == false)
                ShowingRelation = false;
        }
    }

    private bool _showingRelation;

    public bool ShowingRelation
    {
        get
        {
            return _showingRelation;
        }

        set
        {
            SetProperty(ref _showingRelation, value);
        }
    }

    private string _relationOnly;
    public string RelationOnly
    {
        get
        {
            return _relationOnly;
        }

        set
        {
            SetProperty(ref _relationOnly, value);
        }
    }

    protected void SetupRelationSelection()
    {
        // The selection is captured before the list is cleared so that it can be restored at the
        // end if it still exists.
        var selectedRelation = SelectedRelation;
        Relations.Clear();
        ShowRelations = false;
        // With no project, a single decay, or impulsive excitation, the method returns with an
        // empty list and the picker hidden.
        if (ProjectService.CurrentProject == null || ProjectService.CurrentProject.AppSetup.NoOfDecays == 1 || ProjectService.CurrentProject.AppSetup.Excitation == Excitation.Impulsive)
            return;
        

        ShowRelations = true;

        Relations.Add(GetText("Total"));

        // Keeps averages whose name ends with the CalculateUsing name and whose name is not
        // exactly three characters long, ordered by source number and then by position number.
        var usedSources = ( from a in ProjectService.CurrentProject.Averages where a.Key.Name.EndsWith(ProjectService.CurrentProject.AppSetup.CalculateUsing.ToString()) && a.Key.Name.Length != 3 
            orderby a.Value.SourceNumber, a.Value.PositionNumber
            select a);
        foreach(var relation in usedSources)
            Relations.Add(relation.Key.LocalName.Substring(0,relation.Key.LocalName.Length-4));

        // Assigning through the property also updates ShowingRelation and RelationOnly; a relation
        // that no longer exists falls back to "Total".
        SelectedRelation = Relations.Contains(selectedRelation)? selectedRelation : GetText("Total");
    }

    private (List<ParameterConfiguration> parameterMetadata, short distanceBetweenMics) GetParameterConfigurations()
    {
        var parameterMetadata = new List<ParameterConfiguration>();
        short distanceBetweenMics = 0;
             
        var project = ProjectService.CurrentProject;
        // With no project, the method returns an empty list and a distance of 0.
        if (project == null)
            return (parameterMetadata, distanceBetweenMics);
        
        var calcModel = new BACalculation();
        
        SuppTask task = ProjectService.CurrentProject.CurrentTestType;
        
        // BACalculation decides which result functions apply, based on the standard, test type,
        // outdoor method and traffic setting.
        calcModel.GetReductionFormulars(project.AppSetup.Standard, task, project.AppSetup.OutDoorMethod, project.AppSetup.TrafficMeasured, out var resultFunctions, out distanceBetweenMics);

        foreach (var function in resultFunctions)
        {
            // Name is the enum member name, which ViewAppeared and OnParameterChanged later pass
            // to Enum.Parse, while LocalName is the display text.
            parameterMetadata.Add(new ParameterConfiguration {Name = function.ToString() , LocalName = GetLocalResultName(function)});
        }

        return (parameterMetadata, distanceBetweenMics);
    }

    /// <summary>
    /// Live measurement values are ignored here; the view refreshes through result recalculation
    /// instead.
    /// </summary>
    protected override void MeasurementService_OnMeasurementValue(object sender, MeasurementValueEventArgs e)
    {
        // do nothing, update when result parameter is changing
    }

    /// <summary>
    /// Returns the functions to present slectable curves for
    /// </summary>
    /// <param name="project">The current project</param>
    /// <returns>Enumerable with functions</returns>
    private BACalculation.SuppFunc[] GetRelevantFunctions(IProject project)
    {
        // The list order is the order in which CreateOverviewCollection receives the functions. An
        // impact test with neither LF room gives L2, B2, T2; an airborne test using both LF rooms
        // gives L1, L2, B2, LF_l1, LF_l2, LF_b2, T2.
        var allfuncs = new List<BACalculation.SuppFunc>();
        if (project.CurrentTestType != BACalculation.SuppTask.Impact)
            allfuncs.Add(BACalculation.SuppFunc.L1);
        allfuncs.Add(BACalculation.SuppFunc.L2);
        allfuncs.Add(BACalculation.SuppFunc.B2);
        if (project.CurrentTestType != BACalculation.SuppTask.Impact && ResultCalculation.UseLFProjectSourceRoom(project))
            allfuncs.Add(BACalculation.SuppFunc.LF_l1);
        if (ResultCalculation.UseLFProjectReceiverRoom(project))
        {
            allfuncs.Add(BACalculation.SuppFunc.LF_l2);
            allfuncs.Add(BACalculation.SuppFunc.LF_b2);
        }
        allfuncs.Add(BACalculation.SuppFunc.T2);
        
        return allfuncs.ToArray();
    }

    /// <summary>
    /// View will appear action
    /// </summary>
    public override void ViewAppeared()
    {
        base.ViewAppeared();
        // Must run before CreateOverviewCollection, which receives ShowingRelation, ShowRelations,
        // Relations and SelectedRelation.
        SetupRelationSelection();

        // Unlike SetupRelationSelection, the following lines dereference the project without a
        // null check, so this method requires a current project.
        var currentProject = ProjectService.CurrentProject;
        SpectrumPlotModel.IsReference = false;
        DeleteText = currentProject.AppSetup.PlannedMeasurements ? GetText("Clear") : GetText("Remove");

        // The three formula enums are different types, so the chosen one is boxed as object and
        // later compared and displayed through ToString.
        object currentResultParameter = currentProject.CurrentTestType == SuppTask.Impact ? ResultCalculation.ImpactFormula : currentProject.CurrentTestType == SuppTask.Facade ? ResultCalculation.FacadeFormula : ResultCalculation.Formula;

        // The configurations are stored on the shared service, where the parameter selection view
        // reads them.
        _parameterSelectionService.Configurations = GetParameterConfigurations().parameterMetadata;
        
        // When a non-empty configuration list does not contain the current formula, the first
        // configuration becomes the formula for this test type; Enum.Parse throws if that name is
        // not a member of the target enum.
        if (_parameterSelectionService.Configurations.Any() && _parameterSelectionService.Configurations.All(p => p.Name != currentResultParameter.ToString()))
        {
            if(currentProject.CurrentTestType ==  SuppTask.Impact)
                ResultCalculation.ImpactFormula = (Impact_Formula)Enum.Parse(typeof(Impact_Formula), _parameterSelectionService.Configurations[0].Name);
            else if (currentProject.CurrentTestType ==  SuppTask.Facade)
                ResultCalculation.FacadeFormula = (Facade_Formula)Enum.Parse(typeof(Facade_Formula), _parameterSelectionService.Configurations[0].Name);
            else
                ResultCalculation.Formula = (Airb_Formula)Enum.Parse(typeof(Airb_Formula), _parameterSelectionService.Configurations[0].Name);
            
            // Read again so that the value just written to ResultCalculation is used.
            currentResultParameter = currentProject.CurrentTestType == SuppTask.Impact ? ResultCalculation.ImpactFormula : currentProject.CurrentTestType == SuppTask.Facade ? ResultCalculation.FacadeFormula : ResultCalculation.Formula;
        }

        ResultParameter.ParameterName = currentResultParameter.ToString();
        ResultParameter.DisplayName = GetLocalResultName(currentResultParameter);

        // Null when no result with this parameter name exists yet; the later steps fall back to
        // other axes, an empty frequency and status 0.
        var resultSpectrum = currentProject.Results.Values.FirstOrDefault(v => v.ParameterName == ResultParameter.ParameterName);
        ResultParameter.Spectrum = resultSpectrum;

        // Only one T2 variant (T20 or T30 range) belongs to the current calculation mode; the name
        // of the other one is built here so that it can be filtered out.
        var t2notToUse = GeneralHelper.GetFunctionName(BACalculation.SuppFunc.T2, currentProject.AppSetup.CalculateUsing == CalculateUsing.T20 ? CalculateUsing.T30 : CalculateUsing.T20);
        var averages = RatingOverviewViewmodelHelper.GetAverages(currentProject).Where(a => a.Key.Name != t2notToUse);
        
        // With a source filter set, only averages of that source stay, except that any name
        // containing "T" or "B" (compared upper-invariant) is kept whatever its source.
        if (ResultCalculation.SourceNumberToShow != 0)
            averages = averages.Where(a => a.Value.SourceNumber == ResultCalculation.SourceNumberToShow || a.Key.Name.ToUpperInvariant().Contains("T") || a.Key.Name.ToUpperInvariant().Contains("B"));


        // Primary metadata uses the flags true, true, false and is filtered by source in the same
        // way as the averages.
        var allMetasPrimary = PELTAVELStorageService.LoadMeasurementsAverages(currentProject.CalculationsFile, currentProject.GetCurrentPartitionMeasurementsMetadata(), currentProject, currentProject.CurrentFunction, true, true, false);
        if (ResultCalculation.SourceNumberToShow != 0)
            allMetasPrimary = allMetasPrimary.Where(m => m.Item1.SourceNumber == ResultCalculation.SourceNumberToShow || m.Item1.ParameterName.ToUpperInvariant().Contains("T") || m.Item1.ParameterName.ToUpperInvariant().Contains("B"));

        // Receiver metadata uses the flags false, true, true and is not filtered by source; it may
        // be null, while the primary result is used without a null check.
        var allMetasReceiver = PELTAVELStorageService.LoadMeasurementsAverages(currentProject.CalculationsFile, currentProject.GetCurrentPartitionMeasurementsMetadata(), currentProject, currentProject.CurrentFunction, false, true, true);

        var allMetas = allMetasPrimary.ToList();
        if (allMetasReceiver != null)
            allMetas.AddRange(allMetasReceiver);

        var relevantFunctions = GetRelevantFunctions(currentProject);
        // Assigning through the property unsubscribes the old items and subscribes the new ones.
        OverviewCollection = RatingOverviewViewmodelHelper.CreateOverviewCollection(relevantFunctions, averages, allMetas.AsEnumerable(),
            TextProvider, currentProject, ShowingRelation, ShowRelations, Relations,SelectedRelation);

        // The axis comes from the result, otherwise from the averages; null means there is nothing
        // to plot.
        var currentAxisDescriptor = GetAxisDescriptor(resultSpectrum, OverviewCollection);
        // The band index is kept on PlotService, so a selection made by touch survives leaving and
        // reopening the view.
        SpectrumPlotModel.SelectedIndex = PlotService.SelectedBandIndex;
        SelectedIndex = PlotService.SelectedBandIndex;
        RatingOverviewViewmodelHelper.SetSpectrum(SpectrumPlotModel, resultSpectrum, currentAxisDescriptor);
        SpectrumPlotModel.InvalidatePlot(true);

        // A negative index means no band is selected, so the 1 kHz band is chosen instead, made
        // relative to the axis start: if IndexFromFrequency returns 20 and FirstValue is 10,
        // SelectedIndex becomes 10.
        if (SelectedIndex < 0 && currentAxisDescriptor != null)
            SelectedIndex = currentAxisDescriptor.IndexFromFrequency("1 kHz") - currentAxisDescriptor.FirstValue;

        // An empty string is used when there is no axis; otherwise the plot model formats the band
        // for the current partition.
        var freq = currentAxisDescriptor == null ? string.Empty : SpectrumPlotModel.GetBandValue(SelectedIndex, true, ProjectService.CurrentProject.CurrentPartition);
        
        ResultParameter.Frequency = freq;
        ResultParameter.Status = resultSpectrum == null ? 0 : resultSpectrum.Status[SelectedIndex];
        // Every overview item shows the same band as the result.
        PartitionOverviewViewModelHelper.SetFrequency(OverviewCollection, freq);

        // publish result for peakhold

        StatusBarFrequencyMessage.PublishStatuBarFrequency(this, freq,true);

        // Removing the handler before adding it keeps a single subscription when the view appears
        // repeatedly; the same applies to the project service handler below.
        currentProject.PropertyChanged -= CurrentProject_PropertyChanged;
        currentProject.PropertyChanged += CurrentProject_PropertyChanged;   // make sure we get updated if we change partition etc
        ProjectService.PropertyChanged -= ProjectService_PropertyChanged;
        ProjectService.PropertyChanged += ProjectService_PropertyChanged;   // Get warnings if we do something that is not valid, setting Sourcenumbertouse f.ex
        // The OverviewCollection setter has already subscribed these items, and the -=/+= pairs in
        // SubScribeEvents make this second call harmless.
        SubScribeEvents(OverviewCollection);
    }


    /// <summary>
    /// Sets the theme color
    /// </summary>
    /// <param name="newColor">New theme color</param>
    public void SetTheme(Color newColor)
    {
        // Changes the colours on the existing model instance; ResultParameter itself is not
        // reassigned.
        _resultParameter.Color = newColor;
        _resultParameter.DisplayColor = newColor;
        _resultParameter.ImageColor = newColor;
    }

    /// <summary>
    /// Recalculate the result from the messenger call
    /// </summary>
    /// <param name="sender">The sender</param>
    /// <param name="e">Event arguments</param>
    private void RecalculateResult(object sender, EventArgs e)
    {
        // Only RatingAverageModel senders are handled; any other OverviewAverageModel event is
        // ignored.
        if (sender is not RatingAverageModel average)
            return;

        var project = ProjectService.CurrentProject;


        // Averages are reloaded from storage first so that the lookups below read freshly
        // calculated values.
        PELTAVELStorageService.LoadCalculatedAverages(project);
        // Looks up the average by the exact function name for the current CalculateUsing; the
        // result is null when none matches.
        average.Spectrum= RatingOverviewViewmodelHelper.GetAverages(project).FirstOrDefault(a => a.Key.Name == GeneralHelper.GetFunctionName(average.Function, project.AppSetup.CalculateUsing)).Value;

        // With a source filter set, functions whose name has neither "T" nor "B" are taken instead
        // from an average of that source whose name contains the function name, which can also
        // leave the spectrum null.
        if (ResultCalculation.SourceNumberToShow != 0 && (!average.Function.ToString().ToUpperInvariant().Contains("T") && !average.Function.ToString().ToUpperInvariant().Contains("B")))
            average.Spectrum = RatingOverviewViewmodelHelper.GetAverages(project).FirstOrDefault(a => a.Key.Name.Contains(average.Function.ToString())&& a.Value.SourceNumber == ResultCalculation.SourceNumberToShow).Value;
        


        
        // A change to B2 also refreshes L2. The source check applies even when SourceNumberToShow
        // is 0, so then only averages with source number 0 match.
        if (average.Function == BACalculation.SuppFunc.B2)
        {
            var l2average = OverviewCollection.OfType<RatingAverageModel>()
                ?.FirstOrDefault(o => o.Function == BACalculation.SuppFunc.L2);

            if (l2average != null)
                l2average.Spectrum = RatingOverviewViewmodelHelper.GetAverages(project).FirstOrDefault(a =>
                    a.Key.Name.EndsWith(
                        GeneralHelper.GetFunctionName(l2average.Function, project.AppSetup.CalculateUsing)) &&
                    a.Key.Name != SuppFunc.L1andL2.ToString() && a.Value.SourceNumber == ResultCalculation.SourceNumberToShow).Value;
        }

        // B2 changes, or a position whose measurement number is -1, need a full rebuild of the
        // lists; other changes only update this one average.
        if(average.Function== BACalculation.SuppFunc.B2 || average.OverViewPositions.Any(m=>m.Measurement.MeasurementNumber== -1))
            PopulateLists(project, true);

        // Project metadata is uploaded after every recalculation, whether or not a rebuild
        // happened.
        ProjectService.UploadCurrentProjectMetadata();
    }


    /// <summary>
    /// Project servoce property changed handler
    /// </summary>
    /// <param name="sender">The sender</param>
    /// <param name="e">The event arguments</param>
    private void ProjectService_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (sender is not IProjectService projectService)
            return;
        
        switch (e.PropertyName)
        {
            case nameof(IProject.CurrentTestType):
                // Uses the same three-way formula choice as ViewAppeared; the display name is
                // looked up from the raw parameter name.
                ResultParameter.ParameterName = projectService.CurrentProject.CurrentTestType == SuppTask.Impact ? ResultCalculation.ImpactFormula.ToString(): projectService.CurrentProject.CurrentTestType == SuppTask.Facade ?  ResultCalculation.FacadeFormula.ToString() : ResultCalculation.Formula.ToString();
                ResultParameter.DisplayName = GetText(ResultParameter.ParameterName);
                // ParameterName and DisplayName are set on the same instance, so the change is
                // raised for the whole property to refresh the binding.
                RaisePropertyChanged(nameof(ResultParameter));
                break;
            case nameof(IProject.CalculationCompleted):
                {
                    var resultSpectrum = projectService.CurrentProject.Results.Values.FirstOrDefault(v => v.ParameterName == ResultParameter.ParameterName);
                    var currentAxisDescriptor = GetAxisDescriptor(resultSpectrum, OverviewCollection);
                    // Resets to 1 kHz only when the axis band count matches the partition
                    // frequency range and the index lies past the last band; with 21 bands, an
                    // index of 25 is reset and an index of 20 is kept.
                    if (currentAxisDescriptor != null)
                        if (currentAxisDescriptor.NoOfBands == projectService.CurrentProject.CurrentPartition.FrequencyRange.Length)
                            if (currentAxisDescriptor != null && SelectedIndex >= currentAxisDescriptor.NoOfBands)
                                SelectedIndex = currentAxisDescriptor.IndexFromFrequency("1 kHz") -
                                                currentAxisDescriptor.FirstValue;

                    OverviewAverageModel sourceRoomManualOverview = null;
                    // A selected position takes precedence over the result spectrum, unless the
                    // project uses manual source switching.
                    if (OverviewCollection.Any(c => c.OverViewPositions.Any(p => p.Selected)) && !projectService.CurrentProject.IsManualSwitchingSource)
                    {
                        sourceRoomManualOverview = OverviewCollection.FirstOrDefault(c => c.OverViewPositions.Any(p => p.Selected));
                        RatingOverviewViewmodelHelper.SetSpectrumPlotTo(SpectrumPlotModel, sourceRoomManualOverview, ShowFrequency(SelectedIndex ,OverviewCollection));
                        SpectrumPlotModel.InvalidatePlot(true);
                    }
                    else
                    {
                        RatingOverviewViewmodelHelper.SetSpectrum(SpectrumPlotModel, resultSpectrum, currentAxisDescriptor);
                        SpectrumPlotModel.InvalidatePlot(true);
                    }

                    // The frequency, spectrum and status are refreshed even when the plot shows a
                    // selected average instead of the result.
                    var freq = currentAxisDescriptor == null ? string.Empty : SpectrumPlotModel.GetBandValue(SelectedIndex, true, ProjectService.CurrentProject.CurrentPartition);
                    ResultParameter.Spectrum = resultSpectrum;
                    ResultParameter.Frequency = freq;
                    ResultParameter.Status = resultSpectrum == null ? 0 : resultSpectrum.Status[SelectedIndex];

                    // publish result for peakhold
                    StatusBarFrequencyMessage.PublishStatuBarFrequency(this, freq,true);
                    // A list rebuild without forced loading happens only for these standards, or
                    // for ISO facade with a global loudspeaker, and only when the plot was not
                    // switched to a selected average.
                    if ((projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.ISO16283 ||
                         projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.ISO10140 ||
                         projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.CTEISO16283 ||
                         projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.BREW ||
                         projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.NEN ||
                         projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.NEN2006 ||
                         projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.NEN2019 ||
                         (projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.ISO && projectService.CurrentProject.CurrentTestType == SuppTask.Facade && projectService.CurrentProject.AppSetup.OutDoorMethod == OutDoorMethod.GlobalLoudspeaker))
                        && sourceRoomManualOverview == null)
                        PopulateLists(projectService.CurrentProject, false);
                    break;
                }
        }
    }
    
    private void PopulateLists(IProject project, bool forceLoad)
    {
        // See _isPopulating: a nested call returns without rebuilding.
        if (_isPopulating)
            return;
        _isPopulating = true;

        var t2notToUse = GeneralHelper.GetFunctionName(BACalculation.SuppFunc.T2, project.AppSetup.CalculateUsing == CalculateUsing.T20 ? CalculateUsing.T30 : CalculateUsing.T20);
        // forceLoad is passed through to the helper, so the average data is reloaded when the
        // caller requires it.
        var averages = RatingOverviewViewmodelHelper.GetAverages(project, forceLoad).Where(a => a.Key.Name != t2notToUse);
        
        // Same source filter as in ViewAppeared: names containing "T" or "B" are kept for every
        // source.
        if (ResultCalculation.SourceNumberToShow != 0)
            averages = averages.Where(a => a.Value.SourceNumber == ResultCalculation.SourceNumberToShow || a.Key.Name.ToUpperInvariant().Contains("T") ||  a.Key.Name.ToUpperInvariant().Contains("B"));

        var allMetasPrimary = PELTAVELStorageService.LoadMeasurementsAverages(project.CalculationsFile, project.GetCurrentPartitionMeasurementsMetadata(), project, project.CurrentFunction, true, true, false);
        if (ResultCalculation.SourceNumberToShow != 0)
            allMetasPrimary = allMetasPrimary.Where(m => m.Item1.SourceNumber == ResultCalculation.SourceNumberToShow || m.Item1.ParameterName.ToUpperInvariant().Contains("T") || m.Item1.ParameterName.ToUpperInvariant().Contains("B"));
            

        // The receiver metadata here is loaded with the flags true, true, true.
        var allMetasReceiver = PELTAVELStorageService.LoadMeasurementsAverages(project.CalculationsFile, project.GetCurrentPartitionMeasurementsMetadata(), project, project.CurrentFunction, true, true, true);

        var allMetas = allMetasPrimary.ToList();
        
        if (allMetasReceiver != null)
            allMetas.AddRange(allMetasReceiver);
        
        // The relation list is rebuilt before the collection, because its values are passed to
        // CreateOverviewCollection.
        SetupRelationSelection();

        var relevantFunctions = GetRelevantFunctions(project);
        // Assigning through the property moves the event subscriptions to the new items.
        OverviewCollection = RatingOverviewViewmodelHelper.CreateOverviewCollection(relevantFunctions,
            averages, allMetas.AsEnumerable(), TextProvider,
            project, ShowingRelation, ShowRelations, Relations, SelectedRelation);

        // The new items get the frequency of the band that is already selected.
        PartitionOverviewViewModelHelper.SetFrequency(OverviewCollection, SpectrumPlotModel.GetBandValue(SelectedIndex, true, ProjectService.CurrentProject.CurrentPartition));

        _isPopulating = false;
    }
    
    

    /// <summary>
    /// Eventhandler for changing the curent project
    /// </summary>
    private void CurrentProject_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only a Project instance and these five property names trigger a forced rebuild; every
        // other change is ignored.
        if (sender is not Project project || (e.PropertyName != nameof(project.CurrentReceiverRoom) &&
                                              e.PropertyName != nameof(project.CurrentSourceRoom) &&
                                              e.PropertyName != nameof(project.MeasurementDetached) &&
                                              e.PropertyName != nameof(project.MeasurementMoved) &&
                                              e.PropertyName != nameof(project.CurrentTestType)))
            return;

        PopulateLists(project, true);
    }

    public override void ViewDisappeared()
    {
        // Assumes the current project is the same object that ViewAppeared subscribed to and that
        // it is not null.
        ProjectService.CurrentProject.PropertyChanged -= CurrentProject_PropertyChanged;
        ProjectService.PropertyChanged -= ProjectService_PropertyChanged;
        UnsubscribeEvents(OverviewCollection);
        base.ViewDisappeared();
    }

    private void SubScribeEvents(MvxObservableCollection<OverviewAverageModel> collection)
    {
        // The collection must not be null. Removing each handler before adding it keeps exactly
        // one subscription per item, even when this method runs twice for the same items.
        foreach (var average in collection)
        {
            average.AverageNeedsCalculationEvent -= RecalculateResult;
            average.AverageNeedsCalculationEvent += RecalculateResult;

            average.SelectedPositionChanged -= SelectedPositionChanged;
            average.SelectedPositionChanged += SelectedPositionChanged;

            average.StatusClickedEvent -= Average_StatusClickedEvent;
            average.StatusClickedEvent += Average_StatusClickedEvent;
        }
    }

    private void SelectedPositionChanged(object sender, EventArgs e)
    {
        if(sender is not OverviewAverageModel averageModel)
            return;

        // When any position is selected, the plot shows that average's positions; otherwise it
        // returns to the result spectrum.
        if (averageModel.OverViewPositions.Any(c => c.Selected))
        {
            RatingOverviewViewmodelHelper.SetSpectrumPlotTo(SpectrumPlotModel, averageModel,ShowFrequency(SelectedIndex ,OverviewCollection));
            SpectrumPlotModel.InvalidatePlot(true);
        }
        else
        {
            // The result spectrum is looked up again by parameter name, so the plot shows the
            // latest result after a deselect.
            var resultSpectrum = ProjectService.CurrentProject.Results.Values.FirstOrDefault(v => v.ParameterName == ResultParameter.ParameterName);
            var currentAxisDescriptor = GetAxisDescriptor(resultSpectrum, OverviewCollection);
            RatingOverviewViewmodelHelper.SetSpectrum(SpectrumPlotModel, resultSpectrum, currentAxisDescriptor);
        }
    }

    private bool ShowFrequency(int currentIndex, IEnumerable<OverviewAverageModel> averages)
    {
        // Both callers pass SelectedIndex, so this check and the band check below test the same
        // value.
        if (SelectedIndex == -1)
            return false;
        if (!averages.Any())
            return false;
        // With 21 bands, an index of 21 returns false. If the first average has no spectrum, the
        // lifted comparison is false and this check does not block.
        if (averages.First().Spectrum?.AxisDescriptor?.NoOfBands <= currentIndex)
            return false;
        // This is also true when no average has any positions.
        if (averages.All(a => a.OverViewPositions.All(p => p.Excluded)))
            return false;
        
        return true;
    }
    private void ShowSmileyText(long status)
    {
        // The status value is mapped to a message that is shown in a plain alert.
        var statusText = StatusMessageHelper.GetStatusMessage(status);

        _dialogService.Alert(statusText);
    }

    private void Average_StatusClickedEvent(object sender, long status)
    {
        // A status tap on any average opens the same dialog as the result status tap.
        ShowSmileyText(status);
    }

    private void UnsubscribeEvents(MvxObservableCollection<OverviewAverageModel> collection)
    {
        // Accepts null so the OverviewCollection setter can call it before the first collection
        // exists.
        if (collection == null)
            return;

        foreach (var average in collection)
        {
            // Each average first drops its own subscriptions to its positions.
            average.UnsubscribeEvents(average.OverViewPositions);
            average.AverageNeedsCalculationEvent -= RecalculateResult;
            average.StatusClickedEvent -= Average_StatusClickedEvent;
        }
    }

    /// <summary>
    /// Messenger reset action
    /// </summary>
    protected override void MeasService_OnReset()
    {
        // Implementation intentionally left empty.
    }

    /// <summary>
    /// Handling touch events on the plot
    /// </summary>
    /// <param name="model">The plot model</param>
    /// <param name="touchArgs">The touch arguments</param>
    protected override void TouchPlotHandler(PlotModel model, OxyTouchEventArgs touchArgs)
    {

        // Touches are ignored when the arguments are missing, the model is of another type, X is
        // 0, or the cursor is not visible.
        if (touchArgs == null || model is not ResultSpectrumPlotModel resultModel || touchArgs.Position.X == 0 || !resultModel.IsCursorVisibile())
            return;

        resultModel.SetCursorVisibility(true);

        // Converts the touch X position into a band index on the plot axis.
        var index = resultModel.GetBandAxisIndex(touchArgs.Position.X);
        resultModel.SelectedIndex = index;
        // Stored on PlotService so that ViewAppeared restores this band later.
        PlotService.SelectedBandIndex = index;
        resultModel.InvalidatePlot(true);

        var freq = resultModel.GetBandValue(index, true, ProjectService.CurrentProject.CurrentPartition);
        PartitionOverviewViewModelHelper.SetFrequency(OverviewCollection, freq);
        ResultParameter.Frequency = freq;
        // With no spectrum on the result, the status falls back to 0.
        ResultParameter.Status = ResultParameter?.Spectrum?.Status[index] ?? 0;
        // publish updated frequency for peak hold to use
        StatusBarFrequencyMessage.PublishStatuBarFrequency(this, freq);
    }

   

    /// <summary>
    /// Action for tapping the status image
    /// </summary>
    /// <param name="status">The status of the applicable spectrum/measurement</param>
    private void StatusClicked(long status)
    {
        // The per-status message appears only when the calculation is Ok; otherwise the alert
        // shows the localized text keyed by the calculation status name.
        if (ResultCalculation.CalculationStatus == ResultCalculation.CalculationStati.Ok)
            ShowSmileyText(status);
        else
            _dialogService.Alert(this[ResultCalculation.CalculationStatus.ToString()]);
    }
        
    /// <summary>
    /// Navigate to the parameter selection view
    /// </summary>
    private void NavigateToParameterSelection()
    {
        if(_parameterSelectionService == null) return;

        IsBusy = true;
        var currentParameter = string.Empty;
        // The configurations are rebuilt on every tap, so the selection view sees the formulas
        // that fit the current project settings.
        _parameterSelectionService.Configurations = GetParameterConfigurations().parameterMetadata;
        currentParameter = ResultParameter.ParameterName;
        IsBusy = false;

        // With no configurations, an info alert is shown and no navigation happens.
        if(_parameterSelectionService != null && _parameterSelectionService.Configurations.Count == 0) {
            if(_dialogService == null) return;
            var dialogConfig = new AlertConfig
            {
                Title = GetText("Info"),
                Message = GetText("NoSpectrumParameters"),
                OkText = GetText("OK")
            };
                
            _dialogService.Alert(dialogConfig);
        }
        else if (string.IsNullOrEmpty(currentParameter))
        {
            return;
        }
        else if (!string.IsNullOrEmpty(currentParameter))
        {
            // Pass the current parameter to the selection view
            _parameterChangedSubscription?.Dispose();

            // The subscription is made before navigating so the selection result is caught.
            // MvvmCross messenger subscriptions last only while their token is referenced, which
            // is why it is kept in a field.
            _parameterChangedSubscription = _messenger?.Subscribe<ParameterSelectionMessage>(OnParameterChanged);
            // The selection view opens on the current parameter, without a "none" option and with
            // the marker hidden.
            _navigationService.Navigate<ParameterSelectionViewModel,
                ParameterSelectionViewModelPrepareData>(
                new ParameterSelectionViewModelPrepareData
                {
                    SelectedParameter = currentParameter,
                    ShowNoneOption = false,
                    HideMarker = true
                });
        }
    }
    
    /// <summary>
    /// Message for handling change of parameter selection
    /// </summary>
    /// <param name="parameterMessage">The selected parameter</param>
    public void OnParameterChanged(ParameterSelectionMessage parameterMessage)
    {
        // Disposed first, so each navigation handles a single selection message.
        _parameterChangedSubscription?.Dispose();

        // Nothing changes for an empty message, or when the project has no averages, since the
        // recalculation below reads the first average key.
        if (parameterMessage == null ||
            parameterMessage.Value == null ||
            !ProjectService.CurrentProject.Averages.Any())
            return;


        // The value must be a member name of the enum for the current test type, otherwise
        // Enum.Parse throws.
        var currentResultParameter = parameterMessage.Value;
        if (ProjectService.CurrentProject.CurrentTestType == SuppTask.Impact)
            ResultCalculation.ImpactFormula = (Impact_Formula) Enum.Parse(typeof(Impact_Formula), currentResultParameter);
        else if (ProjectService.CurrentProject.CurrentTestType == SuppTask.Facade)
            ResultCalculation.FacadeFormula = (Facade_Formula) Enum.Parse(typeof(Facade_Formula), currentResultParameter);
        else ResultCalculation.Formula = (Airb_Formula) Enum.Parse(typeof(Airb_Formula), currentResultParameter);

        if (ProjectService.CurrentProject.CurrentTestType == SuppTask.Impact)
        { 
            // The app setup is written only when the formula actually differs from it, and only
            // then is the project uploaded, if the service implements IBaProjectService.
            if (ProjectService.CurrentProject.AppSetup.ImpactFormula != ResultCalculation.ImpactFormula)
            {
                ProjectService.UpdateAppSetup("ImpactFormula", ResultCalculation.ImpactFormula);
                (ProjectService as IBaProjectService)?.UploadProjectToSlm(ProjectService.CurrentProject);
            }
        }
        else if (ProjectService.CurrentProject.CurrentTestType == SuppTask.Facade)
        {
            if (ProjectService.CurrentProject.AppSetup.FacadeFormula != ResultCalculation.FacadeFormula)
            {
                ProjectService.UpdateAppSetup("FacadeFormula", ResultCalculation.FacadeFormula);
            (ProjectService as IBaProjectService)?.UploadProjectToSlm(ProjectService.CurrentProject);
            }
        }
        else
        {
            if (ProjectService.CurrentProject.AppSetup.Formula != ResultCalculation.Formula)
            {
                ProjectService.UpdateAppSetup("Formula", ResultCalculation.Formula);
            (ProjectService as IBaProjectService)?.UploadProjectToSlm(ProjectService.CurrentProject);
            }
        }

        // Recalculate the applicable points
        ResultCalculation.ResultCalculations(ProjectService.CurrentProject, ProjectService.CurrentProject.Averages.Keys.First()?.AxisConfiguration?.AxisDescriptor);
        // Trigger the property changed in the project service to get the result updated
        ProjectService.CurrentProject.OnCalculationCompleted();
    }
    
    private AxisDescriptor GetAxisDescriptor(CPBSpectrum resultSpectrum, IEnumerable<OverviewAverageModel> averages)
    {
        // The axis is taken from the result first, then from any average with a spectrum, then
        // from the first position with a spectrum in the first average that has one; null means
        // nothing to plot yet.
        if (resultSpectrum != null)
            return resultSpectrum.AxisDescriptor;

        // The ?? false treats a null averages sequence as having no axis.
        if (averages?.Any(a => a?.Spectrum?.AxisDescriptor != null) ?? false)
            return averages.FirstOrDefault(a => a?.Spectrum?.AxisDescriptor != null)?.Spectrum.AxisDescriptor;

        // The { } pattern binds only a non-null descriptor from the first average that has a
        // position spectrum with an axis.
        if (averages?.Where(a => a.OverViewPositions.Any(p => p?.Spectrum?.AxisDescriptor != null))
                .FirstOrDefault()?.OverViewPositions.FirstOrDefault(p => p?.Spectrum?.AxisDescriptor != null)?.Spectrum.AxisDescriptor is { } axisDescriptor)
            return axisDescriptor;

        return null;
    }
}
