/*
 * Gathers into one interface the state that plot and search view models share: the overview time
 * range, the profile cursor time, selected markers, spectrum band and tone, scaling, playback and
 * the profile search settings. Values live in settable properties, and changes are announced by
 * events such as OverviewRangeChanged, CursorTimeChanged and SelectedMarkerChanged, so views
 * holding the same instance stay in step. A C# event can only be raised inside the class that
 * declares it, so RaiseKeyPressed, InvokeCursorTimeChanged and FireSelectedLiveMarkerUpdated give
 * other code a route to the notifications.
 */
using System;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using System.Collections.Generic;

namespace DORRIBEX.Shared.Core.Services
{
    /// <summary>
    /// Service to handle shared plot and search data between ViewModels
    /// </summary>
    public interface IPlotService
    {
        // Overview Selection Range
        DateTime DataStartTime { get; set; }
        DateTime DataEndTime { get; set; }
        /// <summary>
        /// OverviewRangeChanged and OverivewRangeChangeRequested carry the same
        /// OverviewRangeChangedEventArgs, just as SetOverviewRange and RequestRangeChange take the
        /// same start and end pair, so a range change can go through either the set path or the
        /// request path.
        /// </summary>
        event EventHandler<OverviewRangeChangedEventArgs> OverviewRangeChanged;
        event EventHandler<OverviewRangeChangedEventArgs> OverivewRangeChangeRequested;
        event EventHandler OverviewRangeRemoved;

        // Profile and Spectrum scaling
        event EventHandler<ScalingChangedEventArgs> ProfileScalingSettingsChanged;
        event EventHandler<ScalingChangedEventArgs> SpectrumScalingSettingsChanged;

        // Profile Cursor
        event EventHandler<CursorTimeChangedEventArgs> CursorTimeChanged;
        /// <summary>
        /// These two request events carry plain EventArgs and sit beside the MoveCursorTimeRight
        /// and MoveCursorTimeLeft methods declared below.
        /// </summary>
        event EventHandler MoveCursorTimeRightRequested;
        event EventHandler MoveCursorTimeLeftRequested;
        event EventHandler EditingOverviewRangeChanged;
        event EventHandler SelectedMarkerChanged;
        event EventHandler ShowRangeBordersInMainProfileChanged;
        event EventHandler SelectedLiveMarkerChanged;
        event EventHandler SelectedLiveMarkerUpdated;
        event EventHandler IsPlayingUpdated;
        event EventHandler<PlaybackMarkerChangedEventArgs> PlaybackMarkerChanged;
        event EventHandler MainProfileInteractionEnded;
        event EventHandler AutoScaleRequested;

        // Search triggers
        event EventHandler TriggerLevelChanged;
        event EventHandler DifferenceLevelChanged;
        event EventHandler LowFrequencyLevelChanged;
        event EventHandler SimpleImpulseLevelChanged;
        event EventHandler WeatherLevelsChanged;
        event EventHandler ProfileSearchChanged;
        event EventHandler SelectedToneChanged;
        event EventHandler<SelectedSpectrumFrequencyChangedEventArgs> SelectedSpectrumFrequencyChanged;
        event EventHandler ImpulseSearchMinimumKIChanged;
        event EventHandler<AnnotationMovedEventArgs> AnnotationMoved;
        event EventHandler<AnnotationMovedEventArgs> AnnotationMoveCompleted;
        event EventHandler<AnnotationAddedToMeasuremnetEventArgs> AnnotationAddedToMeasurement;

        /// <summary>
        /// ProfileSearchType picks one of the eight SearchTypes values, None through TimeBlocks;
        /// the level, parameter, weather and duration settings that follow belong to the individual
        /// searches and are shared through this same instance.
        /// </summary>
        SearchTypes ProfileSearchType { get; set; }
        bool ProfileSearchIsVibration { get; set; }
        bool SlicedSearchSelected { get; set; }
        bool SlicedImpulsivitySearchSelected { get; set; }
        int SlicedSearchDuration { get; set; }
        int SlicedImpulsivitySearchDuration { get; set; }

        int ImpulseSearchMinimumKI { get; set; }
        float TriggerLevel { get; set; }
        string TriggerParameter { get; set; }
        string ToneParameter { get; set; }
        float DifferenceLevel { get; set; }
        string DifferenceParameter { get; set; }
        float LowFrequencyLevel { get; set; }
        float SimpleImpulseLevel { get; set; }
        string SimpleImpulseParameter { get; set; }
        bool IsToneSearchFFTBased { get; set; }
        bool IsImpulseSearchFastBased { get; set; }
        StartSlopeTypes SelectedStartSlopeType { get; set; }
        bool UseWindDirection { get; set; }
        /// <summary>
        /// Each weather filter is a Use flag with a Low and a High bound; wind direction bounds are
        /// int, while wind speed and rainfall bounds are double.
        /// </summary>
        int WindDirectionLow { get; set; }
        int WindDirectionHigh { get; set; }

        bool UseWindSpeed { get; set; }
        double WindSpeedLow { get; set; }
        double WindSpeedHigh { get; set; }

        bool UseRainfall { get; set; }
        double RainfallLow { get; set; }
        double RainfallHigh { get; set; }
        int TimeBlocksDuration { get; set; }
        bool SynchronizeWithProfileCursor { get; set; }
        string ProfileSearchDescription { get; set; }

        bool CursorKeyIsDown { get; set; }
        bool CursorRepeatIsOn { get; set; }
        /// <summary>
        /// Keys pressed on a result plot (up/down) are passed to the result tables, which move their
        /// row selection; IsExecutingKeyPressedEvent is set by a table while it handles one.
        /// </summary>
        event EventHandler<KeyPressedEventArgs> KeyPressed;
        /// <summary>
        /// KeyPressed cannot be raised from outside the implementing class, so a plot calls
        /// RaiseKeyPressed with the OxyPlot key it received.
        /// </summary>
        void RaiseKeyPressed(OxyPlot.OxyKey key);
        bool IsExecutingKeyPressedEvent { get; set; }
        /// <summary>
        /// Decay plots show the raw decay instead of the regression.
        /// </summary>
        bool RawMode { get; set; }
        bool IsPlaying { get; set; }
        bool ShowRangeBordersInMainProfile { get; set; }
        /// <summary>
        /// IsMainProfileInteractionActive has no setter here, so through this interface it changes
        /// only by BeginMainProfileInteraction and EndMainProfileInteraction, alongside the
        /// MainProfileInteractionEnded event.
        /// </summary>
        bool IsMainProfileInteractionActive { get; }

        void BeginMainProfileInteraction();
        void EndMainProfileInteraction();

        // Cursor time
        DateTime CursorTime { get; set; }
        void CursorTimeOffset(TimeSpan offset);
        void MoveCursorTimeRight();
        void MoveCursorTimeLeft();

        // Overview range
        bool EditingOverviewRange { get; set; }
        void RemoveRange();
        void RemoveRangeAndSetStartAndEnd(DateTime start, bool supressEvent = false);
        void RequestRangeChange(DateTime start, DateTime end);
        /// <summary>
        /// SurpressEvents is a standing flag, separate from the per-call supressEvent argument of
        /// RemoveRangeAndSetStartAndEnd, which is false unless passed.
        /// </summary>
        bool SurpressEvents { get; set; }
        DateTime OverviewRangeStart { get; set; }
        DateTime OverviewRangeEnd { get; set; }
        void SetOverviewRange(DateTime start, DateTime end);
        bool RangeShown { get; }

        /// <summary>
        /// Returns a DataRequest and must assign both out flags before returning; oldRequest is
        /// null unless given. IMeasurementStorageService.LoadRequestedData has the same request,
        /// old-request and loadNeeded shape.
        /// </summary>
        DataRequest RequestData(out bool loadNeeded, out bool quickRequest, DataRequest request, DataRequest oldRequest = null);

        // profile
        void UpdateProfileScalingSettings(bool manualScaling, double min, double max);

        // spectrum
        void UpdateSpectrumScalingSettings(bool manualScaling, double min, double max);

        DateTime LiveProfileStartTime { get; set; }
        DateTime LiveProfileEndTime { get; set; }
        DataRequest LastDataRequest { get; set; }
        /// <summary>
        /// CursorDataRequest is read-only, unlike LastDataRequest and OverviewDataRequest, which
        /// callers can replace.
        /// </summary>
        DataRequest CursorDataRequest { get; }
        DataRequest OverviewDataRequest { get; set; }
        void InvokeCursorTimeChanged();

        bool MarkerCalculationSuspended { get; set; }

        Marker SelectedMarker { get; set; }
        Marker SelectedLiveMarker { get; set; }
        void FireSelectedLiveMarkerUpdated();

        bool IsZoomed { get; }

        /// <summary>
        /// The property has no setter, but the Dictionary it returns is itself mutable; the three
        /// PlaybackMarkers methods below are this interface's own operations for the markers, keyed
        /// by an int number.
        /// </summary>
        Dictionary<int, Marker> PlaybackMarkers { get; }
        void PlaybackMarkersAdd(int number, Marker marker);
        void PlaybackMarkersRemove(int number);
        void PlaybackMarkersClear();

        DateTime SavePlayCursor { get; set; }
        int SelectedTone { get; set; }

        void InvokeSelectedSpectrumParametersChanged(List<string> selectedSpectrumFrequency,
                                                    List<int> selectedSpectrumParameter);

        List<int> SelectedSpectrumParameters { get; set; }
        /// <summary>
        /// Band selected in the spectrum views, shared so that the views follow each other.
        /// </summary>
        int SelectedBandIndex { get; set; }
        CPBFrequencyItem SelectedFrequencyItem { get; set; }
        List<string> SelectedSpectrumFrequencies { get; set; }

        void RestoreOverviewRange();

        /// <summary>
        /// Annotations are named by their path string; AnnotationWasMoved and
        /// AnnotationMoveWasCompleted take a path and a drag date, and the AnnotationMoved and
        /// AnnotationMoveCompleted events both use AnnotationMovedEventArgs.
        /// </summary>
        void AnnotationWasMoved(string annotPath, DateTime dragDate);
        void AnnotationMoveWasCompleted(string annotPath, DateTime dragDate);
        void AddAnnotationToPlots(string annotPath);
    }
}
