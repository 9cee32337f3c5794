/*
 * Holds the plot state that several views share (overview range, cursor time, playback and search
 * settings, weather filters, markers and spectrum selection) and turns changes to that state into
 * events for subscribers. Many setters compare the new value with the stored one and raise their
 * event only on a real change, while others raise it on every assignment. Cursor changes ask the
 * storage service for the data at the cursor, using LastDataRequest. Range changes are clamped to
 * DataStartTime..DataEndTime and signalled once, when the end is written, so the start must be set
 * before the end. RequestData either reuses the overview data while the range is being edited or
 * cursor repeat is on, or hands the request to the storage service.
 */
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services.Measuring;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORRIBEX.Shared.Core.Services
{
    /// <summary>
    ///  Service to share main plot properties
    /// </summary>
    public class PlotService : IPlotService
    {
        /// <summary>
        /// Raised from SetAndSignalOverviewRangeEnd with the clamped start and end, unless
        /// SurpressEvents or the per-call flag is set.
        /// </summary>
        public event EventHandler<OverviewRangeChangedEventArgs> OverviewRangeChanged;
        /// <summary>
        /// Raised only by RequestRangeChange; raising it does not change the stored range.
        /// </summary>
        public event EventHandler<OverviewRangeChangedEventArgs> OverivewRangeChangeRequested;
        public event EventHandler OverviewRangeRemoved;
        public event EventHandler<ScalingChangedEventArgs> ProfileScalingSettingsChanged;
        public event EventHandler<ScalingChangedEventArgs> SpectrumScalingSettingsChanged;
        /// <summary>
        /// Raised by InvokeCursorTimeChanged, which runs on a cursor change and also when
        /// CursorRepeatIsOn or IsPlaying changes, so handlers can see the same cursor time twice.
        /// </summary>
        public event EventHandler<CursorTimeChangedEventArgs> CursorTimeChanged;
        public event EventHandler MoveCursorTimeRightRequested;
        public event EventHandler MoveCursorTimeLeftRequested;
        public event EventHandler EditingOverviewRangeChanged;
        public event EventHandler SelectedMarkerChanged;
        public event EventHandler ShowRangeBordersInMainProfileChanged;
        public event EventHandler SelectedLiveMarkerChanged;
        public event EventHandler SelectedLiveMarkerUpdated;
        public event EventHandler IsPlayingUpdated;
        public event EventHandler<PlaybackMarkerChangedEventArgs> PlaybackMarkerChanged;
        /// <summary>
        /// Shared by TriggerLevel, TriggerParameter and SelectedStartSlopeType, so handlers cannot
        /// tell which of them changed and must reread all three.
        /// </summary>
        public event EventHandler TriggerLevelChanged;
        public event EventHandler DifferenceLevelChanged;
        public event EventHandler LowFrequencyLevelChanged;
        public event EventHandler SimpleImpulseLevelChanged;
        /// <summary>
        /// Shared by ToneParameter and every wind and rainfall setter.
        /// </summary>
        public event EventHandler WeatherLevelsChanged;
        /// <summary>
        /// Shared by the search type, the sliced search settings, the FFT and fast method flags,
        /// TimeBlocksDuration and SynchronizeWithProfileCursor.
        /// </summary>
        public event EventHandler ProfileSearchChanged;
        public event EventHandler SelectedToneChanged;
        public event EventHandler<SelectedSpectrumFrequencyChangedEventArgs> SelectedSpectrumFrequencyChanged;
        public event EventHandler ImpulseSearchMinimumKIChanged;
        public event EventHandler<AnnotationMovedEventArgs> AnnotationMoved;
        public event EventHandler<AnnotationMovedEventArgs> AnnotationMoveCompleted;
        public event EventHandler<AnnotationAddedToMeasuremnetEventArgs> AnnotationAddedToMeasurement;
        public event EventHandler MainProfileInteractionEnded;
        public event EventHandler AutoScaleRequested;

        /// <summary>
        /// The range starts as MinValue..MaxValue and the cursor as MinValue until callers set
        /// them.
        /// </summary>
        DateTime _overviewRangeStart = DateTime.MinValue;
        DateTime _overviewRangeEnd = DateTime.MaxValue;
        DateTime _cursorTime = DateTime.MinValue;

        /// <summary>
        /// Used to fetch cursor data in InvokeCursorTimeChanged and to load ranges in RequestData.
        /// </summary>
        private readonly IMeasurementStorageService _storageService;

        /// <summary>
        /// RequestData copies its Data and LoggedData into requests on the quick path, so it must
        /// be loaded before that path can be taken.
        /// </summary>
        public DataRequest OverviewDataRequest { get; set; }
        /// <summary>
        /// Passed to the storage service as the base request when cursor data is fetched.
        /// </summary>
        public DataRequest LastDataRequest { get; set; }
        /// <summary>
        /// Rewritten by InvokeCursorTimeChanged only while CursorRepeatIsOn is false; while repeat
        /// is on it keeps its last value.
        /// </summary>
        public DataRequest CursorDataRequest { get; set; }
        /// <summary>
        /// Upper clamp for both range ends; the MaxValue default means no upper clamp until a real
        /// end time is set.
        /// </summary>
        public DateTime DataEndTime { get; set; } = DateTime.MaxValue;
        /// <summary>
        /// Keyed by marker number. The PlaybackMarkers methods below raise PlaybackMarkerChanged;
        /// editing the dictionary directly raises nothing.
        /// </summary>
        public Dictionary<int, Marker> PlaybackMarkers { get; } = new Dictionary<int, Marker>();

        public PlotService(IMeasurementStorageService storageService)
        {
            _storageService = storageService;
        }

        /// <summary>
        /// Lower clamp for both range ends. Its default is DateTime.MinValue, so until it is set
        /// there is no lower clamp and IsZoomed compares against MinValue.
        /// </summary>
        public DateTime DataStartTime { get; set; }
        public bool CursorKeyIsDown { get; set; }
        public event EventHandler<KeyPressedEventArgs> KeyPressed;
        public void RaiseKeyPressed(OxyPlot.OxyKey key) => KeyPressed?.Invoke(this, new KeyPressedEventArgs(key));
        public bool IsExecutingKeyPressedEvent { get; set; }
        public bool RawMode { get; set; }
        public bool IsMainProfileInteractionActive => _mainProfileInteractionActive;

        /// <summary>
        /// Sets the flag without raising anything, and calling it twice has the same effect as
        /// calling it once.
        /// </summary>
        public void BeginMainProfileInteraction()
        {
            _mainProfileInteractionActive = true;
        }

        public void EndMainProfileInteraction()
        {
            // This guard makes MainProfileInteractionEnded fire once per begin/end pair; an end
            // without a begin raises nothing.
            if (!_mainProfileInteractionActive) return;
            _mainProfileInteractionActive = false;
            MainProfileInteractionEnded?.Invoke(this, EventArgs.Empty);
        }

        bool _cursorRepeatIsOn;
        /// <summary>
        /// Toggling this reruns InvokeCursorTimeChanged. Switching repeat off therefore refreshes
        /// CursorDataRequest for the current cursor time.
        /// </summary>
        public bool CursorRepeatIsOn
        {
            get { return _cursorRepeatIsOn; }
            set
            {
                if (_cursorRepeatIsOn != value)
                {
                    _cursorRepeatIsOn = value;
                    InvokeCursorTimeChanged();
                }
            }
        }

        bool _isPlaying;
        public bool IsPlaying
        {
            get { return _isPlaying; }
            set
            {
                if (_isPlaying != value)
                {
                    // Order: store the flag, signal the cursor (and fetch its data unless repeat
                    // is on), raise IsPlayingUpdated, then, when playback starts, clear the search
                    // type, which raises ProfileSearchChanged if the type or description differs.
                    _isPlaying = value;
                    InvokeCursorTimeChanged();
                    IsPlayingUpdated?.Invoke(this, new EventArgs());
                    if (value)
                        ProfileSearchType = SearchTypes.None;
                }
            }
        }

        float _triggerLevel;
        /// <summary>
        /// Exact float comparison: any different bit pattern counts as a change and raises
        /// TriggerLevelChanged.
        /// </summary>
        public float TriggerLevel
        {
            get { return _triggerLevel; }
            set
            {
                if (_triggerLevel != value)
                {
                    _triggerLevel = value;
                    TriggerLevelChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        float _differenceLevel;
        public float DifferenceLevel
        {
            get { return _differenceLevel; }
            set
            {
                if (_differenceLevel != value)
                {
                    _differenceLevel = value;
                    DifferenceLevelChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        float _lowFrequencyLevel;
        public float LowFrequencyLevel
        {
            get { return _lowFrequencyLevel; }
            set
            {
                if (_lowFrequencyLevel != value)
                {
                    _lowFrequencyLevel = value;
                    LowFrequencyLevelChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        float _simpleImpulseLevel;
        public float SimpleImpulseLevel
        {
            get { return _simpleImpulseLevel; }
            set
            {
                if (_simpleImpulseLevel != value)
                {
                    _simpleImpulseLevel = value;
                    SimpleImpulseLevelChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Plain property: changing it raises nothing by itself. The next ProfileSearchType
        /// assignment notices the change through the snapshot below.
        /// </summary>
        public string ProfileSearchDescription { get; set; }
        string _oldProfileSearchDescription;
        SearchTypes _profileSearchType;

        public SearchTypes ProfileSearchType
        {
            get { return _profileSearchType; }
            set
            {
                // Fires when the type differs or when the description changed since the last
                // accepted assignment. For example, assigning the same type again after the
                // description has changed still raises the event and takes a new snapshot.
                if (_profileSearchType != value || _oldProfileSearchDescription != ProfileSearchDescription)
                {
                    _oldProfileSearchDescription = ProfileSearchDescription;
                    _profileSearchType = value;
                    ProfileSearchChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        bool _slicedSearchSelected;
        public bool SlicedSearchSelected
        {
            get { return _slicedSearchSelected; }
            set
            {
                if (_slicedSearchSelected != value)
                {
                    _slicedSearchSelected = value;
                    ProfileSearchChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        int _slicedSearchDuration;
        public int SlicedSearchDuration
        {
            get { return _slicedSearchDuration; }
            set
            {
                if (_slicedSearchDuration != value)
                {
                    _slicedSearchDuration = value;
                    ProfileSearchChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        bool _slicedImpulsivitySearchSelected;
        public bool SlicedImpulsivitySearchSelected
        {
            get { return _slicedImpulsivitySearchSelected; }
            set
            {
                if (_slicedImpulsivitySearchSelected != value)
                {
                    _slicedImpulsivitySearchSelected = value;
                    ProfileSearchChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        int _slicedImpulsivitySearchDuration;
        public int SlicedImpulsivitySearchDuration
        {
            get { return _slicedImpulsivitySearchDuration; }
            set
            {
                if (_slicedImpulsivitySearchDuration != value)
                {
                    _slicedImpulsivitySearchDuration = value;
                    ProfileSearchChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        int _impulseSearchMinimumKI;
        public int ImpulseSearchMinimumKI
        {
            get { return _impulseSearchMinimumKI; }
            set
            {
                if (_impulseSearchMinimumKI != value)
                {
                    _impulseSearchMinimumKI = value;
                    ImpulseSearchMinimumKIChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        bool _isToneSearchFFTBased;
        public bool IsToneSearchFFTBased
        {
            get { return _isToneSearchFFTBased; }
            set
            {
                if (_isToneSearchFFTBased != value)
                {
                    _isToneSearchFFTBased = value;
                    ProfileSearchChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        bool _isImpulseSearchFastBased;
        public bool IsImpulseSearchFastBased
        {
            get { return _isImpulseSearchFastBased; }
            set
            {
                if(_isImpulseSearchFastBased != value)
                {
                    _isImpulseSearchFastBased = value;
                    ProfileSearchChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        string _triggerParameter;
        public string TriggerParameter
        {
            get { return _triggerParameter; }
            set
            {
                // No equality check: every assignment raises TriggerLevelChanged, even when the
                // value is the same.
                _triggerParameter = value;
                TriggerLevelChanged?.Invoke(this, new EventArgs());
            }
        }

        public bool ProfileSearchIsVibration { get; set; }

        string _toneParameter;
        public string ToneParameter
        {
            get { return _toneParameter; }
            set
            {
                // Raises WeatherLevelsChanged rather than a tone event, on every assignment.
                _toneParameter = value;
                WeatherLevelsChanged?.Invoke(this, new EventArgs());
            }
        }
        
        string _differenceParameter;
        public string DifferenceParameter
        {
            get { return _differenceParameter; }
            set
            {
                // Raises DifferenceLevelChanged on every assignment, same value or not.
                _differenceParameter = value;
                DifferenceLevelChanged?.Invoke(this, new EventArgs());
            }
        }

        StartSlopeTypes _selectedStartSlopeType;
        public StartSlopeTypes SelectedStartSlopeType
        {
            get { return _selectedStartSlopeType; }
            set
            {
                if (_selectedStartSlopeType != value)
                {
                    _selectedStartSlopeType = value;
                    TriggerLevelChanged?.Invoke(this, new EventArgs());
                }
            }
        }
        
        string _simpleImpulseParameter;
        public string SimpleImpulseParameter
        {
            get { return _simpleImpulseParameter; }
            set
            {
                // Raises SimpleImpulseLevelChanged on every assignment, same value or not.
                _simpleImpulseParameter = value;
                SimpleImpulseLevelChanged?.Invoke(this, new EventArgs());
            }
        }

        int _selectedTone;
        public int SelectedTone
        {
            get { return _selectedTone; }
            set
            {
                if (_selectedTone != value)
                {
                    _selectedTone = value;
                    SelectedToneChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        bool m_UseWindDirection;
        int m_WindDirectionLow;
        int m_WindDirectionHigh;
        /// <summary>
        /// This and the other Use flags raise WeatherLevelsChanged on every assignment, with no
        /// equality check.
        /// </summary>
        public bool UseWindDirection {
            get { return m_UseWindDirection; }
            set {
                m_UseWindDirection = value;
                WeatherLevelsChanged?.Invoke(this, new EventArgs());
            }
        }
        public int WindDirectionLow {
            get { return m_WindDirectionLow; }
            set {
                int min = 0;
                int max = 359;
                // Wraps by a single 360° step into 0..359: -30 becomes 330 and 400 becomes 40. A
                // value that is still out of range after one step, such as 800 (440) or -400
                // (-40), leaves the stored value unchanged.
                int v = value;
                if (value < min)
                    v = value + 360;
                else if (value > max)
                    v = value - 360;

                if (v < min || v > max)
                    v = m_WindDirectionLow;

                m_WindDirectionLow = v;
                // Raised even when an out-of-range input left the value unchanged.
                WeatherLevelsChanged?.Invoke(this, new EventArgs());
            }
        }
        public int WindDirectionHigh {
            get { return m_WindDirectionHigh; }
            set {
                int min = 0;
                int max = 359;
                // Same wrapping as WindDirectionLow. Low and high are not ordered against each
                // other, so low 350 and high 10 are both accepted.
                int v = value;
                if (value < min)
                    v = value + 360;
                else if (value > max)
                    v = value - 360;

                if (v < min || v > max)
                    v = m_WindDirectionHigh;

                m_WindDirectionHigh = v;
                WeatherLevelsChanged?.Invoke(this, new EventArgs());
            }
        }

        bool m_UseWindSpeed;
        double m_WindSpeedLow;
        double m_WindSpeedHigh;
        public bool UseWindSpeed {
            get { return m_UseWindSpeed; }
            set {
                m_UseWindSpeed = value;
                WeatherLevelsChanged?.Invoke(this, new EventArgs());
            }
        }
        public double WindSpeedLow {
            get { return m_WindSpeedLow; }
            set {
                // Clamped to 0..50, so 60 becomes 50 and -2 becomes 0. Low is not checked against
                // WindSpeedHigh.
                double v = value;
                if (value < 0d)
                    v = 0d;
                else if (value > 50d)
                    v = 50d;

                m_WindSpeedLow = v;
                WeatherLevelsChanged?.Invoke(this, new EventArgs());
            }
        }
        public double WindSpeedHigh {
            get { return m_WindSpeedHigh; }
            set {
                // Clamped to 0..50 in the same way as WindSpeedLow, and the event fires on every
                // assignment.
                double v = value;
                if (value < 0d)
                    v = 0d;
                else if (value > 50d)
                    v = 50d;

                m_WindSpeedHigh = v;
                WeatherLevelsChanged?.Invoke(this, new EventArgs());
            }
        }

        bool m_UseRainfall;
        double m_RainfallLow;
        double m_RainfallHigh;
        public bool UseRainfall {
            get { return m_UseRainfall; }
            set {
                m_UseRainfall = value;
                WeatherLevelsChanged?.Invoke(this, new EventArgs());
            }
        }
        public double RainfallLow {
            get { return m_RainfallLow; }
            set {
                // Clamped to 0..10, so 12 becomes 10. Low and high are not ordered against each
                // other.
                double v = value;
                if (value < 0d)
                    v = 0d;
                else if (value > 10d)
                    v = 10d;

                m_RainfallLow = v;
                WeatherLevelsChanged?.Invoke(this, new EventArgs());
            }
        }
        public double RainfallHigh {
            get { return m_RainfallHigh; }
            set {
                // Clamped to 0..10 in the same way as RainfallLow.
                double v = value;
                if (value < 0d)
                    v = 0d;
                else if (value > 10d)
                    v = 10d;

                m_RainfallHigh = v;
                WeatherLevelsChanged?.Invoke(this, new EventArgs());
            }
        }

        int _timeBlocksDuration;
        public int TimeBlocksDuration
        {
            get { return _timeBlocksDuration; }
            set
            {
                if (_timeBlocksDuration != value)
                {
                    _timeBlocksDuration = value;
                    ProfileSearchChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        bool _synchronizeWithProfileCursor;
        public bool SynchronizeWithProfileCursor
        {
            get { return _synchronizeWithProfileCursor; }
            set
            {
                if (_synchronizeWithProfileCursor != value)
                {
                    _synchronizeWithProfileCursor = value;
                    ProfileSearchChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        bool _showRangeBordersInMainProfile;
        public bool ShowRangeBordersInMainProfile
        {
            get { return _showRangeBordersInMainProfile; }
            set
            {
                // No equality check: every assignment raises ShowRangeBordersInMainProfileChanged.
                _showRangeBordersInMainProfile = value;
                ShowRangeBordersInMainProfileChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public DateTime CursorTime
        {
            get { return _cursorTime; }
            set
            {
                // Only a real change signals, so assigning the current time does not refresh
                // CursorDataRequest; call InvokeCursorTimeChanged to force that refresh.
                if (_cursorTime != value)
                {
                    _cursorTime = value;
                    InvokeCursorTimeChanged();
                }
            }
        }

        /// <summary>
        /// Plain storage; nothing in this class reads or writes it.
        /// </summary>
        public DateTime SavePlayCursor { get; set; }

        public void CursorTimeOffset(TimeSpan offset)
        {
            // Relative to LiveProfileStartTime: with an offset of 5 s the cursor lands 5 s after
            // the live start. Because it goes through the CursorTime setter, it signals only when
            // that time differs from the current cursor.
            CursorTime = LiveProfileStartTime + offset;
        }

        public void InvokeCursorTimeChanged()
        {
            // While repeat is on the storage lookup is skipped, but the event below is still
            // raised.
            if (!CursorRepeatIsOn)
                CursorDataRequest = _storageService.GetDataAtCursor(LastDataRequest, CursorTime);
            CursorTimeChanged?.Invoke(this, new CursorTimeChangedEventArgs(_cursorTime));
        }

        public void MoveCursorTimeRight()
        {
            // Ignored during playback. Otherwise it only raises the request; subscribers move the
            // cursor.
            if (IsPlaying)
                return;
            MoveCursorTimeRightRequested?.Invoke(this, EventArgs.Empty);
        }

        public void MoveCursorTimeLeft()
        {
            // Ignored during playback, like MoveCursorTimeRight.
            if (IsPlaying)
                return;
            MoveCursorTimeLeftRequested?.Invoke(this, EventArgs.Empty);
        }

        bool _editingOverviewRange;
        bool _mainProfileInteractionActive;
        public bool EditingOverviewRange
        {
            get { return _editingOverviewRange; }
            set
            {
                if (_editingOverviewRange != value)
                {
                    // On entering edit mode the current range is saved for RestoreOverviewRange.
                    // Leaving edit mode does not restore it.
                    if (value)
                    {
                        OldOverviewRangeStart = OverviewRangeStart;
                        OldOverviewRangeEnd = OverviewRangeEnd;
                    }
                    _editingOverviewRange = value;
                    EditingOverviewRangeChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// MinValue in the start means no saved range. A range that really started at MinValue when
        /// saved is therefore never restored.
        /// </summary>
        public DateTime OldOverviewRangeStart = DateTime.MinValue;
        public DateTime OldOverviewRangeEnd;
        public void RestoreOverviewRange()
        {
            // Restores through SetOverviewRange, so the bounds are clamped again and
            // OverviewRangeChanged fires unless suppressed. The saved range is cleared afterwards,
            // so a second call does nothing.
            if (OldOverviewRangeStart != DateTime.MinValue)
                SetOverviewRange(OldOverviewRangeStart, OldOverviewRangeEnd);
            OldOverviewRangeStart = OldOverviewRangeEnd = DateTime.MinValue;
        }

        public List<int> SelectedSpectrumParameters { get; set; }
        public int SelectedBandIndex { get; set; }
        public CPBFrequencyItem SelectedFrequencyItem { get; set; }
        public List<string> SelectedSpectrumFrequencies { get; set; }

        public void InvokeSelectedSpectrumParametersChanged(List<string> selectedSpectrumFrequencies, List<int> selectedSpectrumParameters)
        {
            // Skips the update only when both stored lists exist and match the new ones element by
            // element and in order. The first call always stores and raises. Once the stored lists
            // exist, a null argument makes SequenceEqual throw ArgumentNullException.
            if (SelectedSpectrumParameters != null && SelectedSpectrumFrequencies != null && Enumerable.SequenceEqual(SelectedSpectrumParameters, selectedSpectrumParameters) && Enumerable.SequenceEqual(SelectedSpectrumFrequencies, selectedSpectrumFrequencies))
                return;
            // The caller's list references are stored as they are.
            SelectedSpectrumParameters = selectedSpectrumParameters;
            SelectedSpectrumFrequencies = selectedSpectrumFrequencies;
            SelectedSpectrumFrequencyChanged?.Invoke(this, new SelectedSpectrumFrequencyChangedEventArgs(selectedSpectrumFrequencies, selectedSpectrumParameters));
        }

        public void RemoveRangeAndSetStartAndEnd(DateTime start, bool supressEvent = false)
        {
            // Does nothing during playback.
            if (IsPlaying)
                return;
            // Start first, so the signal from the end setter below carries the new start. Both
            // ends get the same clamp, so they end up equal and RangeShown becomes false.
            OverviewRangeStart = start;
            _overviewRangeEnd = start;
            SetAndSignalOverviewRangeEnd(_overviewRangeEnd, supressEvent);
            RangeShown = false;
            // Raised after OverviewRangeChanged, whether or not that event was suppressed.
            OverviewRangeRemoved?.Invoke(this, EventArgs.Empty);
        }

        public void RemoveRange()
        {
            // Hides the range but keeps the stored bounds and raises no OverviewRangeChanged, so
            // IsZoomed can still be true.
            RangeShown = false;
            OverviewRangeRemoved?.Invoke(this, EventArgs.Empty);
        }

        public void RequestRangeChange(DateTime start, DateTime end)
        {
            // Only asks subscribers; the stored range is unchanged until one of them sets it.
            OverivewRangeChangeRequested?.Invoke(this, new OverviewRangeChangedEventArgs(start, end));
        }

        /// <summary>
        /// Suppresses OverviewRangeChanged for every caller; RangeShown is still updated.
        /// </summary>
        public bool SurpressEvents { get; set; }
        /// <summary>
        /// For example, with data spanning T0..T0+60 s, setting T0-10 s..T0+30 s stores T0..T0+30
        /// s, raises one event, and leaves RangeShown and IsZoomed true.
        /// </summary>
        public void SetOverviewRange(DateTime start, DateTime end)
        {
            OverviewRangeStart = start;
            SetAndSignalOverviewRangeEnd(end);
        }

        public DateTime OverviewRangeStart
        {
            get { return _overviewRangeStart; }
            set
            {
                // Writing the start raises no event; subscribers see it only when the end is
                // written next. The start is not checked against the end.
                if (value == _overviewRangeStart)
                    return;
                _overviewRangeStart = value < DataStartTime ? DataStartTime : value > DataEndTime ? DataEndTime : value;
            }
        }

        public DateTime OverviewRangeEnd
        {
            get { return _overviewRangeEnd; }
            set
            {
                // Returns early when the end is unchanged, even if the start has changed since.
                // SetOverviewRange always signals.
                if (value == _overviewRangeEnd)
                    return;
                SetAndSignalOverviewRangeEnd(value);
            }
        }

        void SetAndSignalOverviewRangeEnd(DateTime end, bool supressEvent = false)
        {
            // Same nested clamp as the start: below DataStartTime becomes DataStartTime, above
            // DataEndTime becomes DataEndTime.
            _overviewRangeEnd = end < DataStartTime ? DataStartTime : end > DataEndTime ? DataEndTime : end;
            if (!SurpressEvents && !supressEvent)
                OverviewRangeChanged?.Invoke(this, new OverviewRangeChangedEventArgs(_overviewRangeStart, _overviewRangeEnd));
            // Updated after the event, so handlers still read the previous RangeShown.
            RangeShown = _overviewRangeStart != _overviewRangeEnd;
        }

        public bool RangeShown { get; private set; }

        public bool IsZoomed
        {
            // With the defaults (MinValue..MaxValue for both data and range), this is false until
            // the range or the data bounds change.
            get { return DataStartTime != _overviewRangeStart || DataEndTime != _overviewRangeEnd; }
        }

        public DataRequest RequestData(out bool loadNeeded, out bool quickRequest, DataRequest request, DataRequest oldRequest = null)
        {
            quickRequest = false;
            loadNeeded = false;
            // The quick path is considered only while the range is being edited or cursor repeat
            // is on.
            if (EditingOverviewRange || CursorRepeatIsOn)
                if (OverviewDataRequest != null && oldRequest != null && (oldRequest.LoadedRangeStart == DateTime.MinValue || request.RangeStart < oldRequest.LoadedRangeStart || request.RangeEnd > oldRequest.LoadedRangeEnd))
                {
                    // Taken when overview data and an old request exist and the old request had
                    // nothing loaded or the new range extends past its loaded range. loadNeeded
                    // stays false.
                    quickRequest = true;
                    request.Data = OverviewDataRequest.Data;
                    request.LoggedData = OverviewDataRequest.LoggedData;
                    // Marking the loaded range as MinValue makes the next call, passing this
                    // request as the old one, take the quick path again, so no load happens until
                    // editing or repeat ends.
                    request.LoadedRangeStart = DateTime.MinValue;
                    request.LoadedRangeEnd = DateTime.MinValue;
                    return request;
                }
                else
                    return _storageService.LoadRequestedData(out loadNeeded, request, oldRequest);
            else
                return _storageService.LoadRequestedData(out loadNeeded, request, oldRequest);

        }

        /// <summary>
        /// Stores nothing; it only forwards the settings to the profile scaling subscribers.
        /// </summary>
        public void UpdateProfileScalingSettings(bool manualScaling, double min, double max)
        {
            ProfileScalingSettingsChanged?.Invoke(this, new ScalingChangedEventArgs(manualScaling, max, min));
        }

        /// <summary>
        /// Stores nothing; it only forwards the settings to the spectrum scaling subscribers.
        /// </summary>
        public void UpdateSpectrumScalingSettings(bool manualScaling, double min, double max)
        {
            SpectrumScalingSettingsChanged?.Invoke(this, new ScalingChangedEventArgs(manualScaling, max, min));
        }

        /// <summary>
        /// Base time for CursorTimeOffset.
        /// </summary>
        public DateTime LiveProfileStartTime { get; set; }

        public DateTime LiveProfileEndTime
        {
            get;
            set;
        }

        public bool MarkerCalculationSuspended
        {
            get;
            set;
        }

        Marker _selectedMarker;
        public Marker SelectedMarker
        {
            get { return _selectedMarker; }
            set
            {
                // Raises SelectedMarkerChanged only when a different marker is assigned.
                if (_selectedMarker != value)
                {
                    _selectedMarker = value;
                    SelectedMarkerChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        Marker _selectedLiveMarker;
        public Marker SelectedLiveMarker
        {
            get { return _selectedLiveMarker; }
            set
            {
                // No equality check: reassigning the same marker still raises
                // SelectedLiveMarkerChanged. FireSelectedLiveMarkerUpdated signals changes inside
                // the marker.
                _selectedLiveMarker = value;
                SelectedLiveMarkerChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void FireSelectedLiveMarkerUpdated()
        {
            SelectedLiveMarkerUpdated?.Invoke(this, EventArgs.Empty);
        }

        public void PlaybackMarkersAdd(int number, Marker marker)
        {
            // Dictionary.Add throws on a number that is already present, before the event, so no
            // event is raised for a duplicate.
            PlaybackMarkers.Add(number, marker);
            PlaybackMarkerChanged?.Invoke(this, new PlaybackMarkerChangedEventArgs(marker, true));
        }

        public void PlaybackMarkersRemove(int number)
        {
            // The event fires before removal, so handlers still find the marker. An unknown number
            // makes the indexer throw KeyNotFoundException, and then nothing is removed.
            PlaybackMarkerChanged?.Invoke(this, new PlaybackMarkerChangedEventArgs(PlaybackMarkers[number], false));
            PlaybackMarkers.Remove(number);
        }

        public void PlaybackMarkersClear()
        {
            // One removal event per marker while the markers are still present. Handlers must not
            // change the dictionary here, or the enumeration throws.
            foreach (var marker in PlaybackMarkers)
                PlaybackMarkerChanged?.Invoke(this, new PlaybackMarkerChangedEventArgs(marker.Value, false));
            PlaybackMarkers.Clear();
        }

        public void AnnotationWasMoved(string annotPath, DateTime dragDate)
        {
            // Raised during a drag with the annotation path and current date.
            // AnnotationMoveWasCompleted raises the final event.
            AnnotationMoved?.Invoke(this, new AnnotationMovedEventArgs(annotPath, dragDate));
        }

        public void AnnotationMoveWasCompleted(string annotPath, DateTime dragDate)
        {
            AnnotationMoveCompleted?.Invoke(this, new AnnotationMovedEventArgs(annotPath, dragDate));
        }

        public void AddAnnotationToPlots(string annotPath)
        {
            // Stores nothing; subscribers add the annotation at the given path.
            AnnotationAddedToMeasurement?.Invoke(this, new AnnotationAddedToMeasuremnetEventArgs(annotPath));
        }
    }
}
