/*
 * Backs the project overview screen, listing the current project's measurements grouped by
 * calendar day, newest first, with the rows of a day filled only when that group is expanded. Each
 * time the view appears, it copies the project's metadata, rebuilds the groups and subscribes to
 * measurement state changes from the measuring service. A running or paused measurement sends the
 * user to the main measurement view. A newly loaded result either opens that view for import or
 * asks whether to add the measurement to the project. Commands delete, rename, expand or open
 * entries, and a flag records whether the user left by a forward command, so that ViewDisappeared
 * cancels the project loading token only on a back exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.SharedEventArgs;
using DORRIBEX.Shared.Core.ViewModels;

namespace DORRIBEX.Shared.Core.EnviroNoise.ViewModels
{
    public class ProjectOverviewViewModel : BaseViewModel
    {
        private readonly IEnvProjectService _projectService;
        private readonly IMultiWebXiService _webXi;
        private readonly IMeasureToolbarService _measureToolbarService;
        private readonly IImportService _importService;
        private readonly IOpenMeasurementDialogService _openMeasurementDialogService;
        private readonly IMeasurementService _measureService;
        private readonly IBKUserDialogs _dialogService;
        private readonly IMvxNavigationService _navigationService;
        /// <summary>
        /// Created anew each time a measurement is selected and passed to the progress dialog so
        /// the dialog can cancel the transfer; until the first selection it is null, and the other
        /// dialog calls pass whatever value it holds.
        /// </summary>
        private CancellationTokenSource _loadingMeasurementCancellationSource;
        /// <summary>
        /// Created on every ViewAppeared and disposed on every ViewDisappeared; it is cancelled
        /// only when the view is left without a forward command.
        /// </summary>
        private CancellationTokenSource _loadingProjectCancellationSource;
        /// <summary>
        /// Newest-first copy of the project's metadata, used as the only source when
        /// ReloadMeasurementCollection regroups the entries.
        /// </summary>
        private List<MeasurementMetadata> _measurementsMetadata;
        /// <summary>
        /// Handle of the open "measurement loaded" action sheet; while it is non-null,
        /// MeasurementLoaded will not open a second sheet.
        /// </summary>
        private IDisposable _measLoadedAction;
        /// <summary>
        /// True only until the first ViewAppeared, so that only on the first visit the newest day
        /// is expanded automatically.
        /// </summary>
        private bool _loadFirstDate = true;
        /// <summary>
        /// Starts true and is cleared by the forward navigation commands; ViewDisappeared reads it
        /// to decide whether to cancel project loading.
        /// </summary>
        private bool _backButtonPressed = true;

        private MvxCommand _navigateToMeasurementCommand;
        private MvxCommand _navigateToImportMeasurementCommand;
        private MvxCommand<MeasurementMetadata> _deleteMeasurement;
        private MvxCommand<RenameMeasurementEventArgs> _renameMeasurement;
        private MvxAsyncCommand<MeasurementMetadata> _selectedMeasurementCommand;
        private MvxCommand<int> _loadMeasurementList;

        /// <summary>
        /// One MeasurementData per distinct creation date; each reload replaces the whole
        /// collection instead of editing it.
        /// </summary>
        private MvxObservableCollection<MeasurementData> _measurements = new MvxObservableCollection<MeasurementData>();
        public MvxObservableCollection<MeasurementData> Measurements
        {
            get => _measurements;
            set => SetProperty(ref _measurements, value);
        }

        public ProjectOverviewViewModel(IMvxTextProvider textProvider,
            IEnvProjectService projectService,
            IMultiWebXiService webXi,
            IMeasureToolbarService measureToolbarService,
            IImportService importService,
            IOpenMeasurementDialogService openMeasurementDialogService,
            IMeasurementService measureService,
            IMvxNavigationService navigationService) : base(textProvider)
        {
            _projectService = projectService;
            _webXi = webXi;
            _measureToolbarService = measureToolbarService;
            _importService = importService;
            _openMeasurementDialogService = openMeasurementDialogService;
            _measureService = measureService;
            _navigationService = navigationService;
            // Resolved from the IoC container instead of injected; TryResolve leaves the field
            // null when nothing is registered.
            MvvmCross.Mvx.IoCProvider.TryResolve(out _dialogService);
        }

        public override void ViewAppeared()
        {
            _importService.IsCancelled = true;
            // A fresh source is needed because the previous one was disposed in ViewDisappeared.
            _loadingProjectCancellationSource = new CancellationTokenSource();

            if (_projectService?.CurrentProject?.MeasurementsMetadata != null)
            {
                // OrderBy followed by Reverse gives newest first; the new List makes a separate
                // list, so adding to or removing from the project's list does not change this one.
                _measurementsMetadata = new List<MeasurementMetadata>(_projectService?.CurrentProject.MeasurementsMetadata.OrderBy(m => m.CreationTime).Reverse());
            }
            else
            {
                _measurementsMetadata = new List<MeasurementMetadata>();
            }

            // Only the first call passes true, so the newest day starts expanded; later calls keep
            // each day's expanded state from the existing Measurements.
            ReloadMeasurementCollection(_loadFirstDate);
            _loadFirstDate = false;
            // Removing before adding keeps a single subscription when the view appears several
            // times.
            _measureService.OnMeasurementState -= MeasureStateChanged;
            _measureService.OnMeasurementState += MeasureStateChanged;
            // With showing set to true, a result that is already loaded is ignored here, so only a
            // later ResultLoaded event opens the add-to-project prompt.
            HandleMeasureState(_measureService.MeasurementState, true);
            base.ViewAppeared();
        }

        private void MeasureStateChanged(object sender, MeasurementStateEventArgs e)
        {
            HandleMeasureState(e.MeasurementState, false);
        }

        private void HandleMeasureState(MeasurementState state, bool showing)
        {
            if (state == MeasurementState.Running || state == MeasurementState.Paused)
                _navigationService.Navigate<EnvMainViewModel, EnvMainViewModelPrepare>(new EnvMainViewModelPrepare() { ImportFromDorribex = false });
            else if (state == MeasurementState.ResultLoaded && !showing)
                MeasurementLoaded();
        }

        /// <summary>
        /// Declared async void, so the caller cannot await it or observe its exceptions. It reads
        /// the instrument status, takes the start time and measurement number from it, and opens
        /// the main view for import when the project already holds metadata with both values equal.
        /// Otherwise it offers to add the measurement.
        /// </summary>
        private async void MeasurementLoaded()
        {
            var status = await _webXi.Master.ReadStatusAsync().ConfigureAwait(false);
            (DateTime startTime, int measNumber) = SlmStatusInterpreter.GetStartTimeAndNumberFrom(status);
            if (_projectService.CurrentProject.MeasurementsMetadata.Any(m =>
                m.CreationTime.Equals(startTime) && m.MeasurementNumber.Equals(measNumber)))
            {
                await _navigationService
                    .Navigate<EnvMainViewModel, EnvMainViewModelPrepare>(new EnvMainViewModelPrepare() { ImportFromDorribex = true })
                    .ConfigureAwait(false);
            }
            else
            {
                // The sheet is stored in _measLoadedAction, so repeated ResultLoaded events while
                // it is showing do not stack prompts.
                if (_measLoadedAction == null)
                {
                    _openMeasurementDialogService.HideDialog();

                    var actions = new List<ActionSheetOption>
                    {
                        new ActionSheetOption(this["AddToProject"], () => AddMeasurmentToCurrentProject(measNumber, startTime)),
                        new ActionSheetOption(this["Cancel"], CancelMeasLoaded),
                    };
                    ActionSheetConfig addMeasLoadedActions =
                        new ActionSheetConfig()
                        {
                            Options = actions,
                            Title = this["MeasLoadedTitle"],
                            Message = this["MeasLoadedMessage"]
                        };

                    _measLoadedAction = _dialogService.ActionSheet(addMeasLoadedActions);
                }
            }
        }

        /// <summary>
        /// Runs when the user picks "AddToProject". It shows the progress dialog, then on a
        /// thread-pool task closes the sheet, starts navigation without awaiting it and writes the
        /// measurement's metadata into the project.
        /// </summary>
        private void AddMeasurmentToCurrentProject(int measNumber, DateTime startTime)
        {
            _openMeasurementDialogService.ShowDialog(new List<CancellationTokenSource>() { _loadingMeasurementCancellationSource });
            Task.Run(() =>
            {
                _measLoadedAction?.Dispose();
                _measLoadedAction = null;

                _navigationService
                    .Navigate<EnvMainViewModel, EnvMainViewModelPrepare>(new EnvMainViewModelPrepare() { ImportFromDorribex = true });

                _projectService.UpdateCurrentProjectMeasurementMetadata(measNumber, startTime, ""); //clear MeasDescription
            });
        }

        private void CancelMeasLoaded()
        {
            _measLoadedAction?.Dispose();
            _measLoadedAction = null;
        }

        /// <summary>
        /// Resets the toolbar's measurement, creates a new one and starts navigation. Navigate is
        /// not awaited, so HideDialog runs as soon as the call returns rather than after the page
        /// has opened.
        /// </summary>
        private void NavigateToActiveMeasurement()
        {
            _openMeasurementDialogService?.ShowDialog(new List<CancellationTokenSource>() { _loadingMeasurementCancellationSource });

            _measureToolbarService.ResetMeasurementCommand.Execute(null);
            _measureToolbarService.CreateNewMeasurement();
            _navigationService.Navigate<EnvMainViewModel, EnvMainViewModelPrepare>(new EnvMainViewModelPrepare() { ImportFromDorribex = false });

            _openMeasurementDialogService?.HideDialog();
        }

        /// <summary>
        /// Example: metadata at 3 Mar 10:00, 3 Mar 09:00 and 2 Mar 15:00 gives the days 3 Mar and 2
        /// Mar. With loadFirstDate set, 3 Mar is Loaded with two entries, 10:00 first, and 2 Mar
        /// has a count of 1 and no entries. Without it, each day copies Loaded from the existing
        /// group with the same date, and days not shown before start collapsed.
        /// </summary>
        private void ReloadMeasurementCollection(bool loadFirstDate = false)
        {
            var measurementDatas = new List<MeasurementData>();
            var sortedDistinctDates = _measurementsMetadata
                .Select(x => x.CreationTime.Date)
                .Distinct()
                .OrderByDescending(x => x);
            bool isFirstMeas = true;
            foreach (var date in sortedDistinctDates)
            {
                // Groups are matched by date, so a group's expanded state survives reloads as long
                // as that day still has measurements.
                var existingMeasurementData = Measurements.Where(x => x.Date == date).ToList();
                var actualMeasurementsMetadata = _measurementsMetadata.Where(x => x.CreationTime.Date == date).ToList();
                // When loadFirstDate is true, isFirstMeas is true only for the first, newest, day
                // of the descending sequence.
                var load = loadFirstDate
                    ? isFirstMeas
                    : existingMeasurementData.Any() && existingMeasurementData.First().Loaded;
                isFirstMeas = false;

                var measurementData = new MeasurementData()
                {
                    Loaded = load,
                    Date = date,
                    MeasurementCount = actualMeasurementsMetadata.Count,
                    Entries = load
                        ? new MvxObservableCollection<MeasurementMetadata>(actualMeasurementsMetadata.OrderByDescending(x => x.CreationTime))
                        : new MvxObservableCollection<MeasurementMetadata>()
                };
                measurementDatas.Add(measurementData);
            }

            // The list is already newest first, and OrderBy followed by Reverse keeps that order;
            // assigning through the property raises the change notification for the new
            // collection.
            Measurements = new MvxObservableCollection<MeasurementData>(measurementDatas.OrderBy(m => m.Date).Reverse());
        }

        public override void ViewDisappeared()
        {
            // Forward commands clear _backButtonPressed, so only a back exit cancels project
            // loading; both sources are disposed in either case.
            if (_backButtonPressed)
                _loadingProjectCancellationSource?.Cancel();
            _loadingProjectCancellationSource?.Dispose();
            _loadingMeasurementCancellationSource?.Dispose();
            _measureService.OnMeasurementState -= MeasureStateChanged;
            base.ViewDisappeared();
        }

        #region Commands

        public ICommand NavigateToMeasurementCommand =>
            _navigateToMeasurementCommand ?? (_navigateToMeasurementCommand = new MvxCommand(NavigateToMeasurement));

        private void NavigateToMeasurement()
        {
            // Marks this exit as forward, so ViewDisappeared does not cancel project loading.
            _backButtonPressed = false;
            NavigateToActiveMeasurement();
        }

        public ICommand NavigateToImportMeasurementCommand =>
            _navigateToImportMeasurementCommand ?? (_navigateToImportMeasurementCommand = new MvxCommand(NavigateToImportMeasurement));

        private void NavigateToImportMeasurement()
        {
            _backButtonPressed = false;
            _navigationService.Navigate<EnvImportMeasurementsViewModel>();
        }

        public ICommand DeleteMeasurement =>
            _deleteMeasurement ?? (_deleteMeasurement = new MvxCommand<MeasurementMetadata>(DeleteMeasurementCommand));

        /// <summary>
        /// Removes the entry from the project, then re-reads the project's list, because
        /// _measurementsMetadata is a separate copy that would still hold the deleted entry.
        /// </summary>
        private void DeleteMeasurementCommand(MeasurementMetadata measurementMetadata)
        {
            _projectService.RemoveMeasurementFromProject(measurementMetadata.MeasurementNumber, measurementMetadata.CreationTime);
            _measurementsMetadata = new List<MeasurementMetadata>(_projectService.CurrentProject.MeasurementsMetadata
                    .OrderBy(m => m.CreationTime)
                    .Reverse());
            ReloadMeasurementCollection();
        }

        public ICommand RenameMeasurement =>
            _renameMeasurement ?? (_renameMeasurement = new MvxCommand<RenameMeasurementEventArgs>(RenameMeasurementCommand));

        private void RenameMeasurementCommand(RenameMeasurementEventArgs eventArgs)
        {
            // The reload regroups from the existing _measurementsMetadata without re-reading the
            // project's list.
            _projectService.RenameMeasurementFromProject(eventArgs.MeasMetadata.MeasurementNumber, eventArgs.MeasMetadata.CreationTime, eventArgs.NewName);
            ReloadMeasurementCollection();
        }

        public IMvxAsyncCommand<MeasurementMetadata> SelectedMeasurementCommand => _selectedMeasurementCommand ?? (_selectedMeasurementCommand = new MvxAsyncCommand<MeasurementMetadata>(SelectedMeasurementAsync));

        /// <summary>
        /// With an empty TopNodePath, it only hides the dialog. Otherwise it opens the measurement
        /// on the instrument. On failure it navigates to the main view without import, hides the
        /// dialog and returns before clearing _backButtonPressed. On success the dialog is left
        /// showing.
        /// </summary>
        private async Task SelectedMeasurementAsync(MeasurementMetadata selectedMeas)
        {
            _loadingMeasurementCancellationSource = new CancellationTokenSource();
            _openMeasurementDialogService?.ShowDialog(new List<CancellationTokenSource>() { _loadingMeasurementCancellationSource });
            _openMeasurementDialogService?.SetTitle(GetText("TransferringMeasurement"));

            if (!string.IsNullOrEmpty(selectedMeas.TopNodePath))
            {
                bool opened = await OpenMeasurementAsync(selectedMeas, _loadingMeasurementCancellationSource.Token).ConfigureAwait(false);
                if (!opened)
                {
                    await _navigationService
                        .Navigate<EnvMainViewModel, EnvMainViewModelPrepare>(new EnvMainViewModelPrepare() { ImportFromDorribex = false }).ConfigureAwait(false);
                    _openMeasurementDialogService?.HideDialog();
                    return;
                }
            }
            else
            {
                _openMeasurementDialogService?.HideDialog();
            }
            // Reached after a successful open or an empty TopNodePath, so leaving the view
            // afterwards does not cancel project loading.
            _backButtonPressed = false;
        }

        public ICommand LoadMeasurementList =>
            _loadMeasurementList ?? (_loadMeasurementList = new MvxCommand<int>(LoadMeasurementListCommand));

        /// <summary>
        /// Toggling Loaded works because ReloadMeasurementCollection copies each group's Loaded
        /// value when it rebuilds. Expanding fills that day's entries, and collapsing empties them.
        /// The index must lie within Measurements.
        /// </summary>
        private void LoadMeasurementListCommand(int index)
        {
            var selectedMeasurement = Measurements[index];
            if (selectedMeasurement == null) return;
            selectedMeasurement.Loaded = !selectedMeasurement.Loaded;
            ReloadMeasurementCollection();
        }

        #endregion Commands

        #region Helper Methods

        /// <summary>
        /// Öffnet die gewählte Messung als Slm Projektmessung
        /// </summary>
        /// <param name="meas"></param>
        /// <returns>Erfolgreich geöffnet oder nicht</returns>
        private async Task<bool> OpenMeasurementAsync(MeasurementMetadata meas, CancellationToken token)
        {
            // The instrument is searched by creation time and measurement number; an empty or null
            // path means the measurement is not found, and the method returns false.
            var measNodePath = await _webXi.Master.FindMeasurementNodeAsync(meas.CreationTime, meas.MeasurementNumber, token).ConfigureAwait(false);

            if (string.IsNullOrEmpty(measNodePath))
                return false;
            // The project's current measurement is replaced before opening, so a failed open below
            // leaves the project with no current measurement instead of the previous one.
            _projectService.CurrentProject.CurrentMeasurement = new Measurement(_projectService.CurrentProject);

            if (_projectService.CurrentProject.CurrentMeasurement.NodeOnSlm != measNodePath)
                _projectService.CurrentProject.CurrentMeasurement.NodeOnSlm = measNodePath;
            // When the instrument refuses to open the node, the new current measurement is
            // cleared.
            if (!await _webXi.Master.OpenMeasurement(measNodePath, token).ConfigureAwait(false))
            {
                _projectService.CurrentProject.CurrentMeasurement = null;
                return false;
            }
            // A cancellation that arrives after a successful open still reports failure to the
            // caller.
            return !token.IsCancellationRequested;
        }
        #endregion Helper Methods
    }
}
