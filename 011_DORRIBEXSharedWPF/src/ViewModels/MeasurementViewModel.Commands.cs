/*
 * Drives the measurement view's grid, marker and calculation commands and its pane toggles. Grid
 * events arrive as raw event args through the commands, which use _plotService.SelectedMarker as
 * the shared current marker and _markerService as the source of marker definitions. The two save
 * commands build a Calculation from that marker, or from a recomputed marker when a
 * residual-correction calculation is selected. They first try to overwrite the selected
 * calculation and otherwise ask through AddCalculationView before adding it to the project.
 * GetTable exports the visible columns of _dataTable as tab-separated text. The toggle setters
 * save pane visibility to program settings on every change except the first.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using MvvmCross.ViewModels;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using System.Windows.Forms;
using Microsoft.Win32;
using PRIROLOR.Platform.Data.Peltavel;
using PRIROLOR.Platform.Presentation.WPFStyles.Controls;
using MvvmCross.Commands;
using Newtonsoft.Json;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.Views;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Messages;
using static DORRIBEX.Shared.WPF.Services.ProgramSettings;
using ColorConverter = System.Windows.Media.ColorConverter;
using Conversion = DORRIBEX.Shared.Core.Helpers.Conversion;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridRow = System.Windows.Controls.DataGridRow;
using Measurement = DORRIBEX.Shared.Core.Models.Measurement;
using Application = System.Windows.Application;
using MessageBox = PRIROLOR.Platform.Presentation.WPFStyles.BKMessageBox;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Media;
using DocumentFormat.OpenXml;
using Cheesebaron.MvxPlugins.DeviceInfo;
using Color = System.Drawing.Color;
using DataGridCell = System.Windows.Controls.DataGridCell;
using Cursors = System.Windows.Input.Cursors;
using Path = System.IO.Path;
using Rectangle = System.Windows.Shapes.Rectangle;
using DORRIBEX.Shared.Core.Services.Measuring;
using ColorHelper = DORRIBEX.Shared.WPF.Helpers.ColorHelper;
using CalculationType = DORRIBEX.Shared.Core.Models.PostProcessing.CalculationType;

#endregion

namespace DORRIBEX.Shared.WPF.ViewModels
{
  public partial class MeasurementViewModel : MvxNotifyPropertyChanged
  {
    #region Properties

    /// <summary>
    /// Runs for each column the DataGrid generates. It looks up the column's metadata in
    /// _columnsData by property name to set the localized header and the initial visibility. First
    /// requires a matching entry, so a generated column with no entry in _columnsData throws.
    /// </summary>
    public ICommand AutoGeneratingColumnCommand =>
      _autoGeneratingColumnCommand ?? (_autoGeneratingColumnCommand = new MvxCommand<object>(progressArgs =>
      {
        // The command takes a plain object, so any other argument type is ignored.
        if (progressArgs is not DataGridAutoGeneratingColumnEventArgs columnArgs) return;

        var columnData = _columnsData.First(c => c.Name == columnArgs.PropertyName);

        columnArgs.Column.Header = columnData.LocalName;
        columnArgs.Column.Visibility = IsVisible(columnData, false) ? Visibility.Visible : Visibility.Collapsed;
      }));

    /// <summary>
    /// Handles mouse-up on the marker grid. A left click on the colour swatch of the selected
    /// marker opens a colour picker for that marker's brush. Any other click only refreshes the
    /// bound measurement data.
    /// </summary>
    public ICommand MouseUpCommand =>
      _mouseUpCommand ?? (_mouseUpCommand = new MvxCommand<object>(progressArgs =>
      {
        // Only events raised from the BKDataGrid itself are handled, and only when a row is
        // selected.
        if (progressArgs is not MouseButtonEventArgs mouseArgs ||
            ((RoutedEventArgs)mouseArgs)?.Source is not BKDataGrid) return;

        if (SelectedRow == null) return;

        // A Rectangle as the original source marks a click on the colour cell rather than
        // elsewhere in the row.
        if (mouseArgs.ChangedButton == MouseButton.Left &&
            ((RoutedEventArgs)mouseArgs).OriginalSource is Rectangle && _plotService.SelectedMarker != null)
        {
          var marker = _plotService.SelectedMarker;
          var m = _markerService.Markers.FirstOrDefault(m => m.Name.Equals(marker.Name));
          if (m == null) return;

          // The dialog's custom palette is filled with every distinct marker colour in use plus
          // one slot for a fresh brush, so the array has one more entry than the distinct colours.
          var colors = _markerService.Markers.Select(m => m.MarkerBrush).Distinct().ToList();
          _customColors = new int[colors.Count + 1];
          // ColorDialog.CustomColors expects Win32 COLORREF values laid out as 0x00BBGGRR. For
          // example, R=255, G=0, B=0 gives 255, and B=255 alone gives 16711680.
          for (var i = 0; i < colors.Count; i++)
            _customColors[i] = colors[i].B * 256 * 256 + colors[i].G * 256 + colors[i].R;

          // The extra last palette entry offers the brush the marker service would assign to a new
          // marker.
          var newBrush = _markerService.GetNewMarkerBrush(null);
          _customColors[colors.Count] = newBrush.B * 256 * 256 + newBrush.G * 256 + newBrush.R;

          var colorDialog = new ColorDialog();
          colorDialog.Color = m.MarkerBrush;
          colorDialog.CustomColors = _customColors;

          var result = colorDialog.ShowDialog();
          if (result == DialogResult.OK)
          {
            // Keeping the palette the user edited lets the next opening of the dialog start from
            // it.
            _customColors = colorDialog.CustomColors;
            // The wait cursor covers ChangeMarker, which recolours the marker under the same name
            // and type, and is cleared after it returns.
            System.Windows.Input.Mouse.OverrideCursor = Cursors.Wait;
            _markerService.ChangeMarker(m.Name, colorDialog.Color, m.MarkerType);
            System.Windows.Input.Mouse.OverrideCursor = null;
          }
        }

        RaisePropertyChanged("SelectedMeasurementData");
      }));

    /// <summary>
    /// Recentres the overview on the selected marker while keeping the current overview width. For
    /// a marker from 10:00:00 to 10:00:20 and a 60 s span, the centre is 10:00:10 and the new range
    /// is 09:59:40 to 10:00:40.
    /// </summary>
    public ICommand ScrollIntoViewMarkerRowCommand =>
      _scrollIntoViewMarkerRowCommand ?? (_scrollIntoViewMarkerRowCommand = new MvxCommand<object>(progressArgs =>
      {
        if (_plotService.SelectedMarker == null) return;

        var marker = _plotService.SelectedMarker;

        var curenttime = marker.StartTime.AddSeconds((marker.EndTime - marker.StartTime).TotalSeconds / 2);

        var span = _plotService.OverviewRangeEnd - _plotService.OverviewRangeStart;
        _plotService.SetOverviewRange(curenttime.AddSeconds(-span.TotalSeconds / 2),
          curenttime.AddSeconds(span.TotalSeconds / 2));
      }));

    /// <summary>
    /// Zooms the overview to exactly the selected marker's start and end times.
    /// </summary>
    public ICommand ZoomMarkerRowCommand =>
      _zoomMarkerRowCommand ?? (_zoomMarkerRowCommand = new MvxCommand<object>(progressArgs =>
      {
        if (_plotService.SelectedMarker == null) return;

        var marker = _plotService.SelectedMarker;
        _plotService.SetOverviewRange(marker.StartTime, marker.EndTime);
      }));

    /// <summary>
    /// Deletes the selected marker. When a marker row is selected the user must confirm first, and
    /// a project with a selected calculation gets a different warning text. Default and No both
    /// cancel.
    /// </summary>
    public ICommand DeleteMarkerRowCommand =>
      _deleteMarkerRowCommand ?? (_deleteMarkerRowCommand = new MvxCommand<object>(progressArgs =>
      {
        if (_plotService.SelectedMarker == null) return;

        var selectedMarker = _plotService.SelectedMarker;
        // This flag both chooses the warning text and decides how the marker is removed further
        // down.
        var isProjectWithCalculations = _projectService?.CurrentProject?.SelectedCalculation != null;
        if (MarkerRowSelected)
        {
          var mainWindow = Mvx.IoCProvider.Resolve<IProgressService>().MainWindow as Window;
          var text = isProjectWithCalculations
              ? "ClearMarkerInUseSelectedCalculation"
              : "ClearMarkerInUse";

          var dialogResult = EnvMessageBox.Show(mainWindow,
              string.Format(GetText(text),
                  _plotService.SelectedMarker.Name),
              GetText("Warning"),
              MessageBoxButton.YesNo,
              BKMessageBoxIcons.Warning, MessageBoxResult.No);
          if (dialogResult == MessageBoxResult.No) return;
        }

        // The selection is cleared before removal so the plot no longer refers to the marker being
        // deleted.
        _plotService.SelectedMarker = null;
        System.Windows.Input.Mouse.OverrideCursor = Cursors.Wait;

        // With a selected calculation, the marker service clears the marker by name. Otherwise the
        // marker instance is removed from the measurement data directly.
        if (isProjectWithCalculations)
          _markerService.ClearMarker(selectedMarker.Name);
        else
          DORRIBEX.Shared.Core.Models.PostProcessing.MarkerCalculation.RemoveMarker(selectedMarker);

        System.Windows.Input.Mouse.OverrideCursor = null;

        // The refresh calls run after removal so the table and the cursor-dependent values reflect
        // the marker being gone.
        RaisePropertyChanged("SelectedMeasurementData");
        PlotServiceCursorTimeChanged(this, null);
      }));

    /// <summary>
    /// Delegates to the main profile's play-sound command and ignores its own argument.
    /// </summary>
    public ICommand PlaySoundRowCommand =>
      _playSoundRowCommand ?? (_playSoundRowCommand = new MvxCommand<object>(progressArgs => { _mainProfileViewModel.PlaySoundClickedCommand.Execute(null); }));

    /// <summary>
    /// Stores the selected marker as a residual-correction calculation. The Z-weighted level result
    /// is copied into it, with a status colour and text from the correction status. The selected
    /// calculation is overwritten when possible; otherwise the user confirms it and picks an
    /// optional parent in AddCalculationView.
    /// </summary>
    public ICommand SaveResidualCalculationCommand =>
      _saveResidualCalculationCommand ?? (_saveResidualCalculationCommand = new MvxCommand<object>(_ =>
      {
        var marker = _plotService.SelectedMarker;

        // When a residual-correction calculation is already selected, marker sums are recomputed
        // over the selected measurements that loaded without error, in start-time order. The
        // marker named by that calculation replaces the plot selection.
        if (_projectService.CurrentProject.SelectedCalculation is { CalculationType: CalculationType.ResidualCorrection })
        {
          var measurements = _projectService.SelectedMeasurements.Where(m => m.UnexpectedException == null)
            .OrderBy(m => m.StartDateTimeOffset.DateTime).ToList();
          var markers = DORRIBEX.Shared.Core.Models.PostProcessing.MarkerCalculation.CalculateMarkerSums(measurements);
          marker = markers.FirstOrDefault(m => m.Name == _projectService.CurrentProject.SelectedCalculation.MarkerName);
        }

        // Without a plot selection, or with no recomputed marker of that name, nothing is saved.
        if (marker == null) return;

        // Numbers continue from the highest existing number: with numbers 1, 2 and 5 the new one
        // is 6, and an empty list starts at 1. Measurements are referenced by the file name of
        // their folder. Current settings, marker setup and marker definition are snapshotted into
        // the item.
        var item = new Calculation
        {
          Name = marker.Name,
          Number = _projectService.CurrentProject.Calculations.Count > 0
            ? _projectService.CurrentProject.Calculations.Max(c => c.Number) + 1
            : 1,
          MeasurementGuids = _projectService.SelectedMeasurements.Select(m => Path.GetFileName(m.MeasurementFolder))
            .ToList(),
          CalculationSetup = JsonConvert.SerializeObject(new CalculationSetup(_programSettings)),
          Color = marker.MarkerBrush.ToOxyColor().ToString(),
          CalculationType = CalculationType.ResidualCorrection,
          FastLogging = _projectService.CurrentProject.ShowFastData,
          MarkerSetup = _markerService.GetMarkerSetupSnapshot(),
          Marker = MarkerDefinition.FromMarker(marker) ?? new MarkerDefinition { Name = marker.Name }
        };

        // Cloning the marker data into the calculation happens before the level is read, and
        // before the overwrite or dialog step uses the item.
        CalculationMarkerStore.CloneFromMeasurements(_projectService.CurrentProject, item);


        // Only a Z-weighted level dose function feeds the stored level. Without one, level,
        // duration and status stay unset.
        var residualFunction = marker.RangeFunctions.OfType<DoseAddFunction>().FirstOrDefault(r =>
          r.Description.Weighting == AcousticalWeightingType.Z &&
          r.Description.FunctionType == FunctionType.Level);

        if (residualFunction != null)
        {
          item.SpecificLevel = residualFunction.Result();
          item.Duration = marker.ElapsedTime;
          // BelowMinLevel maps to red, Correction to yellow and every other status to green.
          item.StatusColor = residualFunction.ResidualCorrectionStatus == ResidualCorrectionStatus.BelowMinLevel
            ? StatusColor.Red
            : residualFunction.ResidualCorrectionStatus == ResidualCorrectionStatus.Correction
              ? StatusColor.Yellow
              : StatusColor.Green;
          // For Correction, the text shows the corrected level, the result plus the correction,
          // formatted with _numbersOfDecimals decimals. For example, 45.2 + (-1.3) with two
          // decimals gives "43.90". Other non-minimum statuses get an empty text.
          item.StatusText = residualFunction.ResidualCorrectionStatus == ResidualCorrectionStatus.BelowMinLevel
            ? _textProvider.GetText("", "", "ResidualBelowMinLevelTooltipShort")
            : residualFunction.ResidualCorrectionStatus == ResidualCorrectionStatus.Correction
              ? string.Format(
                _textProvider.GetText("",
                  "", "ResidualCorrectionTooltipAssessment"),
                Conversion.ConvertToString(residualFunction.Result() + residualFunction.ResidualCorrection,
                  $"f{_numbersOfDecimals}"))
              : string.Empty;
        }

        // A true result means the item already replaced the selected calculation, so no dialog is
        // shown and nothing is added.
        if (CalculationOverwriteHelper.TryOverwriteSelectedCalculation(_projectService, _plotService,
              _textProvider,
              item))
        {
          return;
        }

        var mainWindow = Mvx.IoCProvider.Resolve<IProgressService>().MainWindow as Window;

        var view = new AddCalculationView(mainWindow, item);
        var result = view.ShowDialog();

        // Only an accepted dialog marks the project dirty and adds the item.
        if (result == true)
        {
          _projectService.CurrentProject.IsDirty = true;

          if (view.ViewModel.SelectedParentCalculation != null)
          {
            // Nesting is refused when the chosen parent is part of any assessment and any
            // measurement in the item does not allow assessments. In that case the item is added
            // neither to the parent nor to the project.
            var nestedAssignmentBlocked =
              _projectService.CurrentProject.Assessments.Any(a =>
                a.CalculationParts.Contains(view.ViewModel.SelectedParentCalculation.ID)) &&
              _projectService.CurrentProject.Measurements.Any(m =>
                item.MeasurementGuids.Contains(Path.GetFileName(m.MeasurementFolder)) && !m.AllowAssessments);
            if (nestedAssignmentBlocked)
            {
              EnvMessageBox.Show(mainWindow, GetText("AssessmentLicenseRequired"), GetText("Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
              return;
            }

            view.ViewModel.SelectedParentCalculation.Add(item);
          }
          // The item is added to the project list in addition to any parent it was attached to.
          _projectService.CurrentProject.Calculations.Add(item);

        }
      }));

    /// <summary>
    /// Works like the residual save but stores a background-sound calculation. Only level and
    /// duration are copied, with no status colour or text.
    /// </summary>
    public ICommand SaveBackgroundCalculationCommand =>
      _saveBackgroundCalculationCommand ??= new MvxCommand<object>(_ =>
      {
        var marker = _plotService.SelectedMarker;

        if (_projectService.CurrentProject.SelectedCalculation is { CalculationType: CalculationType.ResidualCorrection })
        {
          var calculation = _projectService.CurrentProject.SelectedCalculation;
          // Here the marker must come from an explicit marker definition in the selected
          // calculation. Without one the command does nothing.
          if (calculation == null || !DORRIBEX.Shared.Core.Models.PostProcessing.MarkerCalculation.TryGetExplicitMarkerDefinition(calculation, out var explicitMarkerDefinition))
            return;
          // The marker is looked up by name and by the stored start and end times across the
          // error-free selected measurements, ordered by start time.
          marker = DORRIBEX.Shared.Core.Models.PostProcessing.MarkerCalculation.FindByNameFastEachValueWithTimezoneOffset(
            _projectService.SelectedMeasurements.Where(m => m.UnexpectedException == null)
                  .OrderBy(m => m.StartDateTimeOffset.DateTime)
                  .ToList(),
            calculation.MarkerName,
            explicitMarkerDefinition.StartTime,
            explicitMarkerDefinition.EndTime);
        }

        if (marker == null) return;
        var item = new Calculation
        {
          Name = marker.Name,
          Number = _projectService.CurrentProject.Calculations.Count > 0
            ? _projectService.CurrentProject.Calculations.Max(c => c.Number) + 1
            : 1,
          MeasurementGuids = _projectService.SelectedMeasurements
            .Select(m => Path.GetFileName(m.MeasurementFolder)).ToList(),
          CalculationSetup = JsonConvert.SerializeObject(new CalculationSetup(_programSettings)),
          Color = marker.MarkerBrush.ToOxyColor().ToString(),
          CalculationType = CalculationType.BackgroundSound,
          FastLogging = _projectService.CurrentProject.ShowFastData,
          MarkerSetup = _markerService.GetMarkerSetupSnapshot(),
          Marker = MarkerDefinition.FromMarker(marker) ?? new MarkerDefinition { Name = marker.Name }
        };

        CalculationMarkerStore.CloneFromMeasurements(_projectService.CurrentProject, item);

        var backgroundFunction = marker.RangeFunctions.OfType<DoseAddFunction>().FirstOrDefault(r =>
          r.Description.Weighting == AcousticalWeightingType.Z &&
          r.Description.FunctionType == FunctionType.Level);

        if (backgroundFunction != null)
        {
          item.SpecificLevel = backgroundFunction.Result();
          item.Duration = marker.ElapsedTime;
        }


        if (CalculationOverwriteHelper.TryOverwriteSelectedCalculation(_projectService, _plotService,
              _textProvider,
              item))
        {
          return;
        }

        var mainWindow = Mvx.IoCProvider.Resolve<IProgressService>().MainWindow as Window;
        var view = new AddCalculationView(mainWindow, item);
        var result = view.ShowDialog();

        if (result == true)
        {
          _projectService.CurrentProject.IsDirty = true;
          if (view.ViewModel.SelectedParentCalculation != null)
          {
            var nestedAssignmentBlocked =
              _projectService.CurrentProject.Assessments.Any(a =>
                a.CalculationParts.Contains(view.ViewModel.SelectedParentCalculation.ID)) &&
              _projectService.CurrentProject.Measurements.Any(m =>
                item.MeasurementGuids.Contains(Path.GetFileName(m.MeasurementFolder)) && !m.AllowAssessments);
            if (nestedAssignmentBlocked)
            {
              EnvMessageBox.Show(mainWindow, GetText("AssessmentLicenseRequired"), GetText("Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
              return;
            }

            view.ViewModel.SelectedParentCalculation.Add(item);
          }
          _projectService.CurrentProject.Calculations.Add(item);
        }
      });

    /// <summary>
    /// Key presses in the view are routed to the audio-playback key handler.
    /// </summary>
    public ICommand PreviewKeyDown => _previewKeyDown ?? (_previewKeyDown = new MvxCommand<object>(ViewPlayAudio_KeyDownCommandExecute));
    #endregion

    #region Public Methods

    /// <summary>
    /// Opens the marker editor for the selected marker and rewrites it with the edited times.
    /// Open-ended markers, with an end at DateTime.MaxValue or a start at DateTime.MinValue, cannot
    /// be edited.
    /// </summary>
    public ICommand EditMarkerRowCommand =>
      _editMarkerRowCommand ?? (_editMarkerRowCommand = new MvxCommand<object>(progressArgs =>
      {
        if (_plotService.SelectedMarker == null ||
            _plotService.SelectedMarker.EndTime == DateTime.MaxValue ||
            _plotService.SelectedMarker.StartTime == DateTime.MinValue)
        {
          return;
        }

        // The editor gets the marker's index in the service list so it can preselect the marker
        // type.
        var markerRow = _markerService.Markers.FirstOrDefault(x => x.Name == _plotService.SelectedMarker.Name);

        if (markerRow == null) return;

        var mainWindow = Mvx.IoCProvider.Resolve<IProgressService>().MainWindow as Window;
        var view = new MarkerEditorDialogView(mainWindow, _plotService.SelectedMarker, _plotService.CursorTime,
          DateTime.MinValue, _markerService.Markers.IndexOf(markerRow),
          _projectService.CurrentProject.ShowFastData);

        var result = view.ShowDialog();

        if (result == true)
        {
          var marker = _plotService.SelectedMarker;
          var text = marker.Description;

          // The original description is kept and paired with the edited start and end times.
          var markerSetups = new List<(DateTime, DateTime, string)>
          {
            (view.ViewModel.StartDateTime,
              view.ViewModel.EndDateTime,
              text
            )
          };

          // The owning measurement is found before removal, because removing the marker drops it
          // from that measurement's Markers.
          var meas = _projectService.CurrentProject.Measurements.FirstOrDefault(m => m.Markers.Contains(marker));
          DORRIBEX.Shared.Core.Models.PostProcessing.MarkerCalculation.RemoveMarker(marker);

          // A zero-length edited range leaves the marker removed and adds nothing back, so no
          // reload message is sent and the project is not marked dirty.
          if (view.ViewModel.StartDateTime - view.ViewModel.EndDateTime == TimeSpan.Zero) return;
          DORRIBEX.Shared.Core.Models.PostProcessing.MarkerCalculation.AddMarker(_markerService.Markers[view.ViewModel.MarkerNumber],
            markerSetups, meas, true);
          // The reload message tells subscribers that the project's markers were rebuilt.
          Mvx.IoCProvider.Resolve<IMvxMessenger>()
            ?.Publish(new MarkersReloadedMessage(_projectService.CurrentProject));
          _projectService.CurrentProject.IsDirty = true;
        }
      }));
    /// <summary>
    /// Switches the app theme for the report preview and redraws the profile, FFT and spectrum
    /// plots with the new colours. Passing true forces light mode; false restores the theme held in
    /// _currentTheme.
    /// </summary>
    public void ApplyReportPreviewTheme(bool forceLightMode = false)
    {
      // Before forcing light mode, the current setting is captured so a later call with false can
      // restore it.
      if (forceLightMode && _currentTheme != ProgramSettings.Instance.CurrentThemeMode)
        _currentTheme = ProgramSettings.Instance.CurrentThemeMode;

      BKApp.ThemeMode = forceLightMode ? BKThemeMode.Light : _currentTheme;
      MainProfileViewModel.MainProfilePlotModel.RefreshThemeColors();
      FFTSpectrumViewModel.RefreshThemeColors();
      SpectrumGroupViewModel.SpectrumGraphViewModel.RefreshThemeColors();
    }

    /// <summary>
    /// Builds tab-separated text: a header of localized names of visible columns, then one line per
    /// data row. Rows are read by position, so _columnsData must be in the same order as the
    /// columns of _dataTable.
    /// </summary>
    public string GetTable()
    {
      var resultText = new StringBuilder();
      // The header matches each column's Caption to a _columnsData name. Every cell, including the
      // last, ends in a tab.
      resultText.AppendLine(_dataTable.Columns.Cast<DataColumn>()
        .Aggregate(string.Empty,
          (current, s) => current +
                          (IsVisible(_columnsData.First(c => c.Name == s.Caption), true)
                            ? _columnsData.First(c => c.Name == s.Caption).LocalName + "\t"
                            : "")));

      foreach (var row in _dataTable.Rows)
      {
        var dr = row as DataRow;

        // An empty value in the fifth cell marks a sum-marker row. Its ID cell is written as a
        // localized label instead.
        var sumMarker = dr.ItemArray.Length > 2 && string.IsNullOrEmpty(dr.ItemArray[4]?.ToString());

        for (var i = 0; i < dr.ItemArray.Length; i++)
        {
          if (!IsVisible(_columnsData[i], true)) continue;

          // A fully transparent colour, "#00000000", is exported as an empty cell.
          if (sumMarker && _columnsData[i].Name.Equals("ID"))
            resultText.Append(_textProvider.GetText("", "",
              "ExportTagsSumMarkerMeasurementColumnName") + "\t");
          else if (_columnsData[i].Name.Equals("Color") && dr.ItemArray[i].ToString().Equals("#00000000"))
            resultText.Append("\t");
          else
            resultText.Append(dr.ItemArray[i] + "\t");
        }

        resultText.AppendLine();
      }

      return resultText.ToString();
    }


    #endregion

    /// <summary>
    /// Changes raise property-changed through SetProperty.
    /// </summary>
    public Visibility MarkerToolBarVisible
    {
      get => _markerToolBarVisible;
      set => SetProperty(ref _markerToolBarVisible, value);
    }

    /// <summary>
    /// Showing the main table catches up on a postponed table update and refreshes the marker or
    /// cursor row display. The first assignment is not saved to program settings.
    /// </summary>
    public bool MainTableToggleButton
    {
      get => _mainTableToggleButton;
      set
      {
        // Equal values return early, so none of the refresh or settings work runs.
        if (_mainTableToggleButton == value) return;
        SetProperty(ref _mainTableToggleButton, value);
        if (value)
        {
          var selectedMarker = _plotService.SelectedMarker;

          // An update deferred while the table was hidden is applied now, unless this is the first
          // assignment.
          if (_postPonedUpdate && _firstMainTableUpdate == false)
          {
            RaisePropertyChanged("SelectedMeasurementData");
            _postPonedUpdate = false;
            ProjectServiceSelectedMeasurementsChanged(this, null);
          }

          // Setting the marker to null and back forces the plot service to raise its selection
          // change again.
          if (selectedMarker != null)
          {
            // Refesh
            _plotService.SelectedMarker = null;
            _plotService.SelectedMarker = selectedMarker;
          }
          else
          {
            PlotServiceCursorTimeChanged(this, null);
          }
        }

        // Axes are repositioned whether the table was shown or hidden, because the plot area
        // changes size.
        _mainProfileViewModel.PlotModel.UpdateAxesPositions();
        // The first assignment only initializes the flag. Later ones persist the user's choice.
        if (!_firstMainTableUpdate)
          _programSettings.ShowMainTableView = _mainTableToggleButton;
        _firstMainTableUpdate = false;
      }
    }

    /// <summary>
    /// Shows or hides the profile pane, relays out and redraws its plot, and saves the choice after
    /// the first assignment.
    /// </summary>
    public bool MainProfileToggleButton
    {
      get => _mainProfileToggleButton;
      set
      {
        if (_mainProfileToggleButton == value) return;
        SetProperty(ref _mainProfileToggleButton, value);
        _mainProfileViewModel.PlotModel.UpdateAxesPositions();
        MainProfileViewModel.PlotModel.InvalidatePlot(true);
        if (!_firstMainProfileUpdate)
          _programSettings.ShowMainProfileView = _mainProfileToggleButton;
        _firstMainProfileUpdate = false;
      }
    }

    /// <summary>
    /// Shows or hides the spectrum pane and relays out the profile axes. The choice is saved after
    /// the first assignment.
    /// </summary>
    public bool MainSpectrumToggleButton
    {
      get => _mainSpectrumToggleButton;
      set
      {
        if (_mainSpectrumToggleButton == value) return;
        SetProperty(ref _mainSpectrumToggleButton, value);
        // ShowFFTSpectra is raised as well because its value depends on this toggle.
        RaisePropertyChanged("ShowFFTSpectra");
        _mainProfileViewModel.PlotModel.UpdateAxesPositions();
        if (!_firstMainSpectrumUpdate)
          _programSettings.ShowMainSpectrumView = _mainSpectrumToggleButton;
        _firstMainSpectrumUpdate = false;
      }
    }
  }
}
