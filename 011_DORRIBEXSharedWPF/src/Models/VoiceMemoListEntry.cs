using MvvmCross.ViewModels;
using System;

namespace DORRIBEX.Shared.WPF.Models
{
    /// <summary>
    /// Bindable row for a recorded voice memo: name, times, file, selection and playback state.
    /// </summary>
    public class VoiceMemoListEntry : MvxNotifyPropertyChanged
    {
        bool _isSelected;

        string _filePath;

        bool _isCut = false;

        string _commentaryPrefix;
        DateTime _creationDate;
        DateTime _profileTime;
        int _measurementNumber;
        int _commentaryNumber;
        double _positionInSeconds;
        bool _isPlaying;
        string _additionalInformation;

        /// <summary>
        /// Does not re-check ProfileTime. HasProfileTime compares again on every read, so
        /// DisplayTime stays right if this is set later.
        /// </summary>
        public DateTime CreationDate { get => _creationDate; set { SetProperty(ref _creationDate, value, nameof(CreationDate)); RaisePropertyChanged(() => DisplayTime); } }

        /// <summary>
        /// Stores a profile-internal time for the voice memo. When set to date.time.min (0001-01-01 00:00:00), the time is not used and is set to CreationDate.
        /// This is to make sure the comparison is done on the time not including seconds, because if the time differs by a second it shouldn't count! Between
        /// profiles, there is quite often a hundreds of ms difference, not a whole second! If the time is identical up to seconds, the time usage will be disabled 
        /// and the CreationDate will be used. In the future we could also use the CreationDate's time for the profile date, but that seems a bit to much breakage
        /// risk in normal use cases, date times aside from that profile start time don't mean much as the RS can be set up wrong for recordings etc...
        /// </summary>
        public DateTime ProfileTime { get => _profileTime; set { SetProperty(ref _profileTime, TruncateToSeconds(value) == TruncateToSeconds(CreationDate) ? DateTime.MinValue : value); RaisePropertyChanged(() => HasProfileTime); RaisePropertyChanged(() => DisplayTime); } }

        /// <summary>
        /// This is true iff we have an explicit profile time and it is not simply the same as the CreationDate.
        /// </summary>
        public bool HasProfileTime => _profileTime != DateTime.MinValue && TruncateToSeconds(_profileTime) != TruncateToSeconds(_creationDate);

        /// <summary>
        /// Example: creation 10:00:00.300 and profile 10:00:00.900 share a second, so creation is
        /// shown. A profile of 10:00:01.100 is shown.
        /// </summary>
        public DateTime DisplayTime => HasProfileTime ? _profileTime : _creationDate;

        /// <summary>
        /// Drops the sub-second part: 12:30:45.678 becomes 12:30:45.000. MinValue is passed through
        /// unchanged.
        /// </summary>
        private static DateTime TruncateToSeconds(DateTime value) => value == DateTime.MinValue ? value : value.AddTicks(-(value.Ticks % TimeSpan.TicksPerSecond));

        public string CommentaryPrefix { get => _commentaryPrefix; set { SetProperty(ref _commentaryPrefix, value); RaisePropertyChanged(() => CommentaryName); } }

        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

        public string FilePath { get => _filePath; set => SetProperty(ref _filePath, value); }

        public bool IsCut { get => _isCut; set => SetProperty(ref _isCut, value); }

        public int MeasurementNumber { get => _measurementNumber; set => SetProperty(ref _measurementNumber, value); }

        public int CommentaryNumber { get => _commentaryNumber; set { SetProperty(ref _commentaryNumber, value); RaisePropertyChanged(() => CommentaryName); } }

        /// <summary>
        /// Example: prefix "Memo", number 3 gives "Memo 3". A null prefix leaves a leading space.
        /// </summary>
        public string CommentaryName => $"{CommentaryPrefix} {CommentaryNumber}";

        public double PositionInSeconds { get => _positionInSeconds; set => SetProperty(ref _positionInSeconds, value); }

        public bool IsPlaying { 
            get => _isPlaying;
            set
            {
                // SetProperty notifies only on change. Going through false lets a second play
                // request reach listeners as false then true.
                if (_isPlaying && value)
                    StopPlayer();
                SetProperty(ref _isPlaying, value);
            }
        }

        private void StopPlayer()
        {
            SetProperty(ref _isPlaying, false);
            RaisePropertyChanged(nameof(VoiceMemoListEntry));
        }

        public string AdditionalInformation { get => _additionalInformation; set => SetProperty(ref _additionalInformation, value); }
    }
}
