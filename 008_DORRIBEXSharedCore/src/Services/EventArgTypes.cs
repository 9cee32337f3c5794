/*
 * Payload classes that carry the arguments of change events: an overview time range, manual or
 * automatic scaling limits, a cursor time, a playback marker being added or removed, the selected
 * spectrum frequencies and parameters, and annotations being moved or added. Most types expose
 * get-only properties fixed by their constructor. The spectrum and annotation types instead expose
 * public fields that any subscriber can reassign.
 */
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Services
{
    public class OverviewRangeChangedEventArgs : EventArgs
    {
        public OverviewRangeChangedEventArgs(DateTime rangeStart, DateTime rangeEnd)
        {
            RangeStart = rangeStart;
            RangeEnd = rangeEnd;
        }
        public DateTime RangeStart { get; }
        public DateTime RangeEnd { get; }
    }

    public class ScalingChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The order is max before min, and they map to DBMax and DBMin, so passing them swapped
        /// silently inverts the limits.
        /// </summary>
        public ScalingChangedEventArgs(bool manualScaling, double max, double min)
        {
            ManualScaling = manualScaling;
            DBMax = max;
            DBMin = min;
        }

        public bool ManualScaling { get; }
        public double DBMax { get; }
        public double DBMin { get; }
    }

    public class CursorTimeChangedEventArgs : EventArgs
    {
        public CursorTimeChangedEventArgs(DateTime cursorTime)
        {
            CursorTime = cursorTime;
        }
        public DateTime CursorTime { get; }
    }

    public class PlaybackMarkerChangedEventArgs : EventArgs
    {
        public bool Add { get; }
        public Marker Marker { get; }

        /// <summary>
        /// With only a marker given, add defaults to false, so callers must pass true to signal
        /// that the marker is being added.
        /// </summary>
        public PlaybackMarkerChangedEventArgs(Marker marker, bool add = false)
        {
            Add = add;
            Marker = marker;
        }
    }

    public class SelectedSpectrumFrequencyChangedEventArgs : EventArgs
    {
        public List<string> SelectedSpectrumFrequencies;
        public List<int> SelectedSpectrumParameters;
        /// <summary>
        /// Both lists are stored by reference, so later changes to the caller's lists are visible
        /// to every subscriber holding these args.
        /// </summary>
        public SelectedSpectrumFrequencyChangedEventArgs(List<string> selectedSpectrumFrequencies, List<int> selectedSpectrumParameters)
        {
            SelectedSpectrumFrequencies = selectedSpectrumFrequencies;
            SelectedSpectrumParameters = selectedSpectrumParameters;
        }
    }

    public class AnnotationMovedEventArgs : EventArgs
    {
        public string AnnotPath;
        public DateTime DragDate;

        public AnnotationMovedEventArgs(string annotPath, DateTime dragDate)
        {
            AnnotPath = annotPath;
            DragDate = dragDate;
        }
    }

    public class AnnotationAddedToMeasuremnetEventArgs : EventArgs
    {
        public string AnnotPath;
        public AnnotationAddedToMeasuremnetEventArgs(string annotPath)
        {
            AnnotPath = annotPath;
        }
    }
}
