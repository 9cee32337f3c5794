/*
 * Handles the measurement grid selection in the main window. Each selection change maps the
 * selected rows to measurements, loads any that are not yet initialized on a background task
 * behind a progress dialog, and warns about files whose signature check failed before passing the
 * new selection to the project service and the measurement view model. The file also runs the
 * check-for-updates and apply-update dialogs, creates child view models lazily and wires some of
 * them together, and rebuilds the measurement table and its headers. `_ignoreSelectionChanged` is
 * shared between these parts: code that changes the grid selection sets it so `SelectionChanged`
 * ignores those changes, and `UpdateSelectedItems` then calls `SelectionChanged` itself once the
 * grid matches `SelectedMeasurements`.
 */
namespace PRIROLOR.EnviroNoiseApp.WPF.ViewModels
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Data;
	using System.IO;
	using System.Linq;
	using System.Reactive;
	using System.Reactive.Disposables;
	using System.Reactive.Linq;
	using System.Runtime.Versioning;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Threading;
	using Acr.UserDialogs;
	using PRIROLOR.Platform.Presentation.WPFStyles;
	using DevExpress.Mvvm;
	using Microsoft.Extensions.Logging;
	using MvvmCross;
	using MvvmCross.ViewModels;
	using OxyPlot;
	using Newtonsoft.Json;
	using DORRIBEX.Shared.WPF.ViewModels;
	using CommandHandler = DORRIBEX.Shared.WPF.Models.CommandHandler;
	using Measurement = DORRIBEX.Shared.Core.Models.Measurement;
	using SetupMode = DORRIBEX.Shared.Core.Models.SetupMode;
	using MeasurementListEntry = DORRIBEX.Shared.WPF.Models.MeasurementListEntry;
	using MessageBox = DORRIBEX.Shared.WPF.Helpers.EnvMessageBox;
	using MessageBoxButton = System.Windows.MessageBoxButton;
	using MessageBoxResult = System.Windows.MessageBoxResult;
	using SignatureCheck = DORRIBEX.Shared.Core.Services.Measuring.SignatureCheck;
	using PELTAVELStorageService = DORRIBEX.Shared.Core.Services.Measuring.PELTAVELStorageService;
	using IProgressService = DORRIBEX.Shared.Core.Services.IProgressService;
	using ProgressDialogType = DORRIBEX.Shared.Core.Services.ProgressDialogType;
	using IAppDetails = DORRIBEX.Shared.Core.Services.IAppDetails;
	using UpdateSuccessfulViewModel = DORRIBEX.Shared.WPF.ViewModels.UpdateSuccessfulViewModel;
	using ReleaseNoteViewModel = DORRIBEX.Shared.WPF.ViewModels.ReleaseNoteViewModel;
	using UrlExistenceChecker = DORRIBEX.Shared.WPF.Helpers.UrlExistenceChecker;
	using EnvMessageBox = DORRIBEX.Shared.WPF.Helpers.EnvMessageBox;
	using UpdateDialog = DORRIBEX.Shared.WPF.Views.UpdateDialog;
	using UpdateSuccessfulView = DORRIBEX.Shared.WPF.Views.UpdateSuccessfulView;
	using MeasurementView = DORRIBEX.Shared.WPF.Views.MeasurementView;
	using MvvmCross.Platforms.Wpf.Presenters;
	using DORRIBEX.Shared.Core.Services.WebXi.Measurements;

	internal partial class MainWindowViewModel : MvxViewModel
	{
		/// <summary>
		/// Returns at once while `_ignoreSelectionChanged` or `_importing` is set. Otherwise it
		/// queues all the work on the main window's dispatcher, so the selected rows are read on
		/// the GUI thread. The project selection is only replaced when its members differ from the
		/// rows now selected.
		/// </summary>
		private void SelectionChanged()
		{
			// Getting the selected items can't be done here, it must be done on the GUI thread
			if (_ignoreSelectionChanged || _importing)
				return;

			MainWindow.TheMainWindow.Dispatcher.BeginInvoke(new Action(() =>
			{
				Measurement measurement;

				// Select all/unselect all header button clicked
				if (AllSelected && _projectService.SelectedMeasurements.Count != 1 && _projectService.SelectedMeasurements.Count == _measurements.Count && SelectedCalculation == null)
					return;

				// Resolved once here and captured by the background task, so the loading loop and
				// the cancel check below report to the same service.
				var progressService = Mvx.IoCProvider!.Resolve<IProgressService>();

				if (SelectedMeasurements == null) return;
                
                // Rows that are not DataRowView, or that `FindMeasurement` cannot match, are
                // skipped, so this list can end up shorter than the grid selection or empty.
                var measurementList = new MvxObservableCollection<Measurement>();

                foreach (var item in SelectedMeasurements)
                {
                    var m= item as DataRowView;

                    if (m != null && (measurement = FindMeasurement(m)?.Measurement) != null)
                        measurementList.Add(measurement);
                }

                // Used as the divisor for the progress percentage. It is only used when greater
                // than zero, so it never causes a division by zero.
                var noOfTasks = measurementList.Count(m => !m.Initialized);
                
				// We initialize only measurements that are not initialized => speed
				if (noOfTasks > 0 && _projectService?.CurrentProject?.Measurements != null && _projectService.CurrentProject.Measurements.Any(m => m.Initialized))
				{
					// Runs on a thread-pool thread and closes the progress dialog itself when
					// every pending measurement has loaded. Loading is skipped entirely when no
					// measurement in the project is initialized yet.
					Task.Run(() =>
					{
						var task = 0;
						foreach (var m in measurementList.Where(m => !m.Initialized))
						{
							Mvx.IoCProvider.Resolve<IProgressService>().SetDetailText(" (" + m.MeasurementName + ")");
							// Both reports for one measurement use the same value, because `task`
							// is only post-incremented in the second report. With 4 pending
							// measurements the sequence is 0, 0, 25, 25, 50, 50, 75, 75.
							progressService.Report(100 * task / noOfTasks, ProgressDialogType.Load);

							m.Initialize();
							m.LoadMarkersAndProfile();

							// Report progress
							progressService.Report(100 * task++ / noOfTasks, ProgressDialogType.Load);

							// Cancellation is checked only after a whole measurement has been
							// initialized and its markers and profile loaded. On cancel the loop
							// exits without closing the dialog, and the UI-thread branch below
							// does that instead.
							if (progressService.IsCancelling)
								return;
						}

						Mvx.IoCProvider.Resolve<IProgressService>().SetDetailText(String.Empty);
						progressService.SetIsIndetermined(true, ProgressDialogType.Load);
						progressService.Close();
					});

					// The dialog is shown after the task has started. The task's own `Close` call
					// ends it on success.
					progressService.ShowProgressDialog(ProgressDialogType.Load, "");

					// After a cancel, the dialog is closed, the detail text cleared and the grid
					// selection emptied. The method returns without touching the project
					// selection.
					if (progressService.IsCancelling)
					{
						progressService.Close();
						Mvx.IoCProvider.Resolve<IProgressService>().SetDetailText(String.Empty);
						MainWindow.TheMainWindow.Dispatcher.BeginInvoke(new Action(() =>
						{
							SelectedMeasurements = new List<DataRowView>();
							UpdateSelectedItems();
						}));

						return;
					}
				}

				try
				{
					_plotService.SelectedMarker = null;  // Unselecting marker line in graph.

					// Compares the two selections as sets in both directions, ignoring order. When
					// they hold the same measurements the method stops here, but the finally block
					// still notifies `MeasurementViewModel`.
					if (_projectService.SelectedMeasurements != null && measurementList != null && _projectService.SelectedMeasurements.All(m => measurementList.Contains(m)) && measurementList.All(m => _projectService.SelectedMeasurements.Contains(m)))
						return;
					
					_projectService.SelectedMeasurements = measurementList;

					// The preview is refreshed only while the taskbar is on index 3.
					if (TaskbarSelectedIndex == 3)
						UpdatePreview();

					// Any signature result other than Ok counts as bad, including results not
					// covered by the three counts below.
					var badFiles = measurementList.Where(m => m.Signature != SignatureCheck.Ok).ToList();

					if (badFiles.Count > 0)
					{
						// File is corrupt
						var badFileNames = "";
						foreach (var m in badFiles)
						{
							// Builds a comma-separated list, for example "A, B, C", with no
							// separator before the first name.
							badFileNames += (String.IsNullOrEmpty(badFileNames) ? "" : ", ") + m.Name;
						}

						var noOfMissingLisenses = measurementList.Where(m => m.Signature == SignatureCheck.LicenseMissing).ToList().Count;
						var noOfWrongVersion = measurementList.Where(m => m.Signature == SignatureCheck.WrongVersion).ToList().Count;
						var noOfCorruptSignatures = measurementList.Where(m => m.Signature == SignatureCheck.UnexpectedException).ToList().Count;
						// Everything bad that is not a missing license, wrong version or
						// unexpected exception. For example, 5 bad files with 1 missing license
						// and 1 wrong version give 3 compromised, which is a mixed case and so
						// produces the generic message.
						var noOfCompromised = badFiles.Count - noOfMissingLisenses - noOfWrongVersion - noOfCorruptSignatures;

						string message;

						// A specific message is chosen only when every bad file falls into the
						// same category; any mix falls through to the generic
						// `LicenseMissingOrSignatureCorrupt` text.
						if (noOfCompromised == badFiles.Count)
							message = String.Format(_textProvider.GetText("", "", "SignatureError"), badFileNames);
						else if (noOfMissingLisenses == badFiles.Count)
							message = String.Format(_textProvider.GetText("", "", "LicenseMissing"), badFileNames);
						else if (noOfWrongVersion == badFiles.Count)
							message = String.Format(_textProvider.GetText("", "", "WrongVersion"), badFileNames,
								_textProvider.GetText("", "", Mvx.IoCProvider!.Resolve<IAppDetails>().AppNameTag));
						else if (noOfCorruptSignatures == badFiles.Count)
						{
							message = String.Format(_textProvider.GetText("", "", "UnexpectedException"), badFileNames);

							foreach (var m in measurementList.Where(m => m.Signature == SignatureCheck.UnexpectedException))
							{
								// Each failing file's exception message is appended on its own
								// paragraph after the summary line.
								message += "\n\n " + m.Name + ": " + m.UnexpectedException.Message;
							}
						}
						else
						{
							message = String.Format(_textProvider.GetText("", "", "LicenseMissingOrSignatureCorrupt"), badFileNames);
						}

						// The flag keeps a second warning from opening while one is already
						// showing; it is cleared again once `Show` returns.
						if (!_alreadyShowingMessageBox)
						{
							_alreadyShowingMessageBox = true;

							// The final argument adds a check box; its state is read afterwards
							// from `MessageBox.CheckBoxValue` to decide between deleting and
							// deselecting.
							MessageBox.Show(
								MainWindow.TheMainWindow,
								message,
								_textProvider.GetText("", "", "Warning"),
								MessageBoxButton.OK,
								BKMessageBoxIcons.Warning,
								MessageBoxResult.No,
								true,
								_textProvider.GetText("", "", "DeleteBadMeasurements")); // Adding a check box

							_alreadyShowingMessageBox = false;

							if (MessageBox.CheckBoxValue)
							{
								// Deleting measurements changes the grid selection, so selection
								// reactions are suppressed for the duration, and the finally block
								// restores them even if deletion throws.
								_ignoreSelectionChanged = true;
								try
								{
									DeleteMeasurements(badFiles);
								}
								finally
								{
									_ignoreSelectionChanged = false;
								}
							}
							else
							{
								// When the user declines deletion, the bad measurements' row views
								// are removed from `SelectedMeasurements` instead.
								foreach (var meas in Measurements)
								{
									// `_rowObjects` maps DataRow to list entry, so the row is
									// found by searching its values.
									var rowObjectsKV = _rowObjects.FirstOrDefault(x => x.Value == meas); // Find specific row from Measurement object
									var rowView = FindRowView(rowObjectsKV.Key); // Find row view from row

									// Deselect measurements with error
									if (rowView != null && SelectedMeasurements.Contains(rowView) && badFiles.Contains(meas.Measurement))
										SelectedMeasurements.Remove(rowView);
								}
							}
						}
					}
				}
				finally
				{
                    // Runs on every path, including the early return when the selection is
                    // unchanged. The storage caching flag is raised only around the
                    // `MeasurementViewModel` notification and the `SelectionCompleted` event.
                    PELTAVELStorageService.StorageCachingInProgress = true;
					MeasurementViewModel.SelectionChanged();
					RaisePropertyChanged("SelectionCompleted");

                    PELTAVELStorageService.StorageCachingInProgress = false;
				}
            }));
		}

		/// <summary>
		/// Returns when no update URL is configured. Any exception from the check or the dialog is
		/// swallowed, so a failed check shows nothing. The update dialog is only shown when
		/// `CheckForUpdates` returns update info.
		/// </summary>
		private async Task CheckForUpdates()
		{
            var updateUrl = _programSettings.UpdateUrl;
			if (updateUrl == null)
				return;

			try
			{
				var updateInfo = await App.TheApp.CheckForUpdates(updateUrl);

				// Check for release notes
				var notesUrl = new Uri(updateUrl + "/releasenotes/releasenotes.html");
                // Set on the static `ReleaseNoteViewModel` whether or not an update is available.
                ReleaseNoteViewModel.NotesUrl = notesUrl;

				// Check for critical update flag file (releasenotes/criticalupdate.txt)
				bool criticalUpdate = await UrlExistenceChecker.FileExistsAsync(updateUrl + "/releasenotes/criticalupdate.txt");
				
				if (updateInfo != null)
				{
					UpdateViewModel = new UpdateViewModel(
						_textProvider,
						updateInfo,
                        updateUrl,
						UpdateCallback, 
						notesUrl.ToString(), 
						criticalUpdate);

					// Kept in `_updateDialog` so `UpdateCallback` and `UpdateSuccessfulCallback`
					// can close it later.
					_updateDialog = new UpdateDialog { DataContext = UpdateViewModel, Owner = MainWindow.TheMainWindow };

					_updateDialog.ShowDialog();
				}
			}
			catch
			{
			}
		}

		// Performs update
		public async void UpdateCallback(bool ok)
		{
			// `ok` is the user's answer in the update dialog. Yes starts the update inside that
			// dialog; No only closes it.
			if (ok)
			{
                var updateUrl = _programSettings.UpdateUrl;
				if (updateUrl == null)
					return;

				// Show update text
				try
				{
					// Show text: "Updating to version..."
					UpdateViewModel.UpdateText = string.Format(UpdateViewModel.GetText("UpdateToVersion"), UpdateViewModel.UpdateInfo.TargetFullRelease.Version);

					// Show progress bar
					UpdateViewModel.UpdateInProgressVisibility = true;

					UpdateViewModel.UpdateInfoVisibility = false; // Hide Yes/No message

					// Cleared once installation starts.
					UpdateViewModel.CriticalUpdate = false;

					// When this returns false, no success dialog appears and the update dialog
					// stays open with its progress view.
					var updateOk = await App.TheApp.ApplyUpdates(updateUrl);
					if (updateOk)
					{
						// The success dialog is owned by the update dialog and reports the user's
						// answer through `UpdateSuccessfulCallback`.
						UpdateSuccessfulViewModel viewModel = new(_textProvider, UpdateSuccessfulCallback);

						_updateSuccessfulView = new UpdateSuccessfulView { DataContext = viewModel, Owner = _updateDialog };

						_updateSuccessfulView.ShowDialog();
					}
				}
				catch (Exception ex)
				{
					// Failures are logged only; the user gets no message here.
					Mvx.IoCProvider.Resolve<ILogger>().LogError("Updates" +
						$"Failed to apply updates: {ex}"); 
				}
			}
			else
			{
				// User clicked "No"
				// - Close dialog
				_updateDialog?.Close();
				// Cleared so a later `?.Close()` in `UpdateSuccessfulCallback` is skipped.
				_updateDialog = null;
			}
		}

		/// <summary>
		/// Callback for the dialog used when an update has been completed successfully
		/// </summary>
		public void UpdateSuccessfulCallback(bool restart)
		{
			// Restarting leaves both dialogs to the restart. Declining closes the success dialog
			// first and then the update dialog that owns it.
			if (restart)    // User has pressed "Yes"
				App.TheApp.RestartAfterUpdate();
			else
			{
				// User has pressed "No"
				// - Close the "Update successful"-dialog
				_updateSuccessfulView?.Close();
				_updateSuccessfulView = null;

				// - Close the "Update available"-dialog
				_updateDialog?.Close();
				_updateDialog = null;
			}
		}

		#region Select/Deselect Measurements

		// data binding for Select/Deselect all button
		public ICommand SelectClickedCommand
		{
			get
			{
				// Created on first access and cached, so the binding always gets the same command.
				if (_selectClickedCommand == null)
					_selectClickedCommand = new CommandHandler(SelectUnselectAll, true);
				return _selectClickedCommand;
			}
			set { SetProperty(ref _selectClickedCommand, value); }
		}

		/// <summary>
		/// Toggles on the current `AllSelected` value. Select-all appends every row view not
		/// already selected; unselect-all replaces the list with an empty one. Both paths then push
		/// the result to the grid.
		/// </summary>
		internal void SelectUnselectAll()
		{
			DataRowView meas_row = null;

			bool select_all = ! AllSelected;

			// If we want to select all items we create a new list
			// But we also clear out the existing instance if the user want to unselect all of them
			if (select_all)
			{
				// Adding to `SelectedMeasurements` triggers selection events, which must not run
				// `SelectionChanged` once per row.
				_ignoreSelectionChanged = true;
                
                // This will trigger an event and we need to ignore it
				foreach (var row in from object o in _dataTable.Rows let row = o as DataRow where row != null 
                                    let rowView = meas_row = FindRowView(row) 
                                    where meas_row != null && (SelectedMeasurements == null || !SelectedMeasurements.Contains(rowView)) 
                                    select row)
				{
					// The loop body reads `meas_row`, which the query's `let` assigns while
					// producing each row. This works because the query is deferred, so the body
					// runs right after its own row is produced.
					if (SelectedMeasurements == null) SelectedMeasurements = new List<object> { meas_row };
					else SelectedMeasurements.Add(meas_row);
				}

				_ignoreSelectionChanged = false;
			}
			else
				SelectedMeasurements = new List<DataRowView>();
			
			// Both branches finish here, which copies the list into the grid and then runs
			// `SelectionChanged` once.
			UpdateSelectedItems();
		}

		/// <summary>
		/// Runs on the dispatcher and blocks on `Wait` until the grid selection has been rebuilt
		/// and `SelectionChanged` has run.
		/// </summary>
		private void UpdateSelectedItems()
		{
			// This will trigger G UI event and we need to do it in the GUI thread
			MainWindow.TheMainWindow.Dispatcher.BeginInvoke(new Action(() =>
			{
				_ignoreSelectionChanged = true;

				// Store collection SelectedMesaurements in temporary collection
				IList sel_meas = new List<DataRowView>();
				// The snapshot is taken before the grid's selection is cleared, so the items to
				// re-add are still available after `Clear`.
				foreach (var obj in SelectedMeasurements)
				{
					sel_meas.Add(obj);
				}

				// Clear list to memory leaks as well as releasing items from the list
				DataGrid.SelectedItems.Clear();

				// Copy entries from temporary collection to SelectedMeasurements
				foreach (var obj in sel_meas)
				{
					DataGrid.SelectedItems.Add(obj);
				}
				// The flag is cleared before the call below, so `SelectionChanged` does its full
				// work for the rebuilt selection.
				_ignoreSelectionChanged = false;

				//   This SelectionChanged() needs to be in synce
				SelectionChanged();
			})).Wait();
		}
		#endregion // Select/Deselect Measurements

		#region ViewModels
		/// <summary>
		/// Created on first read through the IoC container and cached. Assigning a new instance
		/// through the setter raises property change. Most view model properties below follow the
		/// same pattern.
		/// </summary>
		public ReportViewModel ReportViewModel
		{
			get => _reportViewModel ??= Mvx.IoCProvider!.IoCConstruct<ReportViewModel>();
			set { SetProperty(ref _reportViewModel, value); }
		}
		
		public SidebarSearchViewModel SidebarSearchViewModel
		{
			get => _sidebarSearchViewModel ??= Mvx.IoCProvider!.IoCConstruct<SidebarSearchViewModel>();
			set { SetProperty(ref _sidebarSearchViewModel, value); }
		}

		public MeasurementViewModel MeasurementViewModel
		{
			// When no instance has been set, the static `MeasurementView.MeasurementViewModel` is
			// returned on each read without being cached.
			get => _measurementViewModel ?? MeasurementView.MeasurementViewModel;
			set { SetProperty(ref _measurementViewModel, value); }
		}

		public MapsViewModel MapsViewModel
		{
			get
			{
				if (_mapsViewModel == null)
				{
					_mapsViewModel = Mvx.IoCProvider!.IoCConstruct<MapsViewModel>();
					// Creating the maps view model also wires it to the annotation view model,
					// creating that one if needed.
					CollectedAnnotationViewModel.MapsViewModel = _mapsViewModel;
					return _mapsViewModel;
				}
				else
					return _mapsViewModel;
			}
			set { SetProperty(ref _mapsViewModel, value); }
		}

		public GalleryViewModel GalleryViewModel
		{
			// Gallery, notes and voice memos come from `CollectedAnnotationViewModel`, which is
			// created on first access.
			get => CollectedAnnotationViewModel.GalleryViewModel;
		}

		public NotesViewModel NotesViewModel
		{
			get => CollectedAnnotationViewModel.NotesViewModel;
		}

		public VoiceMemosViewModel VoiceMemosViewModel
		{
			get => CollectedAnnotationViewModel.VoiceMemosViewModel;
		}

		public CollectedAnnotationViewModel CollectedAnnotationViewModel
		{
			get => _collectedAnnotationViewModel ?? (_collectedAnnotationViewModel = Mvx.IoCProvider!.IoCConstruct<CollectedAnnotationViewModel>());
			set { SetProperty(ref _collectedAnnotationViewModel, value); }
		}

		public MarkerSettingsViewModel MarkerSettingsViewModel
		{
			get => _markerSettingsViewModel ?? (_markerSettingsViewModel = Mvx.IoCProvider!.IoCConstruct<MarkerSettingsViewModel>());
			set { SetProperty(ref _markerSettingsViewModel, value); }
		}

		public PostProcessingSettingsViewModel PostProcessingSettingsViewModel
		{
			get => _postProcessingSettingsViewModel ?? (_postProcessingSettingsViewModel = Mvx.IoCProvider!.IoCConstruct<PostProcessingSettingsViewModel>());
			set { SetProperty(ref _postProcessingSettingsViewModel, value); }
		}

		public SpectrumGroupViewModel SpectrumGroupViewModel
		{
			// Taken from `MeasurementViewModel` on first read and cached, so a later change there
			// is not picked up.
			get => _spectrumGroupViewModel ?? (_spectrumGroupViewModel = MeasurementViewModel.SpectrumGroupViewModel);
			set { SetProperty(ref _spectrumGroupViewModel, value); }
		}

		public ToneAssessmentSettingsViewModel ToneAssessmentSettingsViewModel
		{
			// The getter assigns through the property rather than the field, so creating the
			// instance also raises property change.
			get => _toneAssessmentSettingsViewModel ?? (ToneAssessmentSettingsViewModel = Mvx.IoCProvider!.IoCConstruct<ToneAssessmentSettingsViewModel>());
			set
			{
				SetProperty(ref _toneAssessmentSettingsViewModel, value);
			}
		}


		public FFTSettingsViewModel FFTSettingsViewModel
		{
			get => _fFTSettingsViewModel ?? (_fFTSettingsViewModel = Mvx.IoCProvider!.IoCConstruct<FFTSettingsViewModel>());
			set
			{
				SetProperty(ref _fFTSettingsViewModel, value);
			}
		}

		public AssessmentSettingsViewModel AssessmentSettingsViewModel
		{
			get => _assessmentSettingsViewModel ?? (_assessmentSettingsViewModel = Mvx.IoCProvider!.IoCConstruct<AssessmentSettingsViewModel>());
			set
			{
				SetProperty(ref _assessmentSettingsViewModel, value);
			}
		}

		public AssessmentCalculationsViewModel AssessmentCalculationsViewModel
		{
			get => _assessmentCalculationsViewModel ?? (_assessmentCalculationsViewModel = Mvx.IoCProvider!.IoCConstruct<AssessmentCalculationsViewModel>());
			set
			{
				SetProperty(ref _assessmentCalculationsViewModel, value);
			}
		}

		public AssessmentProfileViewModel AssessmentProfileViewModel
		{
			get
			{
				// On first creation, the profile view model is handed to
				// `AssessmentCalculationsViewModel`, which is itself created if needed.
				if (_assessmentProfileViewModel == null)
				{
					_assessmentProfileViewModel = Mvx.IoCProvider!.IoCConstruct<AssessmentProfileViewModel>();
					AssessmentCalculationsViewModel.ProfileViewModel = _assessmentProfileViewModel;
				}
				return _assessmentProfileViewModel;
			}
			set
			{
				SetProperty(ref _assessmentProfileViewModel, value);
			}
		}

		public AssessmentSummaryViewModel AssessmentSummaryViewModel
		{
			get
			{
				if (_assessmentSummaryViewModel == null)
				{
					_assessmentSummaryViewModel = Mvx.IoCProvider!.IoCConstruct<AssessmentSummaryViewModel>();
					// The summary reads from `AssessmentCalculationsViewModel`, creating it first
					// if no instance exists yet.
					_assessmentSummaryViewModel.Source = AssessmentCalculationsViewModel;
				}
				return _assessmentSummaryViewModel;
			}
			set
			{
				SetProperty(ref _assessmentSummaryViewModel, value);
			}
		}

		public ReportSettingsViewModel ReportSettingsViewModel
		{
			// Creation goes through the setter so the new instance gets its
			// `PropertyManuallyModified` handler. Every assignment subscribes
			// `ReportAffectingPropertyChanged` to the assigned instance; the residual and
			// background sound settings do the same.
			get => _reportSettingsViewModel ?? (ReportSettingsViewModel = Mvx.IoCProvider!.IoCConstruct<ReportSettingsViewModel>());
			set
			{
				SetProperty(ref _reportSettingsViewModel, value);
				ReportSettingsViewModel.PropertyManuallyModified += ReportAffectingPropertyChanged;
			}
		}

		public ResidualSettingsViewModel ResidualSettingsViewModel
		{
			get => _residualSettingsViewModel ?? (ResidualSettingsViewModel = Mvx.IoCProvider!.IoCConstruct<ResidualSettingsViewModel>());
			set
			{
				SetProperty(ref _residualSettingsViewModel, value);
				ResidualSettingsViewModel.PropertyManuallyModified += ReportAffectingPropertyChanged;
			}
		}

		public BackgroundSoundSettingsViewModel BackgroundSoundSettingsViewModel
		{
			get => _backgroundSoundSettingsViewModel ?? (BackgroundSoundSettingsViewModel = Mvx.IoCProvider!.IoCConstruct<BackgroundSoundSettingsViewModel>());
			set
			{
				SetProperty(ref _backgroundSoundSettingsViewModel, value);
				BackgroundSoundSettingsViewModel.PropertyManuallyModified += ReportAffectingPropertyChanged;
			}
		}

		public UpdateViewModel UpdateViewModel
		{
			get => _updateViewModel ?? (_updateViewModel = Mvx.IoCProvider!.IoCConstruct<UpdateViewModel>());
			set { SetProperty(ref _updateViewModel, value); }
		}

		#endregion // ViewModels

		#region Table header

		/// <summary>
		/// Rebuilds `_dataTable` and `_rowObjects` from `Measurements`, then rebuilds the headers.
		/// The existing sort is kept, defaulting to newest start time first.
		/// </summary>
		private void UpdateTable()
		{
			// Get Sorting
			var sortOrder = string.IsNullOrEmpty(MeasurementData.Sort) ? "StartTime DESC" : MeasurementData.Sort;

			int columnOrder = 0;

			_columnsData.Clear();
			_dataTable = new DataTable();

			// Clear columns and rows
			_dataTable.Columns.Clear();
			_dataTable.Rows.Clear();
			_rowObjects.Clear();

			// The existing comment explains why editing must be allowed before rows are added.
			MeasurementData.AllowEdit = true; // We need this to enable use of Add() in MeasurementList

			// Add columns
			AddColumn("IsSelected", ref columnOrder, typeof(bool));
			AddColumn("SetupMode", ref columnOrder, typeof(SetupMode));
			AddColumn("ID", ref columnOrder, typeof(string));
			AddColumn("Name", ref columnOrder, typeof(string));
			AddColumn("Nickname", ref columnOrder, typeof(string));
			AddColumn("StartTime", ref columnOrder, typeof(DateTime));
			AddColumn("EndTime", ref columnOrder, typeof(DateTime));
			AddColumn("Elapsed", ref columnOrder, typeof(string));
			AddColumn("SerialNumber", ref columnOrder, typeof(string));

			foreach (MeasurementListEntry measurement in Measurements)
			{
				// Values are written by position, so their order must match the `AddColumn` calls
				// above, from IsSelected through SerialNumber.
				object[] items = new object[_columnsData.Count];
				int i = 0;

				// Adding data to list
				items[i++] = false;
				items[i++] = measurement.Measurement.GetSetupModeFromSetupXml();
				// Formatted with at least two digits, so measurement 7 shows as "07".
				items[i++] = measurement.MeasurementNumber.ToString("00");
				items[i++] = measurement.Measurement.MeasurementName ?? "";
				items[i++] = $"{measurement.Measurement.InstrumentName}";  // Nickname. Instrument name recorded from device
				items[i++] = measurement.StartTime;
				items[i++] = measurement.Measurement.EndDateTimeOffset.DateTime;
				items[i++] = $"{measurement.ElapsedTime}";  // Elapsed back as "1:54" or date as end time if failed
				// The last column is written without incrementing the index.
				items[i] = measurement.Measurement.SerialNumber ?? ""; // Serial number

				DataRow row = _dataTable.Rows.Add(items);
				// Maps each new DataRow back to its list entry; `SelectionChanged` uses this map
				// to go from rows to measurements.
				_rowObjects.Add(row, measurement);
			}

			// Reapplied after the rows are added, so the new table keeps the sort captured at the
			// start.
			MeasurementData.Sort = sortOrder;

			RaisePropertyChanged("MeasurementData");
			
			// Reset so header positions are numbered from the first column again, matching the
			// column order.
			columnOrder = 0;

			// Add headers to collapsed column list
			HiddenTableItems.Clear();
			AddHeader("IsSelected", GetText("Select"), ref columnOrder, sortOrder, "");
			
			// The SetupMode column gets an empty header title.
			AddHeader("SetupMode",  "", ref columnOrder, sortOrder);
			AddHeader("ID",  GetText("ID"), ref columnOrder, sortOrder);
			AddHeader("Name", GetText("Name"), ref columnOrder, sortOrder);
			AddHeader("Nickname", GetText("Nickname"), ref columnOrder, sortOrder);
			AddHeader("StartTime", GetText("StartTimeHeader"), ref columnOrder, sortOrder);
			AddHeader("EndTime", GetText("EndTimeHeader"), ref columnOrder, sortOrder);
			AddHeader("Elapsed", GetText("ElapsedHeader"), ref columnOrder, sortOrder);
			AddHeader("SerialNumber", GetText("SerialNumber"), ref columnOrder, sortOrder);
		}

		#endregion
	}
}
