/*
 * Drives the right-click context menu of the main profile plot and reacts to its checkboxes.
 * PopulateContextMenu fills up to ten marker slots (brush, visibility, name, shortcut label) from
 * the marker service and collapses the unused slots. It then rebuilds RightClickItems with base
 * parameters and one group per moving post-processing period, and reports analytics. The broadband
 * and CPB frequency handlers keep BroadbandCollection and the _checkedCPBItems tuples in step with
 * each item's check state. They then call ContextMenuCheckedChanged, which reloads profile data,
 * autoscales a newly added series' axis when needed and refreshes the main cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using MvvmCross.Plugin.Messenger;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using OxyPlot;
using OxyPlot.Axes;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Models;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using DORRIBEX.Shared.WPF.Services;
using System.Windows.Input;
using System.Net.Http;
using Cursors = System.Windows.Input.Cursors;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public partial class MainProfileViewModel : LabeledProfileViewModel
    {
        #region RightClickMethods
        /// <summary>
        /// This populates the little queue that you see when right clicking the plot in Signal Explorer. It gives people
        /// the options to see different things they can pull in a neat little list they can select using checkboxes.
        /// </summary>

        private void PopulateContextMenu()
        {
            // Markers at index 10 and above fall to the default case and get no slot.
            for (int i = 0; i < _markerService.Markers.Count; i++)
            {
                Marker marker = _markerService.Markers[i];
                // A new WPF SolidColorBrush is built from the A, R, G and B channels of the
                // marker's own brush.
                SolidColorBrush markerBrush = new SolidColorBrush(Color.FromArgb(marker.MarkerBrush.A, marker.MarkerBrush.R, marker.MarkerBrush.G, marker.MarkerBrush.B));
                switch (i)
                {
                    case 0:
                        MarkerColor1 = markerBrush;
                        MarkerVisibility1 = Visibility.Visible;
                        MarkerAddName1 = ShortCutTitleText(marker);
                        // The label is the localized "Shortcut" text plus the one-based slot
                        // number, so i = 0 gives ": '1'".
                        MarkerShortCut1 = TextProvider.GetText("", "", "Shortcut") + $": '{i + 1}'";
                        break;
                    case 1:
                        MarkerColor2 = markerBrush;
                        MarkerVisibility2 = Visibility.Visible;
                        MarkerAddName2 = ShortCutTitleText(marker);
                        MarkerShortCut2 = TextProvider.GetText("", "", "Shortcut") + $": '{i + 1}'";
                        break;
                    case 2:
                        MarkerColor3 = markerBrush;
                        MarkerVisibility3 = Visibility.Visible;
                        MarkerAddName3 = ShortCutTitleText(marker);
                        MarkerShortCut3 = TextProvider.GetText("", "", "Shortcut") + $": '{i + 1}'";
                        break;
                    case 3:
                        MarkerColor4 = markerBrush;
                        MarkerVisibility4 = Visibility.Visible;
                        MarkerAddName4 = ShortCutTitleText(marker);
                        MarkerShortCut4 = TextProvider.GetText("", "", "Shortcut") + $": '{i + 1}'";
                        break;
                    case 4:
                        MarkerColor5 = markerBrush;
                        MarkerVisibility5 = Visibility.Visible;
                        MarkerAddName5 = ShortCutTitleText(marker);
                        MarkerShortCut5 = TextProvider.GetText("", "", "Shortcut") + $": '{i + 1}'";
                        break;
                    case 5:
                        MarkerColor6 = markerBrush;
                        MarkerVisibility6 = Visibility.Visible;
                        MarkerAddName6 = ShortCutTitleText(marker);
                        MarkerShortCut6 = TextProvider.GetText("", "", "Shortcut") + $": '{i + 1}'";
                        break;
                    case 6:
                        MarkerColor7 = markerBrush;
                        MarkerVisibility7 = Visibility.Visible;
                        MarkerAddName7 = ShortCutTitleText(marker);
                        MarkerShortCut7 = TextProvider.GetText("", "", "Shortcut") + $": '{i + 1}'";
                        break;
                    case 7:
                        MarkerColor8 = markerBrush;
                        MarkerVisibility8 = Visibility.Visible;
                        MarkerAddName8 = ShortCutTitleText(marker);
                        MarkerShortCut8 = TextProvider.GetText("", "", "Shortcut") + $": '{i + 1}'";
                        break;
                    case 8:
                        MarkerColor9 = markerBrush;
                        MarkerVisibility9 = Visibility.Visible;
                        MarkerAddName9 = ShortCutTitleText(marker);
                        MarkerShortCut9 = TextProvider.GetText("", "", "Shortcut") + $": '{i + 1}'";
                        break;
                    case 9:
                        MarkerColor10 = markerBrush;
                        MarkerVisibility10 = Visibility.Visible;
                        MarkerAddName10 = ShortCutTitleText(marker);
                        // The tenth slot uses a literal 0 instead of i + 1, so its label reads ":
                        // '0'".
                        MarkerShortCut10 = TextProvider.GetText("", "", "Shortcut") + $": '{0}'";
                        break;
                    default:
                        break;
                }
            }
            // Starts at the marker count so only empty slots are collapsed; with 3 markers, slots
            // 4 to 10 are hidden, and with 10 or more markers the loop does not run.
            for (int i = _markerService.Markers.Count; i < 10; i++)
            {
                switch (i)
                {
                    case 0:
                        MarkerVisibility1 = Visibility.Collapsed;
                        break;
                    case 1:
                        MarkerVisibility2 = Visibility.Collapsed;
                        break;
                    case 2:
                        MarkerVisibility3 = Visibility.Collapsed;
                        break;
                    case 3:
                        MarkerVisibility4 = Visibility.Collapsed;
                        break;
                    case 4:
                        MarkerVisibility5 = Visibility.Collapsed;
                        break;
                    case 5:
                        MarkerVisibility6 = Visibility.Collapsed;
                        break;
                    case 6:
                        MarkerVisibility7 = Visibility.Collapsed;
                        break;
                    case 7:
                        MarkerVisibility8 = Visibility.Collapsed;
                        break;
                    case 8:
                        MarkerVisibility9 = Visibility.Collapsed;
                        break;
                    case 9:
                        MarkerVisibility10 = Visibility.Collapsed;
                        break;
                }
            }
            // Items are cleared before the base group (period TimeSpan.Zero) is added, so the
            // moving-period groups always follow it.
            RightClickItems.Clear();
            AddParametersToContextMenu(TimeSpan.Zero);

            List<PostProcessingParameter> availablePostProcessingParameterValues =
                ProjectService.CurrentProject.ReadPostProcessingParametersSettings();
            // Collects the distinct periods of all moving post-processing parameters in the
            // project settings; each period gets its own group of menu entries.
            var times = availablePostProcessingParameterValues.Where(p =>
                p.PostProcessingParameterType == PostProcessingTypes.Moving).Select(p => p.Time).Distinct();

            // The property pattern is false when LastDataRequest is null, so moving-period groups
            // appear only after data was loaded with details.
            if (times.Any() && PlotService.LastDataRequest is { LoggedData: not LoggedData.NoDetails })
            {
                foreach (var time in times)
                {
                    AddParametersToContextMenu(time);
                }
            }

            // Does nothing when RightClickItems ended up empty.
            ReportAnalytics();
        }

        /// <summary>
        /// Tuples are stored as (bandwidth, index, parameter, frequency) and matched on bandwidth,
        /// frequency and parameter, ignoring index. FirstOrDefault returns the all-default tuple
        /// when nothing matches, which is how absence is detected; only the first match is removed.
        /// </summary>
        private void UncheckCPBItem(int bandwidth, string frequency, string parameter)
        {
            var item = _checkedCPBItems.FirstOrDefault(x =>
                    x.Item4 == frequency && x.Item1 == bandwidth && x.Item3 == parameter);
            if (!item.Equals(default((int, int, string, string))))
                _checkedCPBItems.Remove(item);
        }

        /// <summary>
        /// Uses the same lookup as UncheckCPBItem and returns true when a matching tuple exists.
        /// </summary>
        private bool CPBItemChecked(int bandwidth, string frequency, string parameter)
        {
            var item = _checkedCPBItems.FirstOrDefault(x =>
                x.Item4 == frequency && x.Item1 == bandwidth && x.Item3 == parameter);
            return !item.Equals(default((int, int, string, string)));
        }

        /// <summary>
        /// Appends without looking for an existing match, so each call adds one tuple.
        /// </summary>
        private void CheckCPBItem(int bandwitdh, string frequency, string parameter, int index)
        {
            _checkedCPBItems.Add((bandwitdh, index, parameter, frequency));
        }

        /// <summary>
        /// Builds a series name from the first selected spectrum parameter and frequency with
        /// spaces removed, e.g. parameter P and frequency "1 k" give "CPBP_1k". Both arrays must
        /// hold at least one element. The series is redrawn only when a CPB item with frequency
        /// "Cursor" is checked and measurements are selected.
        /// </summary>
        private void PlotServiceSelectedSpectrumFrequencyChanged(object sender, SelectedSpectrumFrequencyChangedEventArgs e)
        {
            string name = "CPB" + e.SelectedSpectrumParameters[0].ToString() + "_" + e.SelectedSpectrumFrequencies[0].Replace(" ", "");
            if(_checkedCPBItems.Any(x => x.Item4 == "Cursor") && ProjectService.SelectedMeasurements.Count != 0)
                ContextMenuCheckedChanged(name, true);
        }


        private void FrequencyMenuCheckedChanged(object sender, EventArgs eventArgs)
        {
            // The header text is the frequency identifier used in the _checkedCPBItems tuples.
            var frequencyMenuItem = (FrequencyMenuItem)sender;
            var selectedMeasurements = ProjectService.SelectedMeasurements;
            string identifier =
                frequencyMenuItem.Header;
            // On uncheck the tuple is dropped, and the parameter's broadband cell is removed only
            // when no other frequency of that parameter is still checked.
            if (!frequencyMenuItem.IsChecked)
            {
                UncheckCPBItem(frequencyMenuItem.Bandwidth, identifier, frequencyMenuItem.Parameter.ParameterName);
                if (_checkedCPBItems.All(x => x.Item3 != frequencyMenuItem.Parameter.ParameterName))
                {
                    BroadbandCollection.Remove(BroadbandCollection.FirstOrDefault(x =>
                        x.ParameterName == frequencyMenuItem.Parameter.ParameterName));
                    frequencyMenuItem.Parameter.IsChecked = false;
                    // A name counts as a post-processing parameter when it is longer than 10
                    // characters and the 8 characters ending one before its last character parse
                    // as a TimeSpan, or when it contains "$" or "Mov". For example, a name ending
                    // "00:05:00)" yields "00:05:00". Such names are passed to
                    // UpdatePostProcessingParameterOrder with an empty string and true.
                    if ((frequencyMenuItem.Parameter.ParameterName.Length > 10 &&
                        TimeSpan.TryParse(
                            frequencyMenuItem.Parameter.ParameterName.Substring(
                                frequencyMenuItem.Parameter.ParameterName.Length - 9, 8), out _)) || frequencyMenuItem.Parameter.ParameterName.Contains("$") || frequencyMenuItem.Parameter.ParameterName.Contains("Mov"))
                        base.PlotModel.UpdatePostProcessingParameterOrder(frequencyMenuItem.Parameter.ParameterName, "", true);
                }
            }
            else
            {
                // On check the tuple is recorded, and a broadband cell is added only for the
                // parameter's first checked frequency.
                CheckCPBItem(frequencyMenuItem.Bandwidth, identifier, frequencyMenuItem.Parameter.ParameterName, frequencyMenuItem.Index);
                if (BroadbandCollection.All(x => x.ParameterName != frequencyMenuItem.Parameter.ParameterName))
                {
                    BroadbandCollection.Add(new BroadbandCellModel { ParameterName = frequencyMenuItem.Parameter.ParameterName });
                    frequencyMenuItem.Parameter.IsChecked = true;
                }
            }

            // The series identifier joins the parameter name and the frequency header with an
            // underscore.
            ContextMenuCheckedChanged(frequencyMenuItem.Parameter.ParameterName + "_" + frequencyMenuItem.Header, frequencyMenuItem.IsChecked);
        }

        private void ContextMenuCheckedChanged(string seriesIdentifier, bool added)
        {
            ReportAnalytics();
            // With a range shown, only the overview range is reloaded. Otherwise all data is
            // loaded and the view spans the earliest start to the latest end of the selected
            // measurements. SelectedMeasurements must be non-empty here, because Min and Max throw
            // on an empty sequence.
            if (PlotService.RangeShown)
                SetDataInProfile(PlotService.OverviewRangeStart, PlotService.OverviewRangeEnd);
            else
            {
                SetDataInProfile(DateTime.MinValue, DateTime.MaxValue);
                DateTime min = ProjectService.SelectedMeasurements.Min(x => x.StartDateTimeOffset.DateTime);
                DateTime max = ProjectService.SelectedMeasurements.Max(x => x.EndDateTimeOffset.DateTime);
                // BeginUpdates and EndUpdates bracket the visible-area change so it is applied as
                // one update.
                PlotModel.BeginUpdates();
                PlotModel.SetVisibleArea(min, max, true);
                PlotModel.EndUpdates();
            }

            // Autoscaling is done only for an added series: when its values fall outside the axis
            // range, or when its axis is a WeatherAxis.
            if (added)
            {
                var yAxis = MainProfilePlotModel.GetYAxisFromSeries(seriesIdentifier);
                if (PlotModel.ValuesOutsideRange(seriesIdentifier) || yAxis is WeatherAxis)
                    PlotModel.AutoScaleAxis(yAxis, false);
            }
            // The cursor is refreshed on every change. Marker evolutions are shown only when
            // enabled and marker calculation is not suspended.
            MainProfilePlotModel.UpdateMainCursor(ShowMarkerEvolutions && !PlotService.MarkerCalculationSuspended, Units, base.UseEngineeringUnit);
        }

        private void ReportAnalytics()
        {
            // Nothing is tracked when the menu has no items. When AnalyticsService is null, the
            // null-conditional call sends nothing either.
            if (RightClickItems == null || !RightClickItems.Any())
                return;
            
            AnalyticsHelper.AnalyticsService?.TrackEvent(
                new AnalyticsModel(
                    type: EventType.Action,
                    text: "ProfileParametersChanged",
                    metaData: new
                    {
                        metaData = AnalyticsHelper.MeasurementMetaData(ProjectService.SelectedMeasurements),
                        parameters = RightClickItems.Where(p => p.IsCheckable).Select(p => new { p.Header, p.IsChecked })
                    })
            );
        }

        private void AddMarkerForSelection(Marker marker)
        {
            // The current range borders of the plot become the new marker's bounds. Afterwards the
            // borders are hidden and _mouseDownDateTime is reset to MinValue.
            var (border1, border2) = MainProfilePlotModel.RangeBorders;
            MarkerCalculation.AddMarker(marker, border1, border2);
            PlotService.ShowRangeBordersInMainProfile = false;
            _mouseDownDateTime = DateTime.MinValue;
        }

        private void MarkerMenuItemClicked(object sender, EventArgs eventArgs)
        {
            MarkerMenuItem menuItem = (MarkerMenuItem)sender;

            // The item works as a button. The handler is detached while IsChecked is reset so the
            // reset cannot re-enter this method through MenuCheckedChanged, then it is attached
            // again.
            menuItem.MenuCheckedChanged -= MarkerMenuItemClicked;
            menuItem.IsChecked = false;
            menuItem.MenuCheckedChanged += MarkerMenuItemClicked;
            // In add mode a new marker is placed over the selection; otherwise the selected marker
            // is changed to this menu item's marker.
            if (AddMarkerEnabled)
            {
                AddMarkerForSelection(menuItem.Marker);
            }
            else
            {
                MarkerCalculation.ChangeMarker(PlotService.SelectedMarker, menuItem.Marker, false);
            }
        }

        private void BBMenuItemOnMenuCheckedChanged(object sender, EventArgs eventArgs)
        {
            var bbMenuItem = (ParameterMenuItem)sender;
            string paramName = bbMenuItem.Header;
            // In fast-data mode, non-vibration parameters are keyed as "Fast" plus the header, and
            // only BroadbandCollection is updated.
            if (ShowFastData && !bbMenuItem.ParameterName.Contains("Vibration"))
            {
                paramName = "Fast" + paramName;
                if (!bbMenuItem.IsChecked)
                {
                    if (BroadbandCollection.Any(b => b.ParameterName == paramName))
                        BroadbandCollection.Remove(BroadbandCollection.FirstOrDefault(x =>
                            x.ParameterName == paramName));
                }
                else
                {
                    if (BroadbandCollection.All(b => b.ParameterName != paramName))
                        BroadbandCollection.Add(new BroadbandCellModel { ParameterName = paramName });
                }
            }
            else
            {
                // Resolves the internal parameter name by matching the header against LocalName.
                // Keys come from the last data request's buffer for each measurement, falling back
                // to the measurement's total buffer. The first match across measurements wins, and
                // if none matches, paramName stays the header.
                foreach (var meas in ProjectService.SelectedMeasurements)
                {
                    var parameterConfigurationList =
                        PlotService.LastDataRequest?.Data.FirstOrDefault(d => d.Measurement == meas)
                            ?.BroadbandBuffer?.Keys
                        ?? meas.BroadbandBufferTotal.Keys;
                    // With a nonzero period, keys come from the report data whose base period
                    // equals it; a measurement without such data yields null and is skipped.
                    if (bbMenuItem.Period != TimeSpan.Zero)
                        parameterConfigurationList = meas.ReportData?.Data?.FirstOrDefault(d =>
                            d.IndexMap.BasePeriodTime.TimeSpan == bbMenuItem.Period)?.BroadbandBuffer?.Keys;
                    var pc = parameterConfigurationList?.FirstOrDefault(p =>
                        p.LocalName.Equals(bbMenuItem.Header));
                    if (pc != null)
                    {
                        paramName = pc.Name;
                        break;
                    }
                }
                if (!bbMenuItem.IsChecked)
                {
                    // Unchecking any wind direction parameter removes every arrow annotation from
                    // the plot.
                    if (paramName.Contains("WindDirection"))
                    {
                        var annotationsToRemove =
                            MainProfilePlotModel.Annotations.OfType<BKArrowAnnotation>().ToList();
                        foreach (var arrowAnnotation in annotationsToRemove)
                            MainProfilePlotModel.Annotations.Remove(arrowAnnotation);
                    }
                    
                    if (BroadbandCollection.Any(b => b.ParameterName == paramName))
                        BroadbandCollection.Remove(BroadbandCollection.FirstOrDefault(x =>
                            x.ParameterName == paramName));
                    // Uses the same post-processing name test as the frequency handler before
                    // updating the parameter order.
                    if ((paramName.Length > 10 && TimeSpan.TryParse(paramName.Substring(paramName.Length - 9, 8), out _)) || paramName.Contains("$") || paramName.Contains("Mov"))
                        base.PlotModel.UpdatePostProcessingParameterOrder(paramName, "", true);
                }
                else
                {
                    // Checking a wind direction parameter first removes every wind direction
                    // entry, so only one is shown at a time. The series is then built from the
                    // first buffer key of the first data item whose name contains none of "Fast",
                    // "Stat" or "MovMax".
                    if (paramName.Contains("WindDirection"))
                    {
                        var allWdParameters = BroadbandCollection.Where(x => x.ParameterName.Contains("WindDirection")).ToList();
                        BroadbandCollection.RemoveItems(allWdParameters);
                        var bb = PlotService.LastDataRequest?.Data.FirstOrDefault()?.BroadbandBuffer;
                        if (bb != null)
                        {
                            var parameterConfiguration = bb.Keys.FirstOrDefault(s =>
                                !s.Name.Contains("Fast") && !s.Name.Contains("Stat") && !s.Name.Contains("MovMax"));
                            if (parameterConfiguration != null)
                                MainProfilePlotModel.AddSeriesWindDirection(
                                    parameterConfiguration.Name + "_" + paramName,
                                    parameterConfiguration.PeriodTime, parameterConfiguration, false);
                        }
                    }
                    // Runs after the wind direction removal, so the newly checked wind direction
                    // parameter is added back here.
                    if (BroadbandCollection.All(b => b.ParameterName != paramName))
                        BroadbandCollection.Add(new BroadbandCellModel { ParameterName = paramName });
                }
            }
            // paramName is the resolved internal name, or the "Fast" name in fast-data mode, so
            // the redraw and axis lookup use that identifier.
            ContextMenuCheckedChanged(paramName, bbMenuItem.IsChecked);
        }

        #endregion
    }
}
