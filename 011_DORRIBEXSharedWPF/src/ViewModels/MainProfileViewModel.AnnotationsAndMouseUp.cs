/*
 * Handles the editing gestures of the main profile plot. A release on a cursor label opens an
 * inline time editor, and TextConfirmed later parses the typed text to move the cursor or one
 * boundary of the selection range. A right-click on an annotation box opens a one-item context
 * menu that resets the annotation's profile time. Escape and Return discard or commit a marker
 * being edited. Mouse-up selects markers and range borders, and touch-start arms a one-shot
 * long-press timer. The handlers share state through the _lastLabel, _supressNextDown,
 * _supressNextUp and _touchInProgress fields, the long-press timer and the InputVisible property,
 * so each handler depends on what an earlier one left behind.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Views;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using OxyPlot.Annotations;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Data;
using Line = OxyPlot.Annotations.LineAnnotation;
using Cursors = System.Windows.Input.Cursors;
using Microsoft.Extensions.Logging;
using DORRIBEX.Shared.Core.Messages;
using System;
using UIElement = System.Windows.UIElement;
namespace DORRIBEX.Shared.WPF.ViewModels
{
    public partial class MainProfileViewModel : LabeledProfileViewModel
    {
        //text inputs from our dynamic label
        private void TextConfirmed()
        {
            // _lastLabel is set by PlotModelOnMouseUp when it opens the editor. The "time" tag
            // marks the cursor label, and any other label is handled as the start or end label of
            // the selection range.
            if (_lastLabel.Tag.Equals("time"))
            {
                //used for placing the updated label
                DateTime timePosition;
                // The text is first tried as a bare time in the UI culture's short or long time
                // pattern. Only its time of day is used, and it is kept on the label's current
                // date: a label on day D at 10:00 given "14:30" moves to D 14:30.
                if (DateTime.TryParseExact(InputText,
                        [CultureInfo.CurrentUICulture.DateTimeFormat.ShortTimePattern,
                        CultureInfo.CurrentUICulture.DateTimeFormat.LongTimePattern],
                    CultureInfo.CurrentUICulture,
                    DateTimeStyles.AssumeLocal,
                    out DateTime usedTime))
                {
                    //the modified cursor has a timestamp equal in the current state
                    timePosition = _lastLabel.Position.Date + usedTime.TimeOfDay;
                }
                else
                {
                    // The fallback general parse accepts a full date and time, which is the form
                    // the editor shows for multi-day views. A parsed value outside the data bounds
                    // keeps only its time of day, placed on the label's date.
                    if (DateTime.TryParse(InputText, out DateTime placementTime))
                    {
                        //the parsed datetime is within the bounds of the current measurement - use it
                        if (placementTime >= PlotService.DataStartTime && placementTime <= PlotService.DataEndTime)
                            timePosition = placementTime;
                        else
                            timePosition = _lastLabel.Position.Date + placementTime.TimeOfDay; //the placement time is outside the bounds - use the current label time
                    }
                    else
                    {
                        // The parse failed, so an error box is shown. Returning here leaves
                        // InputVisible true, which keeps the editor open for correction.
                        var mainWindow = Mvx.IoCProvider.Resolve<IProgressService>().MainWindow as Window;
                        EnvMessageBox.Show(mainWindow, this["InvalidDateError"], this["Error"], MessageBoxButton.OK, BKMessageBoxIcons.Error);
                        return;
                    }
                }
                   

                // The resulting time can still lie outside the data, so clamping is left to
                // SetCursorWithinRange.
                SetCursorWithinRange(timePosition);

                InputVisible = false;
            }
            else
            {
                // The label is identified by reference, and anything that is not the start
                // annotation is treated as the end label.
                var startLabel = _lastLabel == MainProfilePlotModel.StartTextAnnotation;
                // Both boundaries are read before either changes, so the boundary that was not
                // edited is passed back unchanged.
                var startTime = MainProfilePlotModel.StartTextAnnotation.Position;
                var endTime = MainProfilePlotModel.EndTextAnnotation.Position;
                DateTime enteredTime;

                if (DateTime.TryParseExact(InputText,
                        [CultureInfo.CurrentUICulture.DateTimeFormat.ShortTimePattern,
                        CultureInfo.CurrentUICulture.DateTimeFormat.LongTimePattern],
                    CultureInfo.CurrentUICulture,
                    DateTimeStyles.AssumeLocal,
                    out DateTime usedTime))
                {
                    //the modified cursor has a timestamp equal in the current state
                    enteredTime = _lastLabel.Position.Date + usedTime.TimeOfDay;
                }
                else
                {
                    if (DateTime.TryParse(InputText, out var placementTime))
                    {
                        //the parsed datetime is within the bounds of the current measurement - use it
                        if (placementTime >= PlotService.DataStartTime && placementTime <= PlotService.DataEndTime)
                            enteredTime = placementTime;
                        else
                            enteredTime = _lastLabel.Position.Date + placementTime.TimeOfDay; //the placement time is outside the bounds - use the current label time
                    }
                    else
                    {
                        var mainWindow = Mvx.IoCProvider.Resolve<IProgressService>().MainWindow as Window;
                        EnvMessageBox.Show(mainWindow, this["InvalidDateError"], this["Error"], MessageBoxButton.OK, BKMessageBoxIcons.Error);
                        return;
                    }
                }

                // The time is clamped to the data bounds. With data ending at 12:00, an entry of
                // 12:30 becomes 12:00.
                var newPlacementTime = enteredTime < PlotService.DataStartTime
                    ? PlotService.DataStartTime
                    : enteredTime > PlotService.DataEndTime ? PlotService.DataEndTime : enteredTime;

                // Only the boundary belonging to the edited label receives the new time.
                if (startLabel)
                    MainProfilePlotModel.SetSelectionRange(newPlacementTime, endTime, true);
                else
                    MainProfilePlotModel.SetSelectionRange(startTime, newPlacementTime, true);

                // The cursor follows the boundary that was just moved.
                PlotService.CursorTime = newPlacementTime;

                InputVisible = false;
            }
        }

        /// <summary>
        /// Clamps to [DataStartTime, DataEndTime]. MoveRangeIfNeeded runs after CursorTime is set,
        /// so it sees the clamped value.
        /// </summary>
        private void SetCursorWithinRange(DateTime newDateTime)
        {
            var newTime = newDateTime < PlotService.DataStartTime
                ? PlotService.DataStartTime
                    : newDateTime > PlotService.DataEndTime ? PlotService.DataEndTime : newDateTime;
            PlotService.CursorTime = newTime;
            MoveRangeIfNeeded();
        }

        /// <summary>
        /// The flag set here is cleared again by the move, release and touch delta or completion
        /// handlers below. It therefore stays raised only for a click that is not followed by a
        /// drag.
        /// </summary>
        protected override void AnnotationBoxClicked(object sender, OxyMouseDownEventArgs oxyMouseDownEventArgs)
        {
            base.AnnotationBoxClicked(sender, oxyMouseDownEventArgs);
            _supressNextDown = true;
            // Only a right-click whose sender is an (AnnotationType, path) tuple opens the menu.
            // The path is matched against each measurement's annotation metadata, and the first
            // match decides.
            if (oxyMouseDownEventArgs.ChangedButton == OxyMouseButton.Right && sender is ValueTuple<AnnotationType, string> annotationInfo)
            {
                var annotPath = annotationInfo.Item2;
                foreach (var measurement in ProjectService.CurrentProject.Measurements)
                {
                    var annot = measurement.AnnotationsMetadata
                        .FirstOrDefault(a => a.File.Equals(annotPath));
                    if (annot == null)
                        continue;
                    var start = measurement.StartDateTimeOffset.DateTime;
                    var end = measurement.EndDateTimeOffset.DateTime;
                    // True when the annotation already sits at the profile time that
                    // ResetAnnotationClicked would assign. That means pinned to the start while
                    // before it, pinned to the end while after it, or inside the measurement with
                    // ProfileTime equal to Time or unset (MinValue). && binds tighter than ||.
                    // Example: a measurement from 08:00 to 10:00 with Time 07:30 and ProfileTime
                    // 08:00 gives true, which disables reset.
                    var outsideBounds = annot.Time < start && annot.ProfileTime == start ||
                                        annot.Time > end && annot.ProfileTime == end ||
                                        annot.Time > start && annot.Time < end &&
                                        (annot.ProfileTime == annot.Time || annot.ProfileTime == DateTime.MinValue);

                    // The menu item's IsEnabled is bound to this property, so it is set before the
                    // menu opens.
                    ResetAnnotationTimeEnabled = !outsideBounds;
                    ShowAnnotationContextMenu(oxyMouseDownEventArgs.Position);
                    return;
                }
            }

            // Left clicks, other senders and paths with no metadata all reach here and disable
            // reset.
            ResetAnnotationTimeEnabled = false;
        }

        /// <summary>
        /// Moving or releasing the box turns the click into a drag, so the suppression set on
        /// mouse-down is dropped.
        /// </summary>
        protected override void AnnotationBoxMoved(object sender, OxyMouseEventArgs oxyMouseEventArgs)
        {
            base.AnnotationBoxMoved(sender, oxyMouseEventArgs);
            _supressNextDown = false;
        }
        protected override void AnnotationBoxReleased(object sender, OxyMouseEventArgs oxyMouseEventArgs)
        {
            base.AnnotationBoxReleased(sender, oxyMouseEventArgs);
            _supressNextDown = false;
        }
        /// <summary>
        /// A touch on a box raises the same suppression flag as a mouse click, and the touch delta
        /// and completion handlers below clear it.
        /// </summary>
        protected override void AnnotationBoxTouched(object sender, OxyTouchEventArgs args)
        {
            base.AnnotationBoxTouched(sender, args);
            _supressNextDown = true;
        }

        protected override void AnnotationBoxTouchedDelta(object sender, OxyTouchEventArgs args)
        {
            base.AnnotationBoxTouchedDelta(sender, args);
            _supressNextDown = false;
        }

        protected override void AnnotationBoxTouchedCompleted(object sender, OxyTouchEventArgs args)
        {
            base.AnnotationBoxTouchedCompleted(sender, args);
            _supressNextDown = false;
        }
        /// <summary>
        /// A click on a measurement label also raises the flag that the annotation boxes use.
        /// </summary>
        protected override void MeasurementLabelBoxClicked(object sender, OxyMouseDownEventArgs oxyMouseDownEventArgs)
        {
            base.MeasurementLabelBoxClicked(sender, oxyMouseDownEventArgs);
            _supressNextDown = true;
        }

        /// <summary>
        /// The template is parsed once and cached in a static field, so every instance shares it.
        /// It replaces the default menu item look with a padded border and no icon column. The
        /// hover and disabled colours come from dynamic resources, so they follow theme changes.
        /// The xmlns declarations are needed because XamlReader.Parse reads the string standalone.
        /// </summary>
        private static ControlTemplate NoIconMenuItemTemplate =>
            _noIconMenuItemTemplate ??= (ControlTemplate)XamlReader.Parse(
                @"<ControlTemplate TargetType=""MenuItem""
                                           xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                                           xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
                              <Border x:Name=""Border"" Background=""{TemplateBinding Background}"" Padding=""12,4,16,4"" SnapsToDevicePixels=""True"">
                                  <ContentPresenter ContentSource=""Header"" RecognizesAccessKey=""True"" VerticalAlignment=""Center"" TextElement.Foreground=""{TemplateBinding Foreground}"" />
                              </Border>
                              <ControlTemplate.Triggers>
                                  <Trigger Property=""IsHighlighted"" Value=""True"">
                                      <Setter TargetName=""Border"" Property=""Background"" Value=""{DynamicResource MenuItemBackgroundHover}"" />
                                  </Trigger>
                                  <Trigger Property=""IsEnabled"" Value=""False"">
                                      <Setter Property=""Foreground"" Value=""{DynamicResource TextDisabled}"" />
                                  </Trigger>
                              </ControlTemplate.Triggers>
                          </ControlTemplate>");

        /// <summary>
        /// The menu is built once per view model on first use. Its header and enabled state are
        /// bound with Source = this to ResetAnnotationText and ResetAnnotationTimeEnabled.
        /// Foreground is a resource reference to "Text", so it follows the theme.
        /// </summary>
        private ContextMenu AnnotationContextMenu
        {
            get
            {
                // The lazy check means later calls reuse the same menu and bindings instead of
                // building new ones.
                if (_annotationContextMenu == null)
                {
                    var resetMenuItem = new MenuItem
                    {
                        Command = ResetAnnotationClickedCommand,
                        StaysOpenOnClick = false,
                        Template = NoIconMenuItemTemplate,
                    };
                    resetMenuItem.SetBinding(HeaderedItemsControl.HeaderProperty,
                        new Binding("ResetAnnotationText") { Source = this });
                    resetMenuItem.SetBinding(UIElement.IsEnabledProperty,
                        new Binding("ResetAnnotationTimeEnabled") { Source = this });
                    _annotationContextMenu = new ContextMenu();
                    _annotationContextMenu.SetResourceReference(Control.ForegroundProperty, "Text");
                    _annotationContextMenu.Items.Add(resetMenuItem);
                }

                return _annotationContextMenu;
            }
        }

        /// <summary>
        /// No menu opens during playback. PlacementTarget is assigned only while it is still null.
        /// Relative placement makes the click's screen point an offset from the plot view.
        /// </summary>
        private void ShowAnnotationContextMenu(ScreenPoint position)
        {
            if (IsPlaying)
                return;

            var menu = AnnotationContextMenu;
            menu.PlacementTarget ??= ((PlotModel)PlotModel).PlotView as UIElement;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
            menu.HorizontalOffset = position.X;
            menu.VerticalOffset = position.Y;
            menu.IsOpen = true;
        }

        /// <summary>
        /// The target is the first annotation path that the plot model reports as selected. With
        /// none selected, nothing changes.
        /// </summary>
        private void ResetAnnotationClicked()
        {
            var annotationsSelected = MainProfilePlotModel.GetSelectedAnnotations();
            if (annotationsSelected is not { Count: > 0 })
                return;

            var annotPath = annotationsSelected[0];

            DORRIBEX.Shared.Core.Models.Annotation annot = null;
            Measurement measurement = null;
            // Only the selected measurements are searched, and the first one holding metadata for
            // the path is used.
            foreach (var meas in ProjectService.SelectedMeasurements)
            {
                var a = meas.AnnotationsMetadata
                    .FirstOrDefault(annot => annot.File == annotPath);

                if (a == null)
                    continue;

                annot = a;
                measurement = meas;
                break;
            }

            if (annot == null)
                return;
            // Restores the default profile time. An annotation before the measurement is pinned to
            // its start, one after it to its end, and one inside gets MinValue, which means it is
            // drawn at its own Time.
            if (annot.Time < measurement.StartDateTimeOffset.DateTime)
                annot.ProfileTime = measurement.StartDateTimeOffset.DateTime;
            else if (annot.Time > measurement.EndDateTimeOffset.DateTime)
                annot.ProfileTime = measurement.EndDateTimeOffset.DateTime;
            else
                annot.ProfileTime = DateTime.MinValue;

            // Marks the project as dirty because the new ProfileTime belongs to the saved
            // annotation metadata.
            ProjectService.CurrentProject.IsDirty = true;

            var profileAnnotation = MainProfilePlotModel.FindProfileAnnotationByPath(annotPath);
            // The effective time is ProfileTime, or Time when ProfileTime is MinValue. The same
            // rule is repeated on the next statement for the notifications.
            profileAnnotation?.UpdatePosition(annot.ProfileTime == DateTime.MinValue ? annot.Time : annot.ProfileTime);

            var annotTime = annot.ProfileTime == DateTime.MinValue ? annot.Time : annot.ProfileTime;
            // Both the move and move-completed notifications are raised, the same pair a finished
            // drag produces. InvalidatePlot(false) then redraws without refreshing data.
            PlotService.AnnotationWasMoved(annotPath, annotTime);
            PlotService.AnnotationMoveWasCompleted(annotPath, annotTime);
            MainProfilePlotModel.InvalidatePlot(false);
        }

        /// <summary>
        /// Hides the editor without applying the typed text.
        /// </summary>
        private void TextCanceled()
        {
            InputVisible = false;
        }

        /// <summary>
        /// Losing focus also discards the typed text.
        /// </summary>
        private void TextLostFocus()
        {
            InputVisible = false;
        }

        /// <summary>
        /// Hides the range borders, redraws the edited marker at its stored y value, then clears
        /// the marker edit and the marker selection. After that the total-minus-exclude evolution
        /// is added again.
        /// </summary>
        private void EscapeClicked()
        {
            PlotService.ShowRangeBordersInMainProfile = false;

            if (MainProfilePlotModel.SelectedMarkerForEdit != null)
            {
                MainProfilePlotModel.SelectedMarkerForEdit.Edit = false;
                MainProfilePlotModel.UpdateMarker(MainProfilePlotModel.SelectedMarkerForEdit,
                    _markerService.GetMarkerYValue(MainProfilePlotModel.SelectedMarkerForEdit));
                MainProfilePlotModel.SelectedMarkerForEdit = null;
                // The argument is null at this point because the edit marker was cleared on the
                // previous line.
                this.UpdateMarkerEvolutions(MainProfilePlotModel.SelectedMarkerForEdit);
            }

            PlotService.SelectedMarker = null;

            this.AddTotalMinusExcludeEvolution();
        }

        /// <summary>
        /// Return is ignored outside Enviro mode. When a marker edit is pending, it is either
        /// committed or rolled back through EscapeClicked.
        /// </summary>
        private void ReturnClicked()
        {
            if (!IsEnviro)
                return;

            if (MainProfilePlotModel.SelectedMarkerForEdit != null)
            {
                // CommitMarkerEdit clears the edit marker even when it commits nothing, so it is
                // set again for EscapeClicked to restore the drawn marker.
                var marker = MainProfilePlotModel.SelectedMarkerForEdit;
                // A false result covers both a failed commit and an unchanged or non-committable
                // marker.
                if (!CommitMarkerEdit())
                {
                    MainProfilePlotModel.SelectedMarkerForEdit = marker;
                    EscapeClicked();
                }
                else
                {
                    PlotService.ShowRangeBordersInMainProfile = false;
                }
            }

            // Runs whether or not a marker edit was pending.
            AddTotalMinusExcludeEvolution();
        }

        /// <summary>
        /// Commit any maker edit changes in main profile into the marker's start and end time.
        /// </summary>
        private bool CommitMarkerEdit()
        {
            // Outside Enviro mode there is nothing to commit.
            if (!IsEnviro)
                return false;

            if (MainProfilePlotModel.SelectedMarkerForEdit != null)
            {
                //Find the marker series for that marker
                var marker = MainProfilePlotModel.SelectedMarkerForEdit;
                // The edited marker's series is found by its tag, "Marker: " followed by the
                // marker Id.
                BKMarkerSeries markerSeries = ((PlotModel)MainProfilePlotModel).Series.OfType<BKMarkerSeries>()
                    .FirstOrDefault(s => s.Tag as string == "Marker: " + MainProfilePlotModel.SelectedMarkerForEdit.Id);

                if (markerSeries == null) return false;
                else
                {
                    // The first two series points hold the dragged start and end as axis doubles,
                    // which are converted back to DateTime here.
                    DateTime markerSeriesStart = DateTimeAxis.ToDateTime(markerSeries.Points[0].X);
                    DateTime markerSeriesEnd = DateTimeAxis.ToDateTime(markerSeries.Points[1].X);

                    // Times within 10 ticks (1 µs) of the stored ones snap back to them, which
                    // absorbs rounding from the double round-trip. A series start of T+3 ticks
                    // becomes T, so an untouched edge compares equal below.
                    markerSeriesStart = Math.Abs(marker.StartTime.Ticks - markerSeriesStart.Ticks) < 10
                        ? marker.StartTime
                        : markerSeriesStart;
                    markerSeriesEnd = Math.Abs(marker.EndTime.Ticks - markerSeriesEnd.Ticks) < 10
                        ? marker.EndTime
                        : markerSeriesEnd;

                    // The edit marker is cleared before the checks below, so it is cleared on
                    // every path past this point, including the ones that return false.
                    MainProfilePlotModel.SelectedMarkerForEdit = null;
                    this.UpdateMarkerEvolutions(MainProfilePlotModel.SelectedMarkerForEdit);

                    // L90, L99 and Background markers are never committed from here, and neither
                    // is an edit that left both times unchanged.
                    if (marker.MarkerType == BKMarkerType.L90 || marker.MarkerType == BKMarkerType.L99 || marker.MarkerType == BKMarkerType.Background
                        || marker.StartTime == markerSeriesStart && marker.EndTime == markerSeriesEnd)
                        return false;

                    // Stores the marker with its new start and end. The true result tells
                    // ReturnClicked a change was committed.
                    MarkerCalculation.AddMarker(marker, markerSeriesStart, markerSeriesEnd);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Cleared on a mouse-up that comes from the plot controller.
        /// </summary>
        private bool _mouseDown { get; set; }

        /// <summary>
        /// Mouse-ups are swallowed during playback and while a touch is running, so touch gestures
        /// are not handled twice.
        /// </summary>
        private void PlotModelOnMouseUp(object sender, OxyMouseEventArgs e)
        {
            if (IsPlaying || _touchInProgress)
            {
                e.Handled = true;
                return;
            }

            // The interaction is ended before any early return below, so every mouse-up that gets
            // past the playback and touch check closes it.
            EndMainProfileInteraction();

            // Middle-button releases stop after ending the interaction.
            if (_lastButtonDown == OxyMouseButton.Middle)
                return;

            // The flag is raised below when a cursor label opens the editor. It swallows exactly
            // one later mouse-up and is then cleared.
            if (_supressNextUp)
            {
                _supressNextUp = false;
                return;
            }

            // Marker calculation is resumed and recomputed on release. When the edited marker
            // changes, its evolution is refreshed and a cursor-time change is raised.
            if(PlotService.MarkerCalculationSuspended)
            {
                PlotService.MarkerCalculationSuspended = false;

                AddTotalMinusExcludeEvolution();

                if (MarkerCalculation.UpdateMarkerForEdit(MainProfilePlotModel.SelectedMarkerForEdit))
                {
                    UpdateMarkerEvolution();
                    PlotService.InvokeCursorTimeChanged();
                }
            }

            if (_mouseInMarkerArea)
            {
                // Uses a hit tolerance of 100 to find a marker series under the pointer. Its tag
                // is then matched against marker Ids with Contains, and every selected measurement
                // is checked.
                var markerSeries = ((PlotModel)PlotModel).GetSeriesFromPoint(e.Position, 100) as BKMarkerSeries;
                if (markerSeries?.Tag != null)
                {
                    var clickedMarkerId = markerSeries.Tag.ToString();
                    foreach (var measurement in ProjectService.SelectedMeasurements)
                    {
                        var marker =
                            measurement.Markers.FirstOrDefault(m => clickedMarkerId.Contains(m.Id.ToString()));
                        if (marker == null)
                            continue;

                        // A non-right click on the marker that is already selected deselects it
                        // through EscapeClicked. A right-click keeps the selection so the context
                        // menu can act on it.
                        if (marker == PlotService.SelectedMarker)
                        {
                            if (_lastButtonDown != OxyMouseButton.Right)
                                EscapeClicked();
                        }
                        else
                        {
                            // A pending edit on another marker is committed before the selection
                            // moves to the clicked one.
                            CommitMarkerEdit();
                            PlotService.SelectedMarker = marker;

                            if (_lastButtonDown == OxyMouseButton.Right)
                            {
                                MarkerRightClicked = true;
                                AddMarkerEnabled = false;
                                DeleteMarkerEnabled = true;
                                // Creating a measurement is allowed only in Enviro mode, and only
                                // for a measurement that is neither a loaded CIC measurement nor
                                // single.
                                CreateMeasurementEnabled = IsEnviro && !measurement.IsloadedCICMeasurement && !measurement.IsSingle;
                                ZoomEnabled = true;  
                                PlaySoundEnabled = measurement.AnyAudio;
                            }
                        }

                    }
                }
            }

            // A controller sender is a release on the plot area itself. Any other sender is an
            // annotation that raised its own mouse-up.
            if (sender is PlotController)
            {
                //Range-selection
                if (MainProfilePlotModel.RangeShown)
                {
                    PlotService.ShowRangeBordersInMainProfile = true;

                    // The element chosen follows _borderProximity: near the start or end border
                    // selects that border, otherwise the whole range.
                    switch (_borderProximity)
                    {
                        case BorderProximity.None:
                            _selectedElement = SelectedElement.Range;
                            break;
                        case BorderProximity.Start:
                            _selectedElement = SelectedElement.Start;
                            break;
                        case BorderProximity.End:
                            _selectedElement = SelectedElement.End;
                            break;
                    }
                }
                else
                {
                    PlotService.ShowRangeBordersInMainProfile = false;
                }

                // Ends every drag mode, closes the editor, stops auto-scroll and enforces the
                // minimum selection size.
                _mouseDown = false;
                _isInBorderEditMode = false;
                _isInTriggerLevelEditMode = false;
                InputVisible = false;
                FinishedAutoScroll();
                EnsureSelectionIsMinimumSize();
            }
            else
            {
                // A release on the cursor time label opens the editor over it, unless a range is
                // shown.
                if (sender is CursorTextAnnotation annotation && annotation.Tag.Equals("time"))
                {
                    if (MainProfilePlotModel.RangeShown)
                        return;

                    if (annotation.ActualBounds != null && annotation.ActualBounds.Any())
                    {
                        // The editor is placed at bounds point 0. Its width is the X distance from
                        // bounds point 0 to bounds point 4.
                        InputPositionX = (int)Math.Round(annotation.ActualBounds[0].X);
                        InputPositionY = (int)Math.Round(annotation.ActualBounds[0].Y);
                        InputWidth = (int)Math.Round(annotation.ActualBounds[4].X - annotation.ActualBounds[0].X);
                        var labelValue = AxisHelpers.ToDateTime(annotation.TextPosition.X);
                        InputVisible = true;
                        // The long time string is one of the forms TextConfirmed parses back.
                        InputText = labelValue.ToLongTimeString();
                        _lastLabel = annotation;

                        // When the visible axis spans more than one calendar day, the editor grows
                        // by 35 on each side and adds the date to the text.
                        if (IsMultiDayMeasurement())
                        {
                            InputPositionX -= 35;
                            InputWidth += 70;
                            InputText = labelValue.ToShortDateString() + " " + labelValue.ToLongTimeString();
                        }
                    }

                    // Swallows the next mouse-up so the click that opened the editor does not also
                    // act on the plot.
                    _supressNextUp = true;
                }
                else if (sender is CursorTextAnnotation cursorTextAnnotation)
                {
                    if (cursorTextAnnotation.ActualBounds != null && cursorTextAnnotation.ActualBounds.Any())
                    {
                        InputPositionX = (int)Math.Round(cursorTextAnnotation.ActualBounds[0].X);
                        InputPositionY = (int)Math.Round(cursorTextAnnotation.ActualBounds[0].Y);
                        InputWidth = (int)Math.Round(cursorTextAnnotation.ActualBounds[4].X - cursorTextAnnotation.ActualBounds[0].X);
                        var labelValue = AxisHelpers.ToDateTime(cursorTextAnnotation.TextPosition.X);
                        InputVisible = true;
                        InputText = labelValue.ToLongTimeString();
                        _lastLabel = cursorTextAnnotation;

                        if (IsMultiDayMeasurement())
                        {
                            InputPositionX -= 35;
                            InputWidth += 70;
                            InputText = labelValue.ToShortDateString() + " " + labelValue.ToLongTimeString();
                        }
                    }

                    _supressNextUp = true;
                }
            }

            // A touch start collapses the context menu. After a right-click, a 50 ms delay on the
            // UI thread makes the menu visible again if it is open but still collapsed.
            // ConfigureAwait(true) keeps the check on the UI context.
            if (_lastButtonDown == OxyMouseButton.Right)
                Task.Run(() => InvokeOnMainThreadAsync(async () =>
                {
                    await Task.Delay(50).ConfigureAwait(true);
                    if (ContextMenu.IsOpen && ContextMenu.Visibility == Visibility.Collapsed)
                        ContextMenu.Visibility = Visibility.Visible;
                }));
        }

        /// <summary>
        /// Does anything only while an auto-scroll timer exists. It disposes the timer, leaves
        /// overview-range editing and reloads the profile for the overview range.
        /// </summary>
        private void FinishedAutoScroll()
        {
            if (_autoScrollTimer != null)
            {
                _autoScrollTimer?.Dispose();
                _autoScrollTimer = null;

                PlotService.EditingOverviewRange = false;
                SetDataInProfile(PlotService.OverviewRangeStart, PlotService.OverviewRangeEnd, false);
            }
        }

        /// <summary>
        /// Compares calendar dates of the first DateTimeAxis's visible minimum and maximum. For
        /// example, 23:00 to 01:00 the next day gives 1 day, so the result is true. Without a
        /// DateTimeAxis the result is false.
        /// </summary>
        private bool IsMultiDayMeasurement()
        {
            var axis = PlotModel.Axes.OfType<DateTimeAxis>().FirstOrDefault();
            if (axis == null)
                return false;

            var start = DateTimeAxis.ToDateTime(axis.ActualMinimum);
            var end = DateTimeAxis.ToDateTime(axis.ActualMaximum);

            var totalDays = (end.Date - start.Date).TotalDays;
            return totalDays > 0;
        }

        /// <summary>
        /// Focus is queued on the plot view's dispatcher rather than set directly. The context menu
        /// is collapsed here and shown again by the delayed step in PlotModelOnMouseUp.
        /// </summary>
        private void PlotModelOnTouchStarted(object sender, OxyTouchEventArgs e)
        {
            var plotView = PlotModel.PlotView;
            if (plotView is UIElement plotElement)
                _ = plotElement.Dispatcher.BeginInvoke(() => plotElement.Focus());

            if (ContextMenu != null)
                ContextMenu.Visibility = Visibility.Collapsed;

            if (IsPlaying)
            {
                e.Handled = true;
                return;
            }

            // Only presses on the plot area test the y axis. A touch outside it removes focus from
            // both dB limit fields.
            if (sender is PlotController)
            {
                _mouseInYAxis = MainProfilePlotModel.IsYAxisHit(e.Position);
                if (!_mouseInYAxis)
                {
                    IsDBMaxFocused = false;
                    IsDBMinFocused = false;
                }
            }

            // Trigger-level editing starts only if the touch began inside the trigger-level
            // proximity.
            _isInTriggerLevelEditMode = _isInTriggerLevelProximity;

            // All touch flags are reset so no state from an earlier touch leaks into this one.
            _initialTouchPoint = e.Position;
            _touchInProgress = true;
            _touchPanInProgress = false;
            _longPressActive = false;
            _longPressDragging = false;
            BeginMainProfileInteraction();

            _longPressPosition = e.Position;

            // Any earlier timer is cancelled first, so at most one long-press timer is armed.
            // AutoReset = false makes it fire once after LongPressDelayMs.
            CancelLongPressTimer();
            _longPressTimer = new System.Timers.Timer(LongPressDelayMs)
            {
                AutoReset = false
            };
            _longPressTimer.Elapsed += LongPressTimerElapsed;
            _longPressTimer.Start();
        }

        /// <summary>
        /// Unsubscribing and nulling the field let LongPressTimerElapsed recognise a callback that
        /// was already queued as stale, since the sender no longer matches _longPressTimer.
        /// </summary>
        private void CancelLongPressTimer()
        {
            if (_longPressTimer != null)
            {
                _longPressTimer.Elapsed -= LongPressTimerElapsed;
                _longPressTimer.Dispose();
                _longPressTimer = null;
            }
        }

        private void LongPressTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // The timer runs on a thread-pool thread; the flags and the plot transform are handled
            // on the UI thread.
            InvokeOnMainThread(() =>
            {
                // A timer that was replaced or cancelled since it fired no longer belongs to the
                // current touch.
                if (!ReferenceEquals(sender, _longPressTimer))
                    return;
                // The timer has fired once and is not reused, so it is released here.
                CancelLongPressTimer();

                // The touch may already have ended or turned into a pan.
                if (_touchPanInProgress || !_touchInProgress)
                    return;

                // The press position is converted into a time on the date axis for the long-press
                // gesture to use.
                _longPressActive = true;

                var dataPoint = PlotModel.InverseTransform(_longPressPosition);
                _mouseDownDateTime = DateTimeAxis.ToDateTime(dataPoint.X);
            });
        }
    }
}
