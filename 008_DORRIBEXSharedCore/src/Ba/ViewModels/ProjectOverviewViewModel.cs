/*
 * Lists the current project's measurements grouped by day, newest day first, where only expanded
 * days carry their entries. ViewAppeared takes a newest-first snapshot of the project's metadata,
 * rebuilds the grouped collection and subscribes to measurement state changes; ViewDisappeared
 * unsubscribes and disposes the cancellation sources. A running or paused measurement sends the
 * user to the main view. A result that finishes loading while this view is open offers an action
 * sheet to add it to the project. Selecting an entry finds it on the device by creation time and
 * number and opens it there, returning to the main view if that fails.
 */
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.ViewModels;
using Acr.UserDialogs;
using MvvmCross;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Timers;

namespace DORRIBEX.Shared.Core.Ba.ViewModels
{
	public class ProjectOverviewViewModel : BaseViewModel
	{
		private readonly IBaProjectService _projectService;
		private readonly IWebXiService _webXi;
		private readonly IMeasureToolbarService _measureToolbarService;
		private readonly IImportService _importService;
		private readonly IOpenMeasurementDialogService _openMeasurementDialogService;
		private readonly IMeasurementService _measureService;

		//Services
		private readonly IBKUserDialogs _dialogService;
		private readonly IMvxNavigationService _navigationService;

		/// <summary>
		/// Created anew by each selection in SelectedMeasurementAsync, so it is null until a
		/// measurement has first been selected.
		/// </summary>
		CancellationTokenSource _loadingMeasurementCancellationSource;
		/// <summary>
		/// Replaced on every ViewAppeared and cancelled on disappearing only while
		/// _backButtonPressed is still true.
		/// </summary>
		CancellationTokenSource _loadingProjectCancellationSource;

		/// <summary>
		/// True only for the first appearance, so the newest day is expanded automatically just
		/// once; later rebuilds keep each day's own expanded state.
		/// </summary>
		bool _loadFirstDate = true;
		/// <summary>
		/// Set to false by the navigation commands and by a successful selection, so leaving
		/// through them does not cancel the project loading source.
		/// </summary>
		bool _backButtonPressed = true;

		/// <summary>
		/// Snapshot of the project metadata, newest first, refreshed on appearing and after a
		/// deletion.
		/// </summary>
		List<MeasurementMetadata> _measurementsMetadata;

		public MvxObservableCollection<MeasurementData> Measurements
		{
			get => _measurements;
			set => SetProperty(ref _measurements, value);
		}
		MvxObservableCollection<MeasurementData> _measurements = new MvxObservableCollection<MeasurementData>();

		/// <summary>
		/// Handle of the open add-measurement action sheet; while it is non-null no second sheet is
		/// raised, and disposing it closes the sheet.
		/// </summary>
		IDisposable _measLoadedAction;
		//Commands
		MvxCommand _navigateToMeasurementCommand;
		MvxCommand _navigateToImportMeasurementCommand;
		MvxCommand<MeasurementMetadata> _deleteMeasurement;
		MvxAsyncCommand<MeasurementMetadata> _selectedMeasurementCommand;
		MvxCommand<int> _loadMeasurementList;
		
		
		public ProjectOverviewViewModel(IMvxTextProvider textProvider, IBaProjectService projectService, IWebXiService webXi, IMeasureToolbarService measureToolbarService, IImportService importService, IOpenMeasurementDialogService openMeasurementDialogService, IMeasurementService measureService, IMvxNavigationService navigationService) : base(textProvider)
		{
			_projectService = projectService; 
			_webXi = webXi;
			_measureToolbarService = measureToolbarService;
			_importService = importService;
			_openMeasurementDialogService = openMeasurementDialogService;
			_measureService = measureService;
			_navigationService = navigationService;

			//Resolve services
			Mvx.IoCProvider.TryResolve(out _dialogService);
		}

		public override void ViewAppeared()
		{
			_importService.IsCancelled = true;
			
			_loadingProjectCancellationSource = new CancellationTokenSource();
			// OrderBy followed by Reverse yields descending creation time, e.g. times 10:00,
			// 12:00, 11:00 become 12:00, 11:00, 10:00.
			_measurementsMetadata = new List<MeasurementMetadata>(_projectService.CurrentProject.MeasurementsMetadata.OrderBy(m => m.CreationTime).Reverse());

			ReloadMeasurementCollection(_loadFirstDate);
			_loadFirstDate = false;

			// Removing before adding keeps repeated appearances from subscribing twice, which
			// would handle every state change twice.
			_measureService.OnMeasurementState -= MeasureStateChanged;
			_measureService.OnMeasurementState += MeasureStateChanged;
			// Passing showing as true means a result already loaded when the view appears raises
			// no sheet; only Running or Paused redirects here.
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
				_navigationService.Navigate<BaMainViewModel, BaMainViewModelPrepare>(new BaMainViewModelPrepare { ImportFromDorribex = false });

			//When active measurement (but not opened at current view) is finished and not stopped we have to handle the MeasLoaded action
			else if (state == MeasurementState.ResultLoaded && !showing) 
				MeasurementLoaded();
		}

		private async void MeasurementLoaded()
		{
			// The device status gives the start time and number used to match the result against
			// the project's metadata.
			var status = await _webXi.ReadStatusAsync().ConfigureAwait(false);
			var (startTime, measNumber) = SlmStatusInterpreter.GetStartTimeAndNumberFrom(status);

			//If measurement was already saved (only need to reload the new current Project)
			if (_projectService.CurrentProject.MeasurementsMetadata.Any(m => m.CreationTime.Equals(startTime) && m.MeasurementNumber.Equals(measNumber)))
			{
				// A result already recorded in the project only needs the main view reloaded with
				// import enabled, so no sheet is shown.
				await _navigationService.Navigate<BaMainViewModel, BaMainViewModelPrepare>(new BaMainViewModelPrepare { ImportFromDorribex = true }).ConfigureAwait(false); 
				return;
			}

			//Check if the action is already there
			if (null != _measLoadedAction)
				return;

			_openMeasurementDialogService.HideDialog();
			// Both options clear _measLoadedAction, so a later loaded result can raise the sheet
			// again.
			List<ActionSheetOption> actions = new List<ActionSheetOption>()
				{
					new ActionSheetOption(this["AddToProject"], () => AddMeasurmentToCurrentProject(measNumber, startTime)),
					new ActionSheetOption(this["Cancel"], CancelMeasLoaded),
				};
			ActionSheetConfig addMeasLoadedActions = new ActionSheetConfig()
			{
				Options = actions,
				Title = this["MeasLoadedTitle"],
				Message = this["MeasLoadedMessage"]
			};

			_measLoadedAction = _dialogService.ActionSheet(addMeasLoadedActions);
		}

		private void AddMeasurmentToCurrentProject(int measNumber, DateTime startTime)
		{
			_openMeasurementDialogService.ShowDialog(new List<CancellationTokenSource> { _loadingMeasurementCancellationSource }, null, "");
			Task.Run(() => //Wait till navigation completed and then add the measurement (otherwise it will get duplicated)
			{
				// Clearing the handle inside the task lets a later ResultLoaded event raise a new
				// sheet.
				_measLoadedAction?.Dispose();
				_measLoadedAction = null;
				_navigationService.Navigate<BaMainViewModel, BaMainViewModelPrepare>(new BaMainViewModelPrepare { ImportFromDorribex = true });
				// The new metadata is built from the project's current rooms, test type, app
				// setup, decay number, serial band and power amplifier plus the device serial
				// number; the literal arguments are passed as they stand.
				_projectService.UpdateCurrentProjectMeasurementMetadata(measNumber, startTime, _webXi.Function, _projectService.CurrentProject.CurrentSourceRoom.RoomID, 
					_projectService.CurrentProject.CurrentReceiverRoom.RoomID, _projectService.CurrentProject.CurrentTestType, false, 1, 0, new List<int>(), _projectService.CurrentProject.Name,
					_projectService.CurrentProject.AppSetup.Excitation, _projectService.CurrentProject.AppSetup.TriggerLevel, _projectService.CurrentProject.AppSetup.TriggerLevelInterrupted, 
					_projectService.CurrentProject.AppSetup.MeasurementMode, _projectService.CurrentProject.CurrentDecayNumber, _projectService.CurrentProject.CurrentSerialBand, 
					_projectService.CurrentProject.CurrentPowerAmpID, _webXi.DORRIBEXDeviceInformation.SerialNumber);
			});
		}

		/// <summary>
		/// Closes the sheet without adding the measurement and clears the handle for the next
		/// loaded result.
		/// </summary>
		private void CancelMeasLoaded()
		{
			_measLoadedAction?.Dispose();
			_measLoadedAction = null;
		}

		private void NavigateToActiveMeasurement()
		{
			// The dialog wraps a toolbar reset, creation of a new measurement and navigation; the
			// navigation is not awaited, so the dialog is hidden as soon as it starts.
			_openMeasurementDialogService?.ShowDialog(new List<CancellationTokenSource> { _loadingMeasurementCancellationSource }, null, "");
			_measureToolbarService.ResetMeasurementCommand.Execute(null);

			_measureToolbarService.CreateNewMeasurement();
			_navigationService.Navigate<BaMainViewModel, BaMainViewModelPrepare>(new BaMainViewModelPrepare { ImportFromDorribex = false });
			_openMeasurementDialogService?.HideDialog();
		}

		/// <summary>
		/// Example with days D1 newer than D2 and D3: when loadFirstDate is true, only D1 gets its
		/// entries and D2 and D3 stay collapsed. When it is false, each day keeps the Loaded flag
		/// of its group in the current collection, and a day not present there comes in collapsed.
		/// </summary>
		private void ReloadMeasurementCollection(bool loadFirstDate = false)
		{
			var measurements = new List<MeasurementData>();
			bool isFirstDate = true;
			//Add one MeasureData for each date with measurements within this project
			foreach (var date in _measurementsMetadata.Select(x => x.CreationTime.Date).Distinct().OrderByDescending(x => x))
			{
				// The previous group for this day, read only to carry its Loaded flag over.
				var measDataEntries = Measurements.Where(x => x.Date == date).ToList();
				var measMetaDataEntries = _measurementsMetadata.Where(x => x.CreationTime.Date == date).ToList();
				bool isLoaded = loadFirstDate ? isFirstDate : (measDataEntries.Any() && measDataEntries.First().Loaded); //if date was loaded set it to load
				isFirstDate = false; //only the first date is opened when loading the first date
				// MeasurementCount is the full count even when collapsed, so a day can show its
				// size without loading entries.
				var data = new MeasurementData
				{
					Loaded = isLoaded,
					Date = date,
					MeasurementCount = measMetaDataEntries.Count,
					Entries = isLoaded
							? new MvxObservableCollection<MeasurementMetadata>(measMetaDataEntries.OrderByDescending(x => x.CreationTime))
							: new MvxObservableCollection<MeasurementMetadata>()
				};
				measurements.Add(data);
			}

			// Assigning a new collection goes through SetProperty, so bindings receive the rebuilt
			// list as one change.
			Measurements = new MvxObservableCollection<MeasurementData>(measurements.OrderBy(m => m.Date).Reverse());
		}

		public override void ViewDisappeared()
		{
			// Only leaving by back cancels project loading; both sources are disposed either way,
			// and the next ViewAppeared creates a new project source.
			if (_backButtonPressed)
				_loadingProjectCancellationSource?.Cancel();

			_loadingProjectCancellationSource?.Dispose();
			_loadingMeasurementCancellationSource?.Dispose();
			_measureService.OnMeasurementState -= MeasureStateChanged;

			base.ViewDisappeared();
		}

		/// <summary>
		/// Commands are created lazily on first access and reused afterwards.
		/// </summary>
		public ICommand NavigateToMeasurementCommand => _navigateToMeasurementCommand ?? (_navigateToMeasurementCommand = new MvxCommand(NavigateToMeasurement));

		private void NavigateToMeasurement()
		{
			_backButtonPressed = false;
			NavigateToActiveMeasurement();
		}

		public ICommand NavigateToImportMeasurementCommand => _navigateToImportMeasurementCommand ?? (_navigateToImportMeasurementCommand = new MvxCommand(NavigateToImportMeasurement));

		private void NavigateToImportMeasurement()
		{
			_backButtonPressed = false;
			_navigationService.Navigate<ImportMeasurementsViewModel>();
		}
		
		public ICommand DeleteMeasurement => _deleteMeasurement ?? (_deleteMeasurement = new MvxCommand<MeasurementMetadata>(DeleteMeasurementCommand));
		/// <summary>
		/// After removal the snapshot is retaken and groups are rebuilt with their expanded states
		/// kept; a day left without measurements drops out.
		/// </summary>
		private void DeleteMeasurementCommand(MeasurementMetadata measurementMetadata)
		{
			_projectService.RemoveMeasurementFromProject(measurementMetadata);
			_measurementsMetadata = new List<MeasurementMetadata>(_projectService.CurrentProject.MeasurementsMetadata.OrderBy(m => m.CreationTime).Reverse());

			ReloadMeasurementCollection();

		}

		public IMvxAsyncCommand<MeasurementMetadata> SelectedMeasurementCommand => _selectedMeasurementCommand ?? (_selectedMeasurementCommand = new MvxAsyncCommand<MeasurementMetadata>(SelectedMeasurementAsync));
		private async Task SelectedMeasurementAsync(MeasurementMetadata selectedMeas)
		{
			// Each selection gets its own source, which later navigation dialogs receive as their
			// cancellable token.
			_loadingMeasurementCancellationSource = new CancellationTokenSource();
			_openMeasurementDialogService?.ShowDialog(null, null, "");
			// An entry without a TopNodePath is not opened; the dialog is just hidden.
			if (!string.IsNullOrEmpty(selectedMeas.TopNodePath))
			{
				//If opening measurement failed we cancel the process
				if (!await OpenMeasurementAsync(selectedMeas, _loadingMeasurementCancellationSource.Token).ConfigureAwait(false))
				{
					// On failure the method returns early, leaving _backButtonPressed unchanged.
					await _navigationService.Navigate<BaMainViewModel, BaMainViewModelPrepare>(new BaMainViewModelPrepare { ImportFromDorribex = false }).ConfigureAwait(false);
					_openMeasurementDialogService?.HideDialog();
					return;
				}
			}
			else
			{
				_openMeasurementDialogService?.HideDialog();
			}
			_openMeasurementDialogService?.RemoveToken(_loadingMeasurementCancellationSource);
			_backButtonPressed = false;
		}

		public ICommand LoadMeasurementList => _loadMeasurementList ?? (_loadMeasurementList = new MvxCommand<int>(LoadMeasurementListCommand));
		/// <summary>
		/// The index is a position in Measurements, where 0 is the newest day; toggling Loaded and
		/// rebuilding fills or empties that day's entries, since the rebuild reads the toggled
		/// flag.
		/// </summary>
		private void LoadMeasurementListCommand(int index)
		{
			var currMeasData = Measurements[index];
			if (null == currMeasData)
				return;
			currMeasData.Loaded = !currMeasData.Loaded;
			ReloadMeasurementCollection();
		}
		
		/// <summary>
		/// Returns false when the device has no node for the creation time and number, leaving
		/// CurrentMeasurement untouched, or when opening fails, which clears CurrentMeasurement.
		/// Otherwise it returns true unless cancellation was requested in the meantime.
		/// </summary>
		private async Task<bool> OpenMeasurementAsync(MeasurementMetadata meas, CancellationToken token)
		{
			//Try to find the position of the measurement on the DORRIBEX memory
			var measNodePath = await _webXi.FindMeasurementNodeAsync(meas.CreationTime, meas.MeasurementNumber, token).ConfigureAwait(false);

			if (string.IsNullOrEmpty(measNodePath))
			{
				return false;
			}

			//Start loading the measurement from the DORRIBEX
			_projectService.CurrentProject.CurrentMeasurement = new Measurement(_projectService.CurrentProject, "", false);

			if (_projectService.CurrentProject.CurrentMeasurement.NodeOnSlm != measNodePath)
				_projectService.CurrentProject.CurrentMeasurement.NodeOnSlm = measNodePath;

			if (! await _webXi.OpenMeasurement(measNodePath, token).ConfigureAwait(false))
			{
				_projectService.CurrentProject.CurrentMeasurement = null;
				return false;
			}

			return !token.IsCancellationRequested;
		}

	}
}
