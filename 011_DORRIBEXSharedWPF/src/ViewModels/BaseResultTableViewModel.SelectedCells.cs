/*
 * Keeps the result table, the spectrum plots and the project's current measurement in step when a
 * row or cell is selected, and adds helpers for dB axis limits, 6 dB rule status, extra spectra
 * and disposal. When a plot reports a selected function, SpectrumPlotModelSelectedEvent finds the
 * matching row in RowObjects, selects it and scrolls the grid to it. When grid cells change,
 * SelectedCellsChanged reads the row's label and link cells and sets _currentPosition,
 * _currentFunction and _currentPartition. It then sends the band index to PlotService, calls
 * UpdateSelectedCell and clears those fields again. The plot handler reads the same fields to
 * narrow its row match, so when they are empty it matches on function alone.
 */
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.WPF.Models;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.ViewModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public partial class BaseResultTableViewModel : MvxNotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Maps a plot selection back to a table row. STDEV rows are found by their label text.
        /// Other functions are found by the OverviewPositionModel's function, narrowed by position
        /// name and, when a partition is set, by its source and receiver room IDs.
        /// </summary>
        protected void SpectrumPlotModelSelectedEvent(object sender, SelectedViewEventArgs e)
        {
            // While PlotService is handling a key press, the table selection is not moved.
            if (PlotService.IsExecutingKeyPressedEvent)
                return;

            SelectedView = e.Function;

            KeyValuePair<DataRow, object> rowObject;

            if (SelectedView == SuppFunc.STDEV)
            {
                // Column 1 of each row holds a TypeText label, and STDEV rows are matched by its
                // text against the current position.
                rowObject = RowObjects.Where(x => x.Key.ItemArray[1] is TypeText).FirstOrDefault(x => ((TypeText)x.Key.ItemArray[1]).Text == _currentPosition);
            }
            else
            {
                var positionRowObjects = RowObjects.Where(x => x.Value is OverviewPositionModel).ToList();
                // A room missing on the partition becomes -1, so it only matches measurements
                // whose stored room ID is also -1.
                if (_currentPartition != null && !string.IsNullOrEmpty(_currentPosition))
                    rowObject = positionRowObjects.FirstOrDefault(x =>
                        ((OverviewPositionModel)x.Value).Function == e.Function &&
                        ((OverviewPositionModel)x.Value).PositionName == _currentPosition &&
                        ((OverviewPositionModel)x.Value).Measurement.SourceRoomID ==
                            (_currentPartition.SourceRoom?.RoomID ?? -1) &&
                        (((OverviewPositionModel)x.Value).Measurement.ReceiverRoomID) ==
                            (_currentPartition.ReceiverRoom?.RoomID ?? -1)
                    );
                else if (!string.IsNullOrEmpty(_currentPosition))
                    rowObject = positionRowObjects.FirstOrDefault(x =>
                        ((OverviewPositionModel)x.Value).Function == e.Function &&
                        ((OverviewPositionModel)x.Value).PositionName == _currentPosition
                    );
                else if (!string.IsNullOrEmpty(_currentPosition) && _currentPosition.Contains(GetText("StdDev")))
                {
                    rowObject = RowObjects.Where(x => x.Key.ItemArray[1] is TypeText).FirstOrDefault(x => ((TypeText)x.Key.ItemArray[1]).Text == _currentPosition && ((TypeText)x.Key.ItemArray[1]).Group == _currentFunction);
                }
                else
                    rowObject = positionRowObjects.FirstOrDefault(x =>
                        ((OverviewPositionModel)x.Value).Function == e.Function
                    );
            }

            // If no row matches, rowObject keeps its default value with a null Value, and the
            // selection stays as it was.
            if (rowObject.Value == null)
                return;

            // The row's index in DataTable is reused as the index into MeasurementData, so both
            // must list rows in the same order.
            var index = DataTable.Rows.IndexOf(rowObject.Key);
            SelectedRowIndex = index;
            DataGrid.ScrollIntoView(MeasurementData[SelectedRowIndex]);
        }

        /// <summary>
        /// Works only for a visible grid that has newly added cells and whose current item is a
        /// DataRowView, is not a read-only BKDataGrid, and whose current column is not display
        /// column 0. That check also binds editedItem.
        /// </summary>
        public virtual void SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            if (IsVisible && e != null && e.AddedCells.Count != 0 && DataGrid.CurrentCell.Item is DataRowView editedItem && !(sender is BKDataGrid bKDataGrid && bKDataGrid.IsReadOnly) && DataGrid.CurrentColumn.DisplayIndex != 0)
            {
            }
            else
                return;

            // Before the new row is handled, the previously selected value cell leaves edit mode.
            // Its column is SelectedIndex plus FirstValueColumn, checked against the row's item
            // count.
            if (SelectedIndex != -1 && SelectedRowIndex != -1 &&
                RowObjects.Keys.Count(x => true) != 0 &&
                RowObjects.Keys.Count(x => true) > SelectedRowIndex)
            {
                var lastChecked = DataTable.Rows[SelectedRowIndex];
                if (lastChecked != null && SelectedIndex + FirstValueColumn < lastChecked.ItemArray.Count(x => true))
                {
                    var cellValue = lastChecked.ItemArray[SelectedIndex + FirstValueColumn];
                    if (cellValue is Models.ValueDouble sourceDataRowViewObject)
                    {
                        sourceDataRowViewObject.InEditMode = false;
                    }
                }
            }

            var newRow = editedItem.Row;

            var suppFuncName = (TypeText)newRow.ItemArray[1];
            // The label's Group must be a SuppFunc member name, or Enum.Parse throws.
            var suppFunction = (SuppFunc)Enum.Parse(typeof(SuppFunc), suppFuncName.Group);
            _currentPosition = suppFuncName.Text;
            _currentFunction = suppFunction.ToString();

            // For the StdDev row in a LevelsViewModel, the result view is switched off and
            // SelectedView set before UpdateSelectedCell. The result view is switched back on
            // further down.
            if (_currentPosition == GetText("StdDev"))
            {
                if (this is LevelsViewModel)
                {
                    UseResultView = false;
                    SelectedView = suppFunction;
                }
            }
            

            // Column 4 may hold a LinkIcon. Its partition is resolved to the project partition
            // with the same source and receiver rooms, which the plot handler then uses to narrow
            // its match.
            if (newRow.ItemArray[4] is LinkIcon linkedObj)
            {
                var partition = linkedObj.Partition;
                if (partition != null)
                {
                    _currentPartition = ProjectService.CurrentProject.Partitions.FirstOrDefault(x =>
                        (x.SourceRoom == partition.SourceRoom) && (x.ReceiverRoom == partition.ReceiverRoom)
                    );
                }
            }

            // Columns before the value columns keep the first view's band index. Other columns use
            // display index minus FirstValueColumn: with FirstValueColumn 3, display index 7 gives
            // band 4.
            var activeView = DataGrid.CurrentColumn.DisplayIndex < FirstValueColumn ? ViewsCollection.First().Value.SelectedIndex : DataGrid.CurrentColumn.DisplayIndex  - FirstValueColumn;

            // The summary column also falls back to the first view's band index.
            if (activeView == SummaryColumn - FirstValueColumn)
                activeView = this.ViewsCollection.First().Value.SelectedIndex;

            PlotService.SelectedBandIndex = activeView;   

            SelectedRowIndex = DataTable.Rows.IndexOf(newRow);

            UpdateSelectedCell(activeView, suppFunction);

            // Position, function and partition are only needed while UpdateSelectedCell runs, so
            // they are reset here.
            _currentPosition = string.Empty;
            _currentFunction = string.Empty;

            
            if(this is LevelsViewModel || this is ReverberationViewModel)
                UseResultView = true;
            
            _currentPartition = null;

            // If the row has no OverviewPositionModel, the current measurement is set to null.
            if (RowObjects.ContainsKey(editedItem.Row) && RowObjects[editedItem.Row] is OverviewPositionModel model)
            {
                // Dtr-Kurven werden unter Umständen mehrfach vorgehalten und über das Measurement sind sie auch nicht ersichtlich, daher suchen wir die Kurve über Dateninhalte heraus
                // Measurement ist leider nullable, davon müssen wir ausgehen und zum neu Laden des Spektrums setzen
                ProjectService.CurrentProject.SetCurrentMeasurementNoClear(ProjectService.CurrentProject.Measurements.FirstOrDefault(p => p.StartDateTimeOffset.DateTime == model.Measurement.CreationTime && p.Position == model.Measurement.Position && p.Function == model.Function));
            }
            else
                ProjectService.CurrentProject.SetCurrentMeasurementNoClear(null);
            
            // Reads the current measurement that was just set above.
            ShowSelectedMeasurementAnnotation();

            // If this condition fails, ShowEditContextMenus keeps its previous value.
            if (SelectedIndex != -1 && SelectedRowIndex != -1 &&
                RowObjects.Keys.Count(x => true) != 0)
            {
                var item = newRow.ItemArray[1];
                if (item is TypeText typeText)
                {
                    // Edit menus are hidden for StdDev rows, "#" rows, the LF_l2 group, L1andL2
                    // rows other than Dtr, and B2 LF and L1 Corner rows. They are also hidden for
                    // LF rows past index 2, and for L1/L2 rows while sources are shown or under a
                    // traffic formula with Dtr.
                    if (!(typeText.Text.EndsWith(_textProvider.GetText("", "", "LF")) && SelectedIndex > 2) &&
                      !typeText.Group.Contains("LF_l2") &&
                      !(typeText.Text == _textProvider.GetText("", "", "StdDev")) &&
                      !(typeText.Text == "B2 " + _textProvider.GetText("", "", "LF")) &&
					  !(typeText.Text == "L1 " + _textProvider.GetText("", "", "Corner")) &&
					  !(ShowSources && !ShowingSource && (typeText.Text == "L1" || typeText.Text == "L2")) &&
                      !typeText.Text.Contains("#") &&
                      !(typeText.Group == "L1andL2" && typeText.Text != _textProvider.GetText("", "", "Dtr")) &&
                      !(ProjectService.CurrentProject is Project prj && prj.IsTraffic && prj.IsTrafficFormula && prj.Dtr != null && (typeText.Text == "L1" || typeText.Text == "L2")))
                    {
                        // Among the rows that pass the filter, only rows with a row object get
                        // edit menus.
                        if (RowObjects[newRow] != null)
                            ShowEditContextMenus = true;
                        else
                            ShowEditContextMenus = false;
                    }
                    else
                        ShowEditContextMenus = false;
                }
            }
        }

        /// <summary>
        /// Publishes only the first annotation's type and file from the current measurement.
        /// Nothing is sent when it has no annotations.
        /// </summary>
        private void ShowSelectedMeasurementAnnotation()
        {
            if  (ProjectService?.CurrentProject?.CurrentMeasurement is Measurement measurementData) {
                if (measurementData.AnnotationsMetadata != null && measurementData.AnnotationsMetadata.Count() > 0)
                {
                    ShowAnnotationMessage.PublishShowAnnotationMessage(this, true, 
                        (measurementData.AnnotationsMetadata.FirstOrDefault().Type, measurementData.AnnotationsMetadata.FirstOrDefault().File));
                }
            }
        }

        /// <summary>
        /// Finds the project measurement with the same start time and serial number and sends one
        /// delete message listing all its annotations. A null argument or a creation year before
        /// 1975 returns without sending anything.
        /// </summary>
        private void DeleteMeasurementAnnotations(MeasurementMetadata measurementData)
        {
            if (measurementData != null) {
                if (measurementData.CreationTime.Year < 1975){
                    return;
                }
                var currentMeasurement = ProjectService.CurrentProject.Measurements.FirstOrDefault(m => m.StartDateTimeOffset.DateTime == measurementData.CreationTime
                                                                                                        && m.SerialNumber == measurementData.SerialNo);
                if (currentMeasurement != null)
                {
                    if (currentMeasurement.AnnotationsMetadata != null && currentMeasurement.AnnotationsMetadata.Count() > 0)
                    {
                        var annotationsToDelete = new List<(AnnotationType ann, string file)>();
                        foreach (var annotation in currentMeasurement.AnnotationsMetadata)
                        {
                            annotationsToDelete.Add((annotation.Type, annotation.File));
                        }
                        DeleteAnnotationMessage.PublishDeleteAnnotationMessage(this, annotationsToDelete);                        
                    }
                }
            }
        }

        /// <summary>
        /// Takes the dB axis data range of every view that has a spectrum model, using the actual
        /// axis limits where the data limits are NaN. With no such views it returns
        /// (double.MinValue, double.MaxValue).
        /// </summary>
        private (double max, double min) GetMinMaxAll()
        {
            var maxOfMax = double.MinValue;
            var minOfMin = double.MaxValue;

            foreach (var kvp in ViewsCollection.Where(x => x.Value.SpectrumViewModel != null))
            {
                var dBAxis = kvp.Value.SpectrumViewModel.SpectrumPlotModel.DBAxis;
                minOfMin = Math.Min(minOfMin, double.IsNaN(dBAxis.DataMinimum) ? dBAxis.ActualMinimum : dBAxis.DataMinimum);
                maxOfMax = Math.Max(maxOfMax, double.IsNaN(dBAxis.DataMaximum) ? dBAxis.ActualMaximum : dBAxis.DataMaximum);
            }
            return (maxOfMax, minOfMin);
        }

        /// <summary>
        /// For Spectrum, converts each value with GeneralHelper.TodB100, clears the VIOLATED6dBRULE
        /// flag on each status entry and lets RoomAverageCalculation.CheckFor6dBRule mark the
        /// copied statuses. Other functions return the stored status as it is.
        /// </summary>
        protected long[] Check6dBRule(CPBSpectrum cpbSpectrum, SuppFunc suppFunc)
        {
            if (cpbSpectrum == null)
                return null;

            if (suppFunc == SuppFunc.Spectrum)
            {
                var spectrumcopy = cpbSpectrum.Values;
                var statuscopy = cpbSpectrum.Status;

                var copyStatus = new long[spectrumcopy.Length];
                var copySpectrum = new short[spectrumcopy.Length];


                for (int i = 0; i < spectrumcopy.Length; i++)
                {
                    copySpectrum[i] = GeneralHelper.TodB100(spectrumcopy[i]);
                    // Without stored status, each entry starts as 1 before the check.
                    if (statuscopy == null)
                        copyStatus[i] = 1;
                    else
                    {
                        CalculationSupport.Clr(ref statuscopy[i], CalculationSupport.VIOLATED6dBRULE);
                        copyStatus[i] = statuscopy[i];
                    }
                }
                RoomAverageCalculation.CheckFor6dBRule(ProjectService.CurrentProject, copySpectrum, copyStatus);
                return copyStatus;
            }
            else
                return cpbSpectrum.Status;
        }

        #region IDisposable Support
        /// <summary>
        /// Disposes DataTable only when called with disposing true, and only once, because
        /// disposedValue blocks later calls.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {                    
                    DataTable.Dispose();
                }
                
                disposedValue = true;
            }


        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Loads the function's additional spectra and sets MaximizedFunc. STDEV stays STDEV, a
        /// view with no average spectrum uses Extended, and any other view uses func. Views with no
        /// spectrum model or a blank title are left unchanged.
        /// </summary>
        public void SetAdditionalSpectrum(SuppFunc func)
        {
            var modelItem = ViewsCollection[func];
            if (modelItem.SpectrumViewModel == null || string.IsNullOrWhiteSpace(modelItem.Title))
            {
                return;
            }
            if (modelItem != null)
            {
                modelItem.IncludeAdditionalSpectrumsFromFunc();
                this.MaximizedFunc = func == SuppFunc.STDEV ? SuppFunc.STDEV : (modelItem?.Average?.Spectrum is null ? SuppFunc.Extended : func);
            }
        }

        /// <summary>
        /// Clears additional spectra on every view that has a spectrum model.
        /// </summary>
        public void ClearAdditionalSpectrum()
        {
            foreach (var key in ViewsCollection.Keys)
            {
                if (ViewsCollection[key].SpectrumViewModel == null)
                {
                    continue;
                }
                if (ViewsCollection[key] != null)
                {
                    ViewsCollection[key].ClearAdditionalSpectrumsFromFunc();
                }
            }
        }

    }
}
