/*
 * Holds the main window's calculation state and keeps the selected calculation, the selected
 * measurement rows and the task tabs in step. Calculations are kept in the current project; a
 * visible calculation lists the IDs of its part calculations in CalculationParts, and each part is
 * flagged IsPartOfAnotherCalculation. Setting SelectedVisibleCalculation drives
 * SelectedCalculation, which moves the PropertyChanged hook to the new calculation, clears the old
 * one's marker overrides, cancels a profile search, reselects matching measurement rows, reloads
 * markers and rebuilds the tasks. The delete commands ask for confirmation with No as the default,
 * remove the assessments that depend on the deleted calculations, and delete a part only when no
 * other calculation still references it. Because VisibleCalculations is rebuilt on every read,
 * each change raises property-changed notices so bindings read it again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.WPF.Services;
using PRIROLOR.EnviroNoiseApp.WPF.Views;
using DORRIBEX.Shared.Core.Models.Settings;

#nullable disable
namespace PRIROLOR.EnviroNoiseApp.WPF.ViewModels
{
  [SupportedOSPlatform("windows")]
  internal partial class MainWindowViewModel : MvxViewModel
  {
    private readonly MvvmCross.Plugin.Messenger.IMvxMessenger _messenger;
    private readonly IUnattachedAnnotationService _unattachedAnnotationService;
    private readonly IProgressService _progressService;
    private readonly IEnvMultiProjectService _multiProjectService;
    private readonly IGraphColorSettings _graphColorSettings;
    private IMarkerService _markerService;
    private bool _suppressCrashHandling;
    /// <summary>
    /// Backing field for SelectedVisibleCalculation only; the selected calculation itself is stored
    /// on the current project, not in this class.
    /// </summary>
    private Calculation _selectedVisibleCalculation;
    private ICommand _deleteCalculationCommand;
    private MvxCommand<object> _deleteCalculationPartCommand;
    private ICommand _calculationPartContextMenuOpeningCommand;
    private ICommand _calculationContextMenuOpeningCommand;
    /// <summary>
    /// Set by CalculationPartContextMenuOpeningCommand; since that command always adds the
    /// create-new entry first, the flag ends up true whenever the command gets past its null check.
    /// </summary>
    private bool _anyCalculationList;
    private ICommand _deleteAssessmentCommand;

    /// <summary>
    /// Four subtask rows are described by these groups: each has a name, brush and font weight, and
    /// rows two to four also carry a Visibility.
    /// </summary>
    private string _subTaskName;
    private System.Windows.Media.Brush _subTaskColor;
    private System.Windows.FontWeight _subTaskFontWeight;
    private string _subTaskName2;
    private System.Windows.Visibility _subTask2Visibility;
    private System.Windows.Media.Brush _subTaskColor2;
    private System.Windows.FontWeight _subTaskFontWeight2;

    private string _subTaskName3;
    private System.Windows.Visibility _subTask3Visibility;
    private System.Windows.Media.Brush _subTaskColor3;
    private System.Windows.FontWeight _subTaskFontWeight3;

    private string _subTaskName4;
    private System.Windows.Visibility _subTask4Visibility;
    private System.Windows.Media.Brush _subTaskColor4;
    private System.Windows.FontWeight _subTaskFontWeight4;

    private string _nameHeader;
    private string _colorHeader;
    private string _idHeader;
    /// <summary>
    /// Filled by the SelectedCalculation setter with the DataRowView rows whose measurement belongs
    /// to the newly selected calculation.
    /// </summary>
    private IList _selectedMeasurements;
    private string _multiProjectText;
    private string _multiProjectTooltip;
    private bool _importing;
    private int _selectedSubtaskIndex;
    private bool _isTasksExpanded;
    private DORRIBEX.Shared.WPF.Views.HandleCrashedProjectsView _handleCrashedProjectsView;

    private readonly IProgramSettings _programSettings;
    private readonly IMvxTextProvider _textProvider;
    private readonly ISaveAndLoad _saveAndLoad;
    private readonly IProjectService _projectService;
    private readonly ICopyPasteService _copyPasteService;
    private readonly IVisibleParametersService _visibleParametersService;
    private readonly IPlotService _plotService;
    private readonly IHelpService _helpService;
    private readonly IAppDetails _appDetails;

    private ICommand _clickOpenCommand;
    private ICommand _clickSaveCommand;
    private ICommand _clickSaveAsCommand;
    private ICommand _clickCreateNewCommand;
    private ICommand _clickImportCommand;
    private ICommand _clickExportCommand;
    private ICommand _clickTransferCommand;
    private ICommand _selectionChangedCommand;
    private ICommand _removeMeasurementCommand;
    private ICommand _clickHelpCommand;
    private ICommand _clickReportCommand;
    private ICommand _clickSpaceCommand;
    private bool _selectClickedEnabled;
    private string _localizableString;
    private bool _isBusy;
    private string _projectName;
    private string _title;
    private PRIROLOR.Platform.Presentation.WPFStyles.BKThemeMode _themeMode;
    private string _audioSource;

    private bool _anySpectra;
    private bool _showSpectra;
    private bool _showTones;
    private bool _showFFTSettings;
    private bool _showAssessmentSettings;
    private bool _showSearchSidebar;
    private bool _showReportSettingsSidebar;
    private bool _showVoiceSidebar;
    private bool _showNotesSidebar;
    private bool _showResidualSettingsSidebar;
    private bool _showBackgroundSoundSettingsSidebar;
    private bool _showMarkersSidebar;
    private bool _showParametersSidebar;
    private bool _showAnnotationSidebar;

    private string _busyIndicationText;
    private EnvSelectInstrumentView _selectInstrumentWindow;
    private ICommand _importHelpCommand;

    private bool _barMode;
    private int _overallProgress;
    private string _currentTaskTitle;
    private System.Windows.Media.ImageSource _currentTaskStatusImage;
    private ICommand _currentTaskIconClicked;

    private bool _ignoreSelectionChanged;
    private bool _alreadyShowingMessageBox = false;

    private DORRIBEX.Shared.WPF.Views.UpdateDialog _updateDialog;
    private DORRIBEX.Shared.WPF.Views.UpdateSuccessfulView _updateSuccessfulView;
    private ICommand _selectClickedCommand;

    private DORRIBEX.Shared.WPF.ViewModels.ReportViewModel _reportViewModel;
    private DORRIBEX.Shared.WPF.ViewModels.SidebarSearchViewModel _sidebarSearchViewModel;
    private DORRIBEX.Shared.WPF.ViewModels.MeasurementViewModel _measurementViewModel;
    private DORRIBEX.Shared.WPF.ViewModels.MapsViewModel _mapsViewModel;
    private DORRIBEX.Shared.WPF.ViewModels.CollectedAnnotationViewModel _collectedAnnotationViewModel;
    private MarkerSettingsViewModel _markerSettingsViewModel;
    private PostProcessingSettingsViewModel _postProcessingSettingsViewModel;
    private DORRIBEX.Shared.WPF.ViewModels.SpectrumGroupViewModel _spectrumGroupViewModel;
    private DORRIBEX.Shared.WPF.ViewModels.ToneAssessmentSettingsViewModel _toneAssessmentSettingsViewModel;
    private DORRIBEX.Shared.WPF.ViewModels.FFTSettingsViewModel _fFTSettingsViewModel;
    private DORRIBEX.Shared.WPF.ViewModels.AssessmentSettingsViewModel _assessmentSettingsViewModel;
    private DORRIBEX.Shared.WPF.ViewModels.AssessmentCalculationsViewModel _assessmentCalculationsViewModel;
    private DORRIBEX.Shared.WPF.ViewModels.AssessmentProfileViewModel _assessmentProfileViewModel;
    private DORRIBEX.Shared.WPF.ViewModels.AssessmentSummaryViewModel _assessmentSummaryViewModel;
    private DORRIBEX.Shared.WPF.ViewModels.ReportSettingsViewModel _reportSettingsViewModel;
    private DORRIBEX.Shared.WPF.ViewModels.ResidualSettingsViewModel _residualSettingsViewModel;
    private DORRIBEX.Shared.WPF.ViewModels.BackgroundSoundSettingsViewModel _backgroundSoundSettingsViewModel;
    private DORRIBEX.Shared.WPF.ViewModels.UpdateViewModel _updateViewModel;

    private MvxCommand<DragEventArgs> _taskAreaDragOverCommand;
    private MvxCommand<DragEventArgs> _measDragOverCommand;
    private MvxCommand<DragEventArgs> _measListDragOverCommand;
    private MvxCommand<(string[], DataRowView)> _pasteAnnotationToMeasurementCommand;
    private ICommand _sortingCommand;
    private ICommand _sortedCommand;

    public PRIROLOR.Platform.Presentation.WPFStyles.BKDataGrid DataGrid { get; set; }

    public System.Data.DataView MeasurementData
    {
      get => _dataTable.DefaultView;
    }

    public ObservableCollection<DORRIBEX.Shared.WPF.Models.MeasurementListEntry> Measurements
    {
      get { return _measurements; }
      set
      {
        SetProperty(ref _measurements, value, nameof(Measurements));
      }
    }

    public ObservableCollection<string> TabTasks
    {
      get
      {
        return _tabTasks;
      }
      set
      {
        this.SetProperty<ObservableCollection<string>>(ref this._tabTasks, value, nameof (TabTasks));
      }
    }

    /// <summary>
    /// Builds a new filtered collection on every read, so edits to the returned collection do not
    /// reach the project, and bindings only refresh when "VisibleCalculations" is raised.
    /// </summary>
    public MvxObservableCollection<Calculation> VisibleCalculations
    {
      get
      {
        return new MvxObservableCollection<Calculation>(_projectService.CurrentProject.Calculations.Where(c => !c.IsPartOfAnotherCalculation));
      }
    }

    public Calculation SelectedVisibleCalculation
    {
      get
      {
        return _selectedVisibleCalculation;
      }
      set
      {
        // The storage caching flag stays raised for the whole selection change, including the
        // SelectedCalculation cascade, and the finally block lowers it even if a step throws.
        PELTAVELStorageService.StorageCachingInProgress = true;
        try
        {
          this.SetProperty<Calculation>(ref this._selectedVisibleCalculation, value, nameof (SelectedVisibleCalculation));
          SelectedCalculation = value;
          // Runs on every assignment, even of the same calculation, so reassigning always returns
          // to the first subtask.
          SelectedSubtaskIndex = 0;
        }
        finally
        {
          PELTAVELStorageService.StorageCachingInProgress = false;
        }
      }
    }

    /// <summary>
    /// Unlike VisibleCalculations, this returns the project's live collection, parts included.
    /// </summary>
    public MvxObservableCollection<Calculation> Calculations
    {
      get
      {
        return _projectService.CurrentProject.Calculations;
      }
    }

    public Calculation SelectedCalculation
    {
      get
      {
        return _projectService.CurrentProject.SelectedCalculation;
      }
      set
      {
        // The block below only runs when the selection really changes; clearing SelectedAssessment
        // and rebuilding the tasks after it run on every assignment, so reassigning the same
        // calculation still refreshes the tasks.
        if (value != _projectService.CurrentProject.SelectedCalculation)
        {
          // Unhook the outgoing calculation so its later Color changes no longer rebuild the
          // tasks; the handler is attached to the new selection at the end of this block.
          if (_projectService.CurrentProject.SelectedCalculation != null)
            _projectService.CurrentProject.SelectedCalculation.PropertyChanged -= SelectedCalculation_PropertyChanged;
          if (_projectService.CurrentProject.SelectedCalculation != null)
          {
            // Marker overrides belong to the outgoing selection only and are reset before it is
            // replaced.
            _projectService.CurrentProject.SelectedCalculation.MarkerOverride = null;
            _projectService.CurrentProject.SelectedCalculation.ResidualMarkerOverride = null;
            _projectService.CurrentProject.SelectedCalculation.IsResidualMarkerOverriden = false;
          }
          // Cancel an in-progress profile search
          this._plotService.ProfileSearchType = SearchTypes.None;
          this.MeasurementViewModel.MainProfileViewModel.EscapeClickedCommand.Execute(null);
          // Raised while the rows are reselected and lowered before the project's selection is
          // written.
          this._settingSelectedCalculation = true;
          if (value != null)
          {
            var collection = new List<DataRowView>();
            if (value.MeasurementGuids != null && value.MeasurementGuids.Count > 0)
            {
              // An existing set is reused as is; otherwise the GUIDs are copied into an ordinal
              // set, so each row check is a hash lookup and case-sensitive: a GUID "AB12" does not
              // match a folder named "ab12".
              ISet<string> measurementGuids = value.MeasurementGuids as ISet<string> ?? new HashSet<string>(value.MeasurementGuids, StringComparer.Ordinal);
              // DataView indexing follows the view's current sort and filter, so the index says
              // nothing about which measurement a row holds.
              for (var i = 0; i < MeasurementData.Count; i++)
              {
                var row = MeasurementData[i];
                // Resolve through row identity, not position.
                DORRIBEX.Shared.WPF.Models.MeasurementListEntry listEntry;
                // GetFileName takes the last segment of the measurement folder path, so a folder
                // path ending in "m1" is matched against the GUID "m1"; rows without a mapped
                // entry or measurement are skipped.
                if (row?.Row != null && this._rowObjects.TryGetValue(row.Row, out listEntry) && listEntry?.Measurement != null && measurementGuids.Contains(System.IO.Path.GetFileName(listEntry.Measurement.MeasurementFolder)))
                {
                  collection.Add(row);
                }
              }
            }

            // A calculation with no measurement GUIDs yields an empty list here, which clears the
            // row selection.
            this.SelectedMeasurements = collection;
            UpdateSelectedItems();
          }
          else if (_projectService.CurrentProject.SelectedCalculation != null)
          {
            // Clearing the selection leaves the rows as they are and only raises the
            // selected-measurements notice.
            this._projectService.RaiseSelectedMeasurementsChanged();
          }

          this._settingSelectedCalculation = false;
          // The project's selection is written only after the rows are reselected, so the marker
          // loop below works on the new calculation's measurements.
          _projectService.CurrentProject.SelectedCalculation = value;
          this.RaisePropertyChanged(nameof (SelectedCalculation));
          // Markers are recalculated for each selected measurement before MarkersReloadedMessage
          // is published; the ?. skips publishing only when Resolve returns null.
          foreach (var measurement in ProjectService.SelectedMeasurements)
            DORRIBEX.Shared.Core.Models.PostProcessing.MarkerCalculation.LoadAndCalculateMarkers(measurement);
          MvvmCross.Mvx.IoCProvider.Resolve<MvvmCross.Plugin.Messenger.IMvxMessenger>()?.Publish<DORRIBEX.Shared.Core.Messages.MarkersReloadedMessage>(new DORRIBEX.Shared.Core.Messages.MarkersReloadedMessage(ProjectService.CurrentProject));
          if (_projectService.CurrentProject.SelectedCalculation != null)
            _projectService.CurrentProject.SelectedCalculation.PropertyChanged += SelectedCalculation_PropertyChanged;
        }

        // Selecting a calculation clears the assessment selection; clearing the calculation leaves
        // the assessment alone.
        if (value != null)
          SelectedAssessment = null;
        // The third argument is the negation of IsEmpty, so an empty project passes false.
        this.InitializeTabTask(value != null ? MainViewModes.Calculations : MainViewModes.None, false, !this.IsEmpty);
      }
    }

    /// <summary>
    /// Only a Color change on the calculation that is still selected rebuilds the tasks; other
    /// property changes, or events from a calculation that is no longer selected, are ignored.
    /// </summary>
    private void SelectedCalculation_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      if (e.PropertyName == nameof (Calculation.Color) && sender is Calculation calculation && calculation == _projectService.CurrentProject.SelectedCalculation)
        this.InitializeTabTask(this.SelectedCalculation != null ? MainViewModes.Calculations : MainViewModes.None, false, !this.IsEmpty);
    }

    private void PlotService_ProfileSearchChanged(object sender, System.EventArgs e)
    {
      // Any active search type returns early; reselection happens only once the search has gone
      // back to None.
      if (this._plotService.ProfileSearchType != SearchTypes.None)
        return;
      this.ReselectCalculation();
    }

    /// <summary>
    /// Re-runs the measurement view's selection handling, then rebuilds the tasks for the current
    /// selection without changing it.
    /// </summary>
    public void ReselectCalculation()
    {
      this.MeasurementViewModel.SelectionChanged();
      this.InitializeTabTask(this.SelectedCalculation != null ? MainViewModes.Calculations : MainViewModes.None, false, !this.IsEmpty);
    }

    public ICommand DeleteCalculationCommand
    {
      get
      {
        // Created on first read and cached, so every binding shares one command instance.
        return this._deleteCalculationCommand ?? (this._deleteCalculationCommand = new MvxCommand<object>(e =>
        {
          Calculation selectedVisibleCalculation = this.SelectedVisibleCalculation;
          if (selectedVisibleCalculation == null)
            return;
          var message = this._textProvider.GetText("", "", "DeleteCalculation");
          // The affected set is the selected calculation plus every calculation whose ID appears
          // among its parts.
          List<Calculation> calculationsAffected = this.Calculations.Where<Calculation>(c => selectedVisibleCalculation.CalculationParts.Contains(c.ID) || c == selectedVisibleCalculation).ToList<Calculation>();
          // An assessment is affected when any of its calculation parts matches an affected ID.
          List<Assessment> affectedAssessments = this.Assessments.Where<Assessment>(a => a.CalculationParts.Any<string>(c => calculationsAffected.Any<Calculation>(ca => ca.ID == c))).ToList<Assessment>();
          if (affectedAssessments.Count<Assessment>() > 0)
          {
            var assessmentIds = "";
            foreach (var item in (IEnumerable<Assessment>) affectedAssessments)
              assessmentIds = assessmentIds + (string.IsNullOrEmpty(assessmentIds) ? "" : ", ") + "'" + item.ID + "'";
            message = message + " \n" + string.Format(this._textProvider.GetText("", "", "DeleteAffectedAssessments"), assessmentIds);
          }
          // No is the default button; only an explicit No answer cancels.
          MessageBoxResult messageBoxResult = DORRIBEX.Shared.WPF.Helpers.EnvMessageBox.Show(MainWindow.TheMainWindow, message, this._textProvider.GetText("", "", "Warning"), MessageBoxButton.YesNo, PRIROLOR.Platform.Presentation.WPFStyles.BKMessageBoxIcons.Warning, MessageBoxResult.No);
          if (messageBoxResult == MessageBoxResult.No)
            return;
          // The part IDs are copied before the parent is removed, because the loop below still
          // needs them after the selection has been cleared.
          var partIds = selectedVisibleCalculation.CalculationParts.ToList<string>();
          this._projectService.CurrentProject.Calculations.Remove(selectedVisibleCalculation);
          DORRIBEX.Shared.Core.Services.Measuring.CalculationMarkerStore.DeleteCalculationFolder(_projectService.CurrentProject, selectedVisibleCalculation);
          // Clearing the selection runs the setter cascade, which unhooks the removed calculation
          // and resets its marker overrides.
          this.SelectedVisibleCalculation = null;
          foreach (var partId in partIds)
          {
            var calculation = this._projectService.CurrentProject.Calculations.FirstOrDefault<Calculation>(c => c.ID == partId);
            // For example, a parent with parts P1 and P2 where another calculation also lists P2:
            // P1 and its folder are deleted, P2 is kept.
            if (calculation != null && !this.IsReferencedByAnyOtherCalculation(calculation.ID, selectedVisibleCalculation))
            {
              this._projectService.CurrentProject.Calculations.Remove(calculation);
              DORRIBEX.Shared.Core.Services.Measuring.CalculationMarkerStore.DeleteCalculationFolder(_projectService.CurrentProject, calculation);
            }
          }
          this._projectService.CurrentProject.Assessments.RemoveItems(affectedAssessments);
          // VisibleCalculations must be raised explicitly because its getter builds a fresh
          // collection.
          this.RaisePropertyChanged("Assessments");
          this.RaisePropertyChanged("Calculations");
          this.RaisePropertyChanged("VisibleCalculations");
        }, null));
      }
    }

    // Checks whether any calculation other than the given one references the given part ID.
    private bool IsReferencedByAnyOtherCalculation(string calculationId, Calculation excludingCalculation)
    {
      // Compares calculations by reference and scans every calculation's part list, so the cost
      // grows with the number of calculations times their parts.
      return this._projectService.CurrentProject.Calculations.Any(c => c != excludingCalculation && c.CalculationParts.Contains(calculationId));
    }

    public ICommand DeleteCalculationPartCommand
    {
      get
      {
        // Handles three cases: the selected calculation is a visible one without parts, a visible
        // one with parts, or a part inside the selected visible calculation.
        return this._deleteCalculationPartCommand ?? (this._deleteCalculationPartCommand = new MvxCommand<object>(e =>
        {
          Calculation selectedCalculation = this.SelectedCalculation;
          if (selectedCalculation == null)
            return;
          var message = this._textProvider.GetText("", "", "DeleteCalculation");
          List<Calculation> calculationsAffected = this.Calculations.Where<Calculation>(c => selectedCalculation.CalculationParts.Contains(c.ID) || c == selectedCalculation).ToList<Calculation>();
          List<Assessment> affectedAssessments = this.Assessments.Where<Assessment>(a => a.CalculationParts.Any<string>(c => calculationsAffected.Any<Calculation>(ca => ca.ID == c))).ToList<Assessment>();
          if (affectedAssessments.Count<Assessment>() > 0)
          {
            var assessmentIds = "";
            foreach (var item in (IEnumerable<Assessment>) affectedAssessments)
              assessmentIds = assessmentIds + (string.IsNullOrEmpty(assessmentIds) ? "" : ", ") + "'" + item.ID + "'";
            message = message + " \n" + string.Format(this._textProvider.GetText("", "", "DeleteAffectedAssessments"), assessmentIds);
          }
          if (selectedCalculation == this.SelectedVisibleCalculation)
          {
            // A visible calculation without parts is handed to DeleteCalculationCommand, which
            // shows its own confirmation.
            if (!selectedCalculation.CalculationParts.Any<string>())
            {
              this.DeleteCalculationCommand.Execute(null);
            }
            else
            {
              MessageBoxResult messageBoxResult = DORRIBEX.Shared.WPF.Helpers.EnvMessageBox.Show(MainWindow.TheMainWindow, message, this._textProvider.GetText("", "", "Warning"), MessageBoxButton.YesNo, PRIROLOR.Platform.Presentation.WPFStyles.BKMessageBoxIcons.Warning, MessageBoxResult.No);
              if (messageBoxResult == MessageBoxResult.No)
                return;
              this._projectService.CurrentProject.Assessments.RemoveItems(affectedAssessments);
              this.RaisePropertyChanged("Assessments");
              // Parts no longer referenced by any other calculation are promoted: the first one
              // becomes a visible calculation and takes the remaining ones as its parts.
              List<string> orphanedPartIds = selectedCalculation.CalculationParts
                .Where(partId => !this.IsReferencedByAnyOtherCalculation(partId, selectedCalculation))
                .ToList<string>();
              Calculation calculationToSelect = null;
              if (orphanedPartIds.Any<string>())
              {
                // Example: parts P1, P2 and P3, with P2 also listed by another calculation; the
                // orphans are P1 and P3, so P1 becomes visible and gains P3 as a part, while P2
                // stays a part of the other calculation.
                var promotedCalculation = this._projectService.CurrentProject.Calculations.First<Calculation>(c => c.ID == orphanedPartIds.First<string>());
                promotedCalculation.IsPartOfAnotherCalculation = false;
                foreach (var id in orphanedPartIds.Skip<string>(1))
                  promotedCalculation.CalculationParts.Add(id);
                calculationToSelect = promotedCalculation;
              }
              // Only the parent and its folder are removed here; its parts survive, either
              // promoted or still owned by other calculations.
              this._projectService.CurrentProject.Calculations.Remove(selectedCalculation); //remove from list
              DORRIBEX.Shared.Core.Services.Measuring.CalculationMarkerStore.DeleteCalculationFolder(_projectService.CurrentProject, selectedCalculation);
              // Selects the promoted calculation, or clears the selection when no parts were
              // orphaned.
              this.SelectedVisibleCalculation = calculationToSelect;
            }
          }
          else
          {
            MessageBoxResult messageBoxResult = DORRIBEX.Shared.WPF.Helpers.EnvMessageBox.Show(MainWindow.TheMainWindow, message, this._textProvider.GetText("", "", "Warning"), MessageBoxButton.YesNo, PRIROLOR.Platform.Presentation.WPFStyles.BKMessageBoxIcons.Warning, MessageBoxResult.No);
            if (messageBoxResult == MessageBoxResult.No)
              return;
            this._projectService.CurrentProject.Assessments.RemoveItems(affectedAssessments);
            this.RaisePropertyChanged("Assessments");
            // The part is detached from its visible parent before the reference check, so the
            // parent's own entry no longer counts.
            this.SelectedVisibleCalculation.CalculationParts.Remove(selectedCalculation.ID);
            // Only remove the underlying Calculation when no other calculation still references it;
            // otherwise another calculation's calculation part would be left dangling/broken.
            if (!this.IsReferencedByAnyOtherCalculation(selectedCalculation.ID, this.SelectedVisibleCalculation))
            {
              this._projectService.CurrentProject.Calculations.Remove(selectedCalculation);
              DORRIBEX.Shared.Core.Services.Measuring.CalculationMarkerStore.DeleteCalculationFolder(_projectService.CurrentProject, selectedCalculation);
            }
            // Passes false as the third argument, where the setter passes the negation of IsEmpty.
            this.InitializeTabTask(MainViewModes.Calculations, false, false);
            // Reassigning the same visible calculation runs its setter again; because the selected
            // calculation was the deleted part, SelectedCalculation changes to the parent, which
            // reselects its rows and resets the subtask index.
            this.SelectedVisibleCalculation = this.SelectedVisibleCalculation;
          }
          // Both collections are re-announced after every path that returns here.
          this.RaisePropertyChanged("Calculations");
          this.RaisePropertyChanged("VisibleCalculations");
        }, null));
      }
    }

    public ICommand CalculationPartContextMenuOpeningCommand
    {
      get
      {
        return this._calculationPartContextMenuOpeningCommand ?? (this._calculationPartContextMenuOpeningCommand = new MvxCommand<object>(e =>
        {
          Calculation selectedCalculation = this.SelectedCalculation;
          if (selectedCalculation == null)
            return;
          List<MenuItem> insertIntoCalculationList = new List<MenuItem>();
          // The first entry is a bold create-new item whose Tag is a string, while calculation
          // entries carry the Calculation object as their Tag, so the click handler can tell them
          // apart.
          var createNewItem = new MenuItem();
          createNewItem.Header = this._textProvider.GetText("", "", "Calculations");
          createNewItem.Tag = "CreateNewCalculation";
          createNewItem.IsCheckable = false;
          createNewItem.FontWeight = FontWeights.Bold;
          createNewItem.Click += new RoutedEventHandler(CalculationPartContextMenuItem_Click);
          insertIntoCalculationList.Add(createNewItem);
          // Only visible calculations are offered, leaving out the selected one and any that
          // already contain it as a part.
          foreach (Calculation calculation in this._projectService.CurrentProject.Calculations.Where<Calculation>(c => !c.IsPartOfAnotherCalculation))
          {
            if (calculation != selectedCalculation && !calculation.CalculationParts.Contains(selectedCalculation.ID))
            {
              var calculationItem = new MenuItem();
              calculationItem.Header = calculation.ID + " " + calculation.Name;
              calculationItem.Tag = calculation;
              // Incompatible calculations are still listed but disabled, so the user sees them
              // without being able to choose them.
              calculationItem.IsEnabled = Calculation.AreCalculationsCompatible(calculation, selectedCalculation, this._projectService.CurrentProject.Calculations);
              calculationItem.IsCheckable = false;
              calculationItem.Click += new RoutedEventHandler(CalculationPartContextMenuItem_Click);
              insertIntoCalculationList.Add(calculationItem);
            }
          }
          this.InsertIntoCalculationList = insertIntoCalculationList;
          this.AnyCalculationList = insertIntoCalculationList.Count > 0;
        }, null));
      }
    }
  }
}
