/*
 * Handles three jobs for the result table: it moves the grid's current cell to the selected row
 * and column, exports the table as tab-separated text, and pastes a measurement from the
 * clipboard. Paste takes one of three paths. With no copied measurement it pastes an annotation. A
 * measurement from another source is imported and then validated. A measurement from the same
 * source is moved to a function row or partition. Unless a path returns early, Paste ends by
 * ensuring background-noise rooms and then, on the main thread, clearing the clipboard, refreshing
 * the view and signalling that the paste is done.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.Views;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public partial class BaseResultTableViewModel : MvxNotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Checks whether to navigate to the parent row of the standard deviation table
        /// </summary>
        /// <returns>bool</returns>
        private bool AvoidNavigatingToParentRow()
        {
            // Returning here also keeps the next line from reading row SelectedRowIndex - 2, which
            // would be index -1.
            if (SelectedRowIndex == 1) return false; // first row has no preceding measurement row.
            // The group check applies only when column 1 of both this row and the row two above
            // holds a TypeText; otherwise control falls through to the standard-deviation test.
            if (DataTable.Rows[SelectedRowIndex].ItemArray[1] is TypeText thisMeasurement && DataTable.Rows[SelectedRowIndex - 2].ItemArray[1] is TypeText previousMeasurement)
            {
                if (thisMeasurement.Group != previousMeasurement.Group) return false; // previous measurement belongs to another group.

            }
            // Detection compares the cell's string with the localized "StdDev" caption, so it
            // works only if the cell was written with the same localized text.
            if (DataTable.Rows[SelectedRowIndex - 1].ItemArray[1].ToString() == GetText("StdDev")) // if previous row is standard deviation row then do not continue to the parent row
                return false;
            return true;
        }

        /// <summary>
        /// Calculates DataGridCell location from already set <see cref="MeasurementData"/>.<br/>
        /// Scrolls the <see cref="DataGrid"/> to the selected row and sets the current cell.<br/>
        /// </summary>
        protected void SetGridCurrentCell()
        {
            // The flag stays true while the grid is updated, and each return path below resets it.
            PlotService.IsExecutingKeyPressedEvent = true;

            // ScrollIntoView comes first so that a virtualized row gets a container; otherwise
            // ContainerFromIndex can return null for rows that are off screen.
            DataGrid.ScrollIntoView(MeasurementData[SelectedRowIndex]);
            // Because the cursor is set before the cell lookup, it is already updated if the
            // lookup bails out early below.
            SetTablecursor(SelectedIndex, SelectedRowIndex);
            // The result is null when the row container is not realized or its template has not
            // produced a cells presenter yet.
            var presenter = FindVisualChild<DataGridCellsPresenter>(DataGrid.ItemContainerGenerator.ContainerFromIndex(SelectedRowIndex) as DataGridRow);
            if (presenter == null)
            {
                PlotService.IsExecutingKeyPressedEvent = false;
                return;

            }
            // SelectedIndex counts value columns only. For example, with FirstValueColumn = 2 and
            // SelectedIndex = 0, this takes grid column 2.
            var cell = presenter.ItemContainerGenerator.ContainerFromIndex(SelectedIndex + FirstValueColumn) as DataGridCell;
            if (cell == null)
            {
                PlotService.IsExecutingKeyPressedEvent = false;
                return;
            }
            var cellInfo = new DataGridCellInfo(cell);
            // Setting CurrentCell alone does not change SelectedCells, so the selection handler is
            // called directly with this cell as added and nothing as removed.
            if (cellInfo != DataGrid.CurrentCell)
            {
                DataGrid.CurrentCell = cellInfo;
                SelectedCellsChanged(this, new SelectedCellsChangedEventArgs(new List<DataGridCellInfo>() { cellInfo }, new List<DataGridCellInfo>()));
            }
            // The cursor is set again after the selection handler has run.
            SetTablecursor(SelectedIndex, SelectedRowIndex);
            PlotService.IsExecutingKeyPressedEvent = false;
        }

        /// <summary>
        /// Searches the visual tree below <paramref name="obj"/> for the first child of type <typeparamref name="T"/>
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject obj) where T : DependencyObject
        {
            // This guard also covers the null produced when the `as DataGridRow` cast fails.
            if (obj == null) return null;
            // The search is depth-first and checks each child before its descendants, so the first
            // match along the earliest branch wins.
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child is T foundChild) return foundChild;
                var descendant = FindVisualChild<T>(child);
                if (descendant != null) return descendant;
            }
            return null;
        }

        /// <summary>
        /// Goes through the rows of the <see cref="DataTable"/>.<br/>
        /// Parses them into a tab separated string
        /// </summary>
        /// <returns>string</returns>
        public string GetTableValuesStringBuilder()
        {
            // The builder produced by TableStringBuilder is converted to one string: a header line
            // followed by one line per DataTable row.
            var builder = TableStringBuilder();
            return builder.ToString();
        }


        private StringBuilder TableStringBuilder()
        {
            var stringBuilder = new StringBuilder();
            // The list is a copy, so removing entries does not touch the DataTable's columns. On
            // an empty table, removing the null from FirstOrDefault does nothing.
            var columns = DataTable.Columns.Cast<DataColumn>().ToList(); //remove first and last columns
            columns.Remove(columns.FirstOrDefault());
            columns.Remove(columns.LastOrDefault());
            // Each header name is the LocalName of the _columnsData entry whose Name equals the
            // column caption. First throws if a caption has no entry. Every name, including the
            // last, is followed by a tab.
            stringBuilder.AppendLine(columns.Aggregate(string.Empty, (current, s) => current + (_columnsData.First(c => c.Name == s.Caption).LocalName + '\t')));
            //loop through all USER DEFINED COLUMNS and add them to stringbuilder
            foreach (DataRow child in DataTable.Rows)
            {
                // Indexes 1 through Length-2 skip the first and last columns, matching the header.
                // _columnsData is indexed by position here, so its order must line up with the
                // DataTable's columns.
                for (var i = 1; i < child.ItemArray.Length - 1; i++)
                {
                    // "#00000000" is a fully transparent ARGB color, which is exported as an empty
                    // cell.
                    if (_columnsData[i].Name.Equals("Color") && child.ItemArray[i].ToString().Equals("#00000000"))
                        stringBuilder.Append("\t"); //add empty string if color is empty
                    else
                        stringBuilder.Append(child.ItemArray[i] + "\t");
                }
                // Every row line ends with a trailing tab before the newline, just as the header
                // does.
                stringBuilder.AppendLine();
            }
            return stringBuilder;
        }

        /// <summary>
        /// If no measurement is copied: pastes an annotation.
        /// If the copied measurement comes from another project: imports it into the current project.
        /// Otherwise: moves the copied measurement to the selected function row or partition.
        /// </summary>
        /// <param name="obj"></param>
        private async Task Paste(object obj)
        {
            // A null value means no measurement was copied.
            var measurement = CopyPasteHelper.MeasurementFromClipBoard;
            if (measurement == null)
            {
                TryPasteAnnotation(obj);
                _copyPasteService.PasteDone();
                return;
            }

            // Whether to import or move is decided by comparing the measurement's source with the
            // current project's settings file.
            if (!CopyPasteHelper.SourceEqualsDestination(measurement, ProjectService.CurrentProject.SettingsFile))
            {
                // ConfigureAwait(false) lets the rest of the method run off the UI thread, which
                // is why UI work below is dispatched to the main thread.
                var isOkay = await _copyPasteService.CopyPositionToPartition(measurement).ConfigureAwait(false);

                // A failed copy returns without clearing the clipboard and without calling
                // PasteDone.
                if (!isOkay) return;

                // The imported measurement is read from the project's current measurement after
                // the copy.
                var importedMeasurement = ProjectService.CurrentProject?.CurrentMeasurement;

                // An invalid import is rolled back by removing the first metadata entry with the
                // same creation time and serial number, and the measurement itself.
                if (importedMeasurement == null || !importedMeasurement.IsSetupValid)
                {
                    if (ProjectService.CurrentProject.MeasurementsMetadata.Any(m => m.CreationTime == measurement.CreationTime && m.SerialNo == measurement.SerialNo))
                        ProjectService.CurrentProject.MeasurementsMetadata.Remove(ProjectService.CurrentProject.MeasurementsMetadata.First(m => m.CreationTime == measurement.CreationTime && m.SerialNo == measurement.SerialNo));

                    if (importedMeasurement != null)
                    {
                        if (ProjectService.CurrentProject.Measurements.Contains(importedMeasurement))
                            ProjectService.CurrentProject.Measurements.Remove(importedMeasurement);
                    }
                    // The warning runs on the main thread, with 1 passed as the format argument.
                    await Mvx.IoCProvider
                        .Resolve<IMvxMainThreadAsyncDispatcher>()
                        .ExecuteOnMainThreadAsync(() =>
                    {
                        var win = System.Windows.Application.Current.MainWindow;
                        EnvMessageBox.Show(win, string.Format(_textProvider.GetText("", "", "MeasurementIncompatible"), 1),
                                           _textProvider.GetText("", "", "Warning"),
                                           MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                    }).ConfigureAwait(false);
                    // This path also ends without PasteDone or clearing the clipboard.
                    return;
                }
                else if (importedMeasurement != null && !importedMeasurement.AreMetadataWellDefined)
                {
                    // Measurements with incomplete metadata are removed as well. They are added
                    // back only through the editor dialog below.
                    if (ProjectService.CurrentProject.MeasurementsMetadata.Any(m => m.CreationTime == measurement.CreationTime && m.SerialNo == measurement.SerialNo))
                        ProjectService.CurrentProject.MeasurementsMetadata.Remove(ProjectService.CurrentProject.MeasurementsMetadata.First(m => m.CreationTime == measurement.CreationTime && m.SerialNo == measurement.SerialNo));

                    if (ProjectService.CurrentProject.Measurements.Contains(importedMeasurement))
                        ProjectService.CurrentProject.Measurements.Remove(importedMeasurement);
                    InvokeOnMainThread(() =>
                    {
                        var metaData = new MetadataEditorViewModelWpf(_textProvider, new List<Measurement> { importedMeasurement });
                        MetadataEditorView metadataEditorDialog = new MetadataEditorView(metaData) { ShowInTaskbar = false };
                        // If the dialog is cancelled, the measurement stays out of the project. On
                        // OK, each measurement the user defined is added and its totals
                        // recalculated.
                        if (metadataEditorDialog.ShowDialog() == true)
                        {
                            var defMeasurements = metaData.DefinedMeasurements;
                            if (defMeasurements.Count > 0)
                            {
                                foreach (var definedMeasurement in defMeasurements)
                                {
                                    definedMeasurement.AddToProject(ProjectService.CurrentProject);
                                    MarkerCalculation.CalculatePositionTotal(definedMeasurement, ProjectService.CurrentProject);
                                }
                            }
                        }
                    });
                }
                else
                {
                    // A valid import is added, selected and has its position totals calculated.
                    importedMeasurement.AddToProject(ProjectService.CurrentProject);
                    ProjectService.SelectedMeasurements.Add(importedMeasurement);
                    MarkerCalculation.CalculatePositionTotal(importedMeasurement, ProjectService.CurrentProject);
                }
            }
            else
            {
                // The paste is silently ignored, without PasteDone, if no project measurement
                // matches both the start time and the serial number.
                if (ProjectService.CurrentProject.Measurements.FirstOrDefault(x => x.StartDateTimeOffset.DateTime == measurement.CreationTime && x.SerialNumber == measurement.SerialNo) == null) return;
                var project = ProjectService.CurrentProject;
                // The default target is the partition matching the current test type and rooms. A
                // missing room counts as ID -1 on both sides.
                var partition = project.Partitions.FirstOrDefault(p => p.TestType == project.CurrentTestType &&
                                                                       (p.SourceRoom?.RoomID ?? -1) == (project.CurrentSourceRoom?.RoomID ?? -1) &&
                                                                       (p.ReceiverRoom?.RoomID ?? -1) == (project.CurrentReceiverRoom?.RoomID ?? -1));

                Partition partitionToMove = null;
                var treeviewnode = obj as TreeViewNode;
                // The target is chosen in this order: the partition of a tree node, then obj
                // itself as a Partition, then the current partition.
                partitionToMove = treeviewnode?.NodeObject as Partition ?? obj as Partition ?? partition;

                // The source partition is found from the test type and room IDs stored with the
                // copied measurement.
                var originalPartition = ProjectService.CurrentProject.Partitions.FirstOrDefault(x => x.TestType == measurement.TestType &&
                                                                                                    (x.SourceRoom?.RoomID ?? -1) == measurement.SourceRoomID &&
                                                                                                    (x.ReceiverRoom?.RoomID ?? -1) == measurement.ReceiverRoomID);

                // A move is allowed only when the source and target partitions exist, the measurement is not
                // an ISO717ByCenter impact-sound function in an impact-sound target, and the
                // frequency ranges match or either one is missing.
                if (originalPartition != null && partitionToMove != null &&
                    (partitionToMove.TestType != SuppTask.Impact ||
                     measurement.Function != SuppFunc.ISO717ByCenter) &&
                    (partitionToMove.FrequencyRange == null || originalPartition.FrequencyRange == null || partitionToMove.FrequencyRange.CompareFrequencySetting(originalPartition.FrequencyRange))
                )
                {
                    // The project's current rooms and test type switch to the target before the
                    // move.
                    ProjectService.CurrentProject.SetRoomsAndTestType(partitionToMove.SourceRoom, partitionToMove.ReceiverRoom, partitionToMove.TestType);

                    var orgPartitionId = originalPartition.PartitionID;
                    var movePartitionToId = partitionToMove.PartitionID;
                    Measurement movedMeasurement = null;
                    // Within the same partition, what happens depends on obj. If obj is null, the
                    // selected row's DataRowView is used, which leads to MovePositionToFunction.
                    // Any other object type, such as a Partition, moves nothing.
                    if (orgPartitionId == movePartitionToId)
                    {
                        switch (obj ?? DataTable.DefaultView[SelectedRowIndex])
                        {
                            case DataRowView row:
                                movedMeasurement = MovePositionToFunction(measurement, row);
                                break;

                            case TreeViewNode tree:
                                movedMeasurement = MovePositionToPartition(measurement, tree.NodeObject as Partition);
                                break;

                        }
                    }
                    else
                    {
                        if (partitionToMove != null)
                            movedMeasurement = MovePositionToPartition(measurement, partitionToMove);
                    }

                    // Totals are recalculated only when a move actually happened.
                    if (movedMeasurement != null)
                        MarkerCalculation.CalculatePositionTotal(movedMeasurement, ProjectService.CurrentProject);
                }
                else
                    return;

            }

            // This is reached after any import that was not rolled back, or after an accepted
            // move.
            ProjectService.EnsureBackgroundNoiseRooms();

            // Clipboard access in WPF needs the UI thread, so clearing, refreshing and signalling
            // completion run there.
            InvokeOnMainThread(() =>
            {
                Clipboard.Clear();

                ViewAppeared();

                _copyPasteService.PasteDone();
            });
        }

        #region PrivateFunctions
        /// <summary>
        /// It reads Application.Current.MainWindow, so it must be called on the UI thread.
        /// </summary>
        private void ShowMessageBoxIncompatibleMeasurement()
        {
            var win = System.Windows.Application.Current.MainWindow;
            EnvMessageBox.Show(win, string.Format(_textProvider.GetText("", "", "MeasurementIncompatible"), 1),
                               _textProvider.GetText("", "", "Warning"),
                               MessageBoxButton.OK, BKMessageBoxIcons.Warning);
        }

        /// <summary>
        /// It runs the same three steps as the main-thread block at the end of Paste.
        /// </summary>
        private void ClipboardClearAndInvokeViewAppear()
        {
            Clipboard.Clear();
            ViewAppeared();
            _copyPasteService.PasteDone();
        }

        /// <summary>
        /// Clears the clipboard and invokes view appear
        /// </summary>
        private void ClearClipBoardProcedure()
        {
            // The order matters: the clipboard is cleared before the view refresh, and PasteDone
            // is signalled last.
            Clipboard.Clear();
            ViewAppeared();
            _copyPasteService.PasteDone();
        }
        private bool IsSelectionCopyable(object s)
        {
            // The argument is ignored; copyability follows CanPasteMeas alone.
            return CanPasteMeas;
        }

        #endregion


    }
}
