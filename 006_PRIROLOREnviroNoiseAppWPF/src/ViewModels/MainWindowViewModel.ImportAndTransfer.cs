/*
 * Runs the main window's import from instruments and its project transfer. ClickImport opens a
 * modal instrument-selection window and wires the import view model's start, progress, finish and
 * cancel events to the measurement grid, the busy flags and the project name. For a
 * multi-instrument project the same window and task are reused: after each finished import the
 * master's serial number is collected and CheckMultiInstrumentProject decides whether another
 * instrument must still be connected. ClickTransfer shows a transfer dialog and, when it is
 * confirmed, sends the current project with the entered password.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Acr.UserDialogs;
using PRIROLOR.EnviroNoiseApp.WPF.Views;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin;
using MvvmCross.Plugin.WebBrowser;
using MvvmCross.ViewModels;
using MvvmCross.WeakSubscription;
using MvvmCross.Views;
using MvvmCross.Plugin.Json;
using Newtonsoft.Json;
using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Views;
using DORRIBEX.Shared.WPF.ViewModels;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Services;
using MessageBox = PRIROLOR.Platform.Presentation.WPFStyles.BKMessageBox;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MessageBoxButton = System.Windows.MessageBoxButton;
using System.Runtime.Versioning;
using DORRIBEX.Shared.Core.Models;
using UserControl = System.Windows.Controls.UserControl;
using DORRIBEX.Shared.Core.EnviroNoise.Models;
using DORRIBEX.Shared.Core.Enums;
using Velopack;
using Velopack.Sources;

namespace PRIROLOR.EnviroNoiseApp.WPF.ViewModels
{
    internal partial class MainWindowViewModel : MvxViewModel
    {
        private void ClickImport()
        {
            // A click while busy returns before any window is built or any flag is changed.
            if (IsBusy)
            {
                return;
            }

            // IsPreventingActive is set back to false only in the window's Closing handler further
            // down.
            IsPreventingActive = true;
            (ClickImportCommand as CommandHandler)?.SetCanExecute(false);
            // A new import view model is built through the IoC container on each click, so no
            // state from an earlier dialog is carried over.
            _selectInstrumentWindow = new EnvSelectInstrumentView(Mvx.IoCProvider.IoCConstruct<EnvImportViewModel>()) { WindowStartupLocation = WindowStartupLocation.CenterScreen, Owner = MainWindow.TheMainWindow, ShowInTaskbar = false };
            // This list is captured by the FinishedImporting handler. It starts empty on each
            // click and gathers one serial number per finished import while this dialog is open.
            List<string> alreadyConnectedList = new List<string>();
            // A non-empty result means the open project still has instruments to connect to. The
            // dialog then imports into the current project instead of doing a first project
            // import.
            Collection<string> multiInstrumentsToConnectTo = CheckMultiInstrumentProject(true, null);
            if (multiInstrumentsToConnectTo.Count > 0)
            {
                IsPreventingActive = true;
                _selectInstrumentWindow.ImportViewmodel.FirstProjectImport = false;
                _selectInstrumentWindow.ImportViewmodel.ProjectToLoad = ProjectName;
                _selectInstrumentWindow.ImportViewmodel.InstrumentsToConnectTo = multiInstrumentsToConnectTo;
                _selectInstrumentWindow.ViewModel.InstrumentsToConnectTo = multiInstrumentsToConnectTo;
            }

            // Multi-select is offered only when there are further instruments to connect to.
            _selectInstrumentWindow.ViewModel.DisableMultiSelect = multiInstrumentsToConnectTo.Count == 0;

            // The selection view's import request is forwarded to the import view model. The null
            // checks make it do nothing if that view model is missing.
            _selectInstrumentWindow.ViewModel.ImportCommandsInteraction.WeakSubscribe((e, s) =>
            {
                _selectInstrumentWindow.ImportViewmodel?.ImportCommand?.Execute(null);
            });
            _selectInstrumentWindow.ImportViewmodel.MultiSelectInProgressInteraction.InteractionObservable().Subscribe(MultiProjectReact);
            _selectInstrumentWindow.ViewModel.HelpCommandsInteraction.WeakSubscribe((e, s) =>
            {
                ImportHelpCommand?.Execute(null);
            });

            (ClickImportCommand as CommandHandler)?.SetCanExecute(true);
            // One task serves the whole dialog session. It is added on every StartedImporting and
            // reset with Initialize before each further instrument.
            MeasurementImportTask task = new MeasurementImportTask(_selectInstrumentWindow.ImportViewmodel);
            // If the task is cancelled, the busy flags are cleared and the grid and project name
            // are reloaded from the current project.
            task.TaskCanceled += (sender, args) => { _projectService.IsBusy = false; PopulateMeasurements(); ProjectName = ProjectService.CurrentProject.Name; _importing = false; };
            _selectInstrumentWindow.ImportViewmodel.ProgressImporting += (sender, args) =>
            {
                // Repopulating on each progress event fills the grid while the import is still
                // running.
                PopulateMeasurements();
            };
            _selectInstrumentWindow.ImportViewmodel.StartedImporting += (sender, args) =>
            {
                _importing = true;
                BusyIndicationText = string.Empty;
                _projectService.IsBusy = true;
                AddTask(task, false, false);
                // A project import replaces the current project. A multi-project only clears
                // the grid collection, while a single project is cleared fully. The computed lists
                // are raised afterwards so the grid drops stale rows.
                if (args is ImportEventArgs { ImportType: ImportEnum.Project })
                {
                    if (IsMultiProject)
                    {
                        Measurements.Clear();
                    }
                    else
                    {
                        ClearMeasurements();
                    }
                    RaisePropertyChanged("Calculations");
                    RaisePropertyChanged("VisibleCalculations");
                    RaisePropertyChanged("Assessments");
                }

                // For a multi-project the dialog stays open during the master import so the next
                // instrument can be chosen; it is closed for single projects or once the measurements of a further
                // measurement is importing.
                if (!IsMultiProject || args is ImportEventArgs { ImportType: ImportEnum.Measurements })
                {
                    _selectInstrumentWindow.Close();
                }
            };

            _selectInstrumentWindow.ImportViewmodel.FinishedImporting += (sender, args) =>
            {
                // The flags are cleared before the grid is repopulated, so PopulateMeasurements
                // runs with the service no longer busy.
                _importing = false;
                _projectService.IsBusy = false;
                PopulateMeasurements();
                if (args is ImportEventArgs { ImportType: ImportEnum.Project })
                {
                    ProjectName = ProjectService.CurrentProject.Name;
                }

                // Serial numbers are added without a duplicate check.
                if (!string.IsNullOrEmpty(_selectInstrumentWindow?.ImportViewmodel?.WebXiService?.Master?.DORRIBEXDeviceInformation?.SerialNumber))
                {
                    alreadyConnectedList.Add(_selectInstrumentWindow.ImportViewmodel.WebXiService.Master.DORRIBEXDeviceInformation.SerialNumber);
                }
                // The dialog's visibility and the serials collected so far decide which
                // instruments are still left.
                multiInstrumentsToConnectTo = CheckMultiInstrumentProject(_selectInstrumentWindow.IsVisible, alreadyConnectedList);
                if (IsMultiProject && _selectInstrumentWindow?.ImportViewmodel?.WebXiService?.Master != null)
                {
                    // In a multi-project the master is disconnected after each import so that the
                    // next instrument can be connected.
                    _selectInstrumentWindow.ImportViewmodel.WebXiService.Master.DisconnectAsync();
                }
                // The session goes on only while instruments remain and the user is not dismissing
                // the dialog. Otherwise the else branch ends it.
                if (multiInstrumentsToConnectTo.Count > 0 && _selectInstrumentWindow?.ImportViewmodel?.IsDismissing != true)
                {
                    task.Initialize();
                    _selectInstrumentWindow.ImportViewmodel.ProjectToLoad = ProjectName;
                    _selectInstrumentWindow.ImportViewmodel.InstrumentsToConnectTo = multiInstrumentsToConnectTo;
                    _selectInstrumentWindow.ViewModel.InstrumentsToConnectTo = multiInstrumentsToConnectTo;
                }
                else
                {
                    // This is the end of the session: the window is closed and the project-wide
                    // follow-up steps below run once.
                    RaisePropertyChanged("IsMultiProject");
                    _selectInstrumentWindow.Close();
                    if (_projectService.CurrentProject.IsMultiInstrumentProject)
                    {
                        // Markers are merged only for multi-instrument projects.
                        MergeMarkers();
                    }

                    // Graph colour settings are re-created and then loaded for the newly imported
                    // measurements.
                    _graphColorSettings.InitilizeNewGraphSettings();
                    _graphColorSettings.LoadSettings();
                    // Task.Delay(1) yields so the grid can rebuild its items before the selected
                    // row is looked up.
                    InvokeOnMainThread(async () =>
                    {
                        if (SelectedMeasurements != null && SelectedMeasurements.Count == 1)
                        {
                            await Task.Delay(1);
                            var rowView = SelectedMeasurements[0];
                            if (rowView != null)
                            {
                                var rowIndex = DataGrid.Items.IndexOf(rowView);
                                // The current cell is set only when the row is in the grid and at
                                // least one column exists.
                                if (rowIndex >= 0 && DataGrid.Columns.Count > 0)
                                {
                                    DataGrid.CurrentCell = new DataGridCellInfo(rowView, DataGrid.Columns[0]);
                                }
                            }

                            DataGrid.Focus();
                            DataGrid.ScrollIntoView(rowView);
                            DataGrid.UpdateLayout();

                            // ContainerFromItem gives null for a row that is not realized.
                            // Scrolling to it and updating the layout first is what makes a
                            // container likely to exist.
                            var row = (DataGridRow)DataGrid.ItemContainerGenerator.ContainerFromItem(rowView);
                            if (row != null)
                            {
                                (DataGrid as CoreOfficeDataGrid).SetSelectedCell(row);
                            }
                        }
                    });
                }
            };

            _selectInstrumentWindow.ImportViewmodel.CanceledImporting += (sender, args) =>
            {
                _importing = false;
                _projectService.IsBusy = false;
                _selectInstrumentWindow.Close();
                // A project whose version is unknown is reported with a warning and then cleared,
                // so it is not left open.
                if (_projectService.CurrentProject.ProjectVersionIsUnknown)
                {
                    // The UnknownProject text is a format string, and the localized application
                    // name is inserted into it.
                    var message = string.Format(_textProvider.GetText("", "", "UnknownProject"), _textProvider.GetText("", "", Mvx.IoCProvider.Resolve<IAppDetails>().AppNameTag));
                    EnvMessageBox.Show(MainWindow.TheMainWindow, message, _textProvider.GetText("", "", "Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                    ClearProject();
                }
            };

            // Closing the dialog by any path restores activation handling and runs the main
            // window's activation logic as if it had just been activated.
            _selectInstrumentWindow.Closing += (sender, args) =>
            {
                IsPreventingActive = false;
                TheMainWindow_Activated(this, EventArgs.Empty);
            };

            // ShowDialog blocks until the window closes. The handlers above all run while it is
            // modal.
            _selectInstrumentWindow.ShowDialog();
        }

        /// <summary>
        ///   Clicks the transfer.
        /// </summary>
        private void ClickTransfer()
        {
            // A transfer is started only when the app is idle and data sharing is allowed.
            if (IsBusy || !ItPolicies.IsDataSharingAllowed)
            {
                return;
            }

            (ClickTransferCommand as CommandHandler)?.SetCanExecute(false);
            var transferView = new ProjectTransferView(MainWindow.TheMainWindow);
            // ShowDialog returns a nullable bool. Only true continues; false or null does nothing.
            var res = transferView.ShowDialog();
            (ClickTransferCommand as CommandHandler)?.SetCanExecute(true);
            if (res is true)
            {
                string newPassword = transferView.ViewModel.NewPassword;
                // Rewriting happens only when the password contains a double quote. For example, a
                // b"c becomes a!$!b!%!c, while a b without a quote is sent unchanged.
                if (!string.IsNullOrEmpty(newPassword) && newPassword.Contains("\""))
                {
                    newPassword = newPassword.Replace(" ", "!$!");
                    newPassword = newPassword.Replace("\"", "!%!");
                }

                // A null or empty password is passed through as it is.
                SendProject(_projectService.CurrentProject.Name, newPassword);
            }
        }
    }
}
