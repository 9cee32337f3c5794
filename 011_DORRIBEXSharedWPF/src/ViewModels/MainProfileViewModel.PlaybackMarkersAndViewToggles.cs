/*
 * Places playback markers on the main profile plot, tracks which of ten marker slots are active in
 * the toolbar, and handles the view toggles that write through to the current project. A slot's
 * first AddPlaybackMarker call at the cursor opens a pending marker in
 * PlotService.PlaybackMarkers. A second call for the same slot closes it, commits it through
 * MarkerCalculation and redraws the markers still pending. UpdatePlaybackMarkers commits every
 * pending marker at once. The evolution toggles refresh the main cursor and fire a cursor-time
 * change with _doUpdateFFT held false around the call, then mark the project dirty.
 */
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using OxyPlot;
using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Views;
using System.Linq;
using System.Windows;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public partial class MainProfileViewModel : LabeledProfileViewModel
    {
        #region Marker

        /// <summary>
        /// The number is both the index into _markerService.Markers and the key in
        /// PlotService.PlaybackMarkers. Nothing happens unless the cursor sits on a series at a
        /// valid step, since stepIndex -1 means no step.
        /// </summary>
        private void AddPlaybackMarker(int number)
        {
            var (serie, stepIndex) = MainProfilePlotModel.CursorPoint;

            if (serie != null && stepIndex != -1)
            {
                // PlaybackMarkers has keys, and FirstOrDefault returns a default pair with a null
                // Value when the key is absent, so the null test below means this slot has no
                // pending marker yet.
                var playback = PlotService.PlaybackMarkers.FirstOrDefault(x => x.Key == number);
                if (playback.Value == null)
                {
                    // A new pending marker spans exactly one step, from the start to the end of
                    // the cursor's step, and takes its name, type and brush from the slot's marker
                    // definition.
                    var marker = new Marker(
                        string.Empty,
                        _markerService.Markers[number].Name,
                        _markerService.Markers[number].MarkerType.ToString(),
                        _markerService.Markers[number].MarkerBrushStr,
                        "")
                    {
                        StartDateTimeOffset = MainProfilePlotModel.StartOfStep(serie, stepIndex).ToDateTime(),
                        EndDateTimeOffset = MainProfilePlotModel.EndOfStep(serie, stepIndex).ToDateTime()
                    };
                    PlotService.PlaybackMarkersAdd(number, marker);
                }
                else
                {
                    // Committing and redrawing can disturb the selection range and the marker
                    // being edited, so both are saved here and restored after the redraw.
                    var (oldStart, oldEnd) = MainProfilePlotModel.RangeBorders;
                    var oldSelectedMarker = MainProfilePlotModel.SelectedMarkerForEdit;

                    // Only the end moves, and the start stays where the first press put it. If the
                    // first press was at step 10 and this one at step 14, the marker runs from the
                    // start of step 10 to the end of step 14.
                    playback.Value.EndDateTimeOffset = MainProfilePlotModel.EndOfStep(serie, stepIndex).ToDateTime();
                    MarkerCalculation.AddMarker(
                        _markerService.Markers[number],
                        playback.Value.StartTime,
                        playback.Value.EndTime);

                    // The committed entry is dropped so this slot's next press starts a fresh
                    // marker, and the loop below draws only the markers still pending.
                    PlotService.PlaybackMarkersRemove(number);

                    //reload all stored Markers
                    foreach (var pb in PlotService.PlaybackMarkers)
                        PlotModel.AddMarker(pb.Value, _markerService.GetMarkerYValue(pb.Value));

                    // Restoring the range with false as the third argument puts back the user's
                    // selection as it was before the commit.
                    MainProfilePlotModel.SetSelectionRange(oldStart, oldEnd, false);
                    MainProfilePlotModel.SelectedMarkerForEdit = oldSelectedMarker;
                }

                // Runs after both branches so the toolbar flag for this slot follows its new
                // pending or committed state.
                UpdateSelectedMarkerInToolbar();
            }
        }

        /// <summary>
        /// Sets the toolbar flag for each of the first ten marker slots; slots past index 9 match
        /// no case and are ignored. Because &amp;&amp; binds tighter than ||, a slot is flagged
        /// when the selected marker's name equals the slot's name, or when the slot has a pending
        /// playback marker, even if no marker is selected.
        /// </summary>
        private void UpdateSelectedMarkerInToolbar()
        {
            for (int i = 0; i < _markerService.Markers.Count; i++)
            {
                var marker = _markerService.Markers[i];

                switch (i)
                {
                    case 0:
                        Marker1Selected = PlotService.SelectedMarker != null &&
                            PlotService.SelectedMarker.Name == marker.Name ||
                            PlotService.PlaybackMarkers.ContainsKey(i);
                        break;

                    case 1:
                        Marker2Selected = PlotService.SelectedMarker != null &&
                            PlotService.SelectedMarker.Name == marker.Name ||
                            PlotService.PlaybackMarkers.ContainsKey(i);
                        break;

                    case 2:
                        Marker3Selected = PlotService.SelectedMarker != null &&
                            PlotService.SelectedMarker.Name == marker.Name ||
                            PlotService.PlaybackMarkers.ContainsKey(i);
                        break;

                    case 3:
                        Marker4Selected = PlotService.SelectedMarker != null &&
                            PlotService.SelectedMarker.Name == marker.Name ||
                            PlotService.PlaybackMarkers.ContainsKey(i);
                        break;

                    case 4:
                        Marker5Selected = PlotService.SelectedMarker != null &&
                            PlotService.SelectedMarker.Name == marker.Name ||
                            PlotService.PlaybackMarkers.ContainsKey(i);
                        break;

                    case 5:
                        Marker6Selected = PlotService.SelectedMarker != null &&
                            PlotService.SelectedMarker.Name == marker.Name ||
                            PlotService.PlaybackMarkers.ContainsKey(i);
                        break;

                    case 6:
                        Marker7Selected = PlotService.SelectedMarker != null &&
                            PlotService.SelectedMarker.Name == marker.Name ||
                            PlotService.PlaybackMarkers.ContainsKey(i);
                        break;

                    case 7:
                        Marker8Selected = PlotService.SelectedMarker != null &&
                            PlotService.SelectedMarker.Name == marker.Name ||
                            PlotService.PlaybackMarkers.ContainsKey(i);
                        break;

                    case 8:
                        Marker9Selected = PlotService.SelectedMarker != null &&
                            PlotService.SelectedMarker.Name == marker.Name ||
                            PlotService.PlaybackMarkers.ContainsKey(i);
                        break;

                    case 9:
                        Marker10Selected = PlotService.SelectedMarker != null &&
                            PlotService.SelectedMarker.Name == marker.Name ||
                            PlotService.PlaybackMarkers.ContainsKey(i);
                        break;
                }
            }
        }

        /// <summary>
        /// Bindable visibility for marker slot 1. The nine properties after it repeat the same
        /// pattern for slots 2 to 10.
        /// </summary>
        public Visibility MarkerVisibility1
        {
            get => _markerVisibility1;
            set => SetProperty(ref _markerVisibility1, value, nameof(MarkerVisibility1));
        }

        public Visibility MarkerVisibility2
        {
            get => _markerVisibility2;
            set => SetProperty(ref _markerVisibility2, value, nameof(MarkerVisibility2));
        }

        public Visibility MarkerVisibility3
        {
            get => _markerVisibility3;
            set => SetProperty(ref _markerVisibility3, value, nameof(MarkerVisibility3));
        }

        public Visibility MarkerVisibility4
        {
            get => _markerVisibility4;
            set => SetProperty(ref _markerVisibility4, value, nameof(MarkerVisibility4));
        }

        public Visibility MarkerVisibility5
        {
            get => _markerVisibility5;
            set => SetProperty(ref _markerVisibility5, value, nameof(MarkerVisibility5));
        }

        public Visibility MarkerVisibility6
        {
            get => _markerVisibility6;
            set => SetProperty(ref _markerVisibility6, value, nameof(MarkerVisibility6));
        }

        public Visibility MarkerVisibility7
        {
            get => _markerVisibility7;
            set => SetProperty(ref _markerVisibility7, value, nameof(MarkerVisibility7));
        }

        public Visibility MarkerVisibility8
        {
            get => _markerVisibility8;
            set => SetProperty(ref _markerVisibility8, value, nameof(MarkerVisibility8));
        }

        public Visibility MarkerVisibility9
        {
            get => _markerVisibility9;
            set => SetProperty(ref _markerVisibility9, value, nameof(MarkerVisibility9));
        }

        public Visibility MarkerVisibility10
        {
            get => _markerVisibility10;
            set => SetProperty(ref _markerVisibility10, value, nameof(MarkerVisibility10));
        }

        /// <summary>
        /// Redraws the plot with its data updated and then rescales the Y axis, so the values shown
        /// in the new unit fit the view.
        /// </summary>
        public void AfterUpdateEngineeringUnit()
        {
            PlotModel.InvalidatePlot(true);
            PlotModel.AutoScaleYAxis();
        }

        /// <summary>
        /// Commits every pending playback marker using its slot's definition and its own start and
        /// end times. With none pending it returns early and leaves the selection range alone.
        /// </summary>
        private void UpdatePlaybackMarkers()
        {
            if (!PlotService.PlaybackMarkers.Any())
                return;

            // PlotModel and MainProfilePlotModel are the same object (see the cast below), so the
            // range saved here is the one restored at the end.
            var (oldStart, oldEnd) = PlotModel.RangeBorders;

            foreach (var pb in PlotService.PlaybackMarkers)
                MarkerCalculation.AddMarker(_markerService.Markers[pb.Key],
                                            pb.Value.StartTime,
                                            pb.Value.EndTime);

            // Clearing comes before the toolbar refresh so that pending markers no longer keep
            // slot flags set.
            PlotService.PlaybackMarkersClear();
            UpdateSelectedMarkerInToolbar();

            MainProfilePlotModel.SetSelectionRange(oldStart, oldEnd, false);
        }

        #endregion Marker

        #region View Events

        /// <summary>
        /// The getter falls back to false when there is no project, but the setter dereferences the
        /// current project directly. The project is written only on a change, while the plot model,
        /// the change notification and the cursor refresh run on every set.
        /// </summary>
        public virtual bool ShowCompressedArea
        {
            get => ProjectService?.CurrentProject?.ShowCompressedArea ?? false;
            set
            {
                if (ProjectService.CurrentProject.ShowCompressedArea != value)
                    ProjectService.CurrentProject.ShowCompressedArea = value;

                MainProfilePlotModel.ShowCompressedArea = value;
                RaisePropertyChanged();

                // Marker evolutions show at the cursor only when they are enabled and marker
                // calculation is not suspended.
                MainProfilePlotModel.UpdateMainCursor(ShowMarkerEvolutions && !PlotService.MarkerCalculationSuspended, Units, UseEngineeringUnit);
            }
        }

        public bool ShowCompressedAreaToggle
        {
            get => _showCompressedAreaToggle;
            set
            {
                _showCompressedAreaToggle = value;
                RaisePropertyChanged();
            }
        }

        public override bool ShowMarkerEvolutions
        {
            // Outside Enviro mode this reads as false and every set is ignored, so the base value
            // stays unchanged.
            get => IsEnviro == false ? false : base.ShowMarkerEvolutions;
            set
            {
                if (IsEnviro == false)
                    return;

                base.ShowMarkerEvolutions = value;

                MainProfilePlotModel.UpdateMainCursor(value == true && PlotService.MarkerCalculationSuspended == false, Units, UseEngineeringUnit);
                // The cursor-time change is raised with _doUpdateFFT false, and the flag is set
                // back to true straight after.
                _doUpdateFFT = false;
                PlotService.InvokeCursorTimeChanged();
                _doUpdateFFT = true;

                if (ProjectService?.CurrentProject is not null)
                    ProjectService.CurrentProject.IsDirty = true;
            }
        }

        public bool ShowTotalMinusExcludeEvolutions
        {
            // Same Enviro gating as ShowMarkerEvolutions. The value itself lives on the current
            // project rather than in a field.
            get => IsEnviro == false ? false : ProjectService?.CurrentProject?.ShowTotalMinusExcludeEvolutions ?? false;
            set
            {
                if (IsEnviro == false)
                    return;

                ProjectService.CurrentProject.ShowTotalMinusExcludeEvolutions = value;
                PlotModel.SetEvolutionsVisibility(value, true);
                _doUpdateFFT = false;
                PlotService.InvokeCursorTimeChanged();
                _doUpdateFFT = true;
                // Runs after the project value, the evolution visibility and the cursor-time
                // change have been updated.
                AddTotalMinusExcludeEvolution();

                if (ProjectService?.CurrentProject is not null)
                    ProjectService.CurrentProject.IsDirty = true;
            }
        }

        /// <summary>
        /// The toggle is offered only in Enviro mode and only while a marker is selected.
        /// </summary>
        public bool ShowMarkerEvolutionToggle => IsEnviro && PlotService.SelectedMarker is not null;

        public override bool ShowFastData
        {
            get => base.ShowFastData;
            set
            {
                // The FFT flag and the storage caching flag are held for the whole change and
                // reset in finally, so an exception still restores both.
                _doUpdateFFT = false;
                PELTAVELStorageService.StorageCachingInProgress = true;
                try
                {
                    // Turning fast data off turns impulses off first, before the base property
                    // changes.
                    if (value is false)
                        ImpulseToggled = false;

                    base.ShowFastData = value;

                    ProjectService.CurrentProject.ShowFastData = value;
                    if (IsEnviro == true)
                    {
                        // In Enviro mode the markers of every selected measurement are
                        // recalculated before MarkersReloadedMessage is published. Because of the
                        // null-conditional, no message goes out when no messenger resolves.
                        foreach (Measurement measurement in ProjectService.SelectedMeasurements)
                            MarkerCalculation.LoadAndCalculateMarkers(
                                measurement,
                                null,
                                null,
                                null,
                                null,
                                null,
                                false);
                        Mvx.IoCProvider.Resolve<IMvxMessenger>()?.Publish(new MarkersReloadedMessage(ProjectService.CurrentProject));
                    }

                    // The context menu is rebuilt and AllowImpulses is raised again so bindings
                    // re-read it after the fast-data change.
                    PopulateContextMenu();
                    RaisePropertyChanged(nameof(AllowImpulses));
                }
                finally
                {
                    _doUpdateFFT = true;
                    PELTAVELStorageService.StorageCachingInProgress = false;
                }
            }
        }

        /// <summary>
        /// Follows the same impulse rule and menu rebuild as the ShowFastData setter. It does not
        /// write the project, recalculate markers or set the caching flag.
        /// </summary>
        protected override void SetShowFastData(bool showFast)
        {
            if (showFast is false)
                ImpulseToggled = false;

            base.SetShowFastData(showFast);

            PopulateContextMenu();
        }

        /// <summary>
        /// True when any selected measurement has fast or fast CPB data, and false when none is
        /// selected.
        /// </summary>
        public bool AnyFastData => ProjectService.SelectedMeasurements.Any(x => x.AnyFastData || x.AnyFastCPBData);

        public bool AnyAudio => ProjectService.SelectedMeasurements.Any(x => x.AnyAudio);

        public ProfileAudioPlayer ProfileAudioPlayer
        {
            get => _profileAudioPlayer;
            set => SetProperty(ref _profileAudioPlayer, value);
        }

        public bool IsPlaying
        {
            get => _isPlaying;
            set
            {
                _isPlaying = value;
                RaisePropertyChanged();
            }
        }

        #endregion View Events

        /// <summary>
        /// A typed view of PlotModel. If PlotModel holds any other type, reading this throws
        /// InvalidCastException.
        /// </summary>
        public MainProfilePlotModel MainProfilePlotModel => (MainProfilePlotModel)PlotModel;
        /// <summary>
        /// One controller is created per view model instance and kept for its lifetime.
        /// </summary>
        public BkController PlotController { get; } = new BkController();
    }
}
