/*
 * Represents one note row with change-notifying properties for text, selection, editing, cut and
 * read-only state. A profile time is kept only when it differs from the creation date at
 * whole-second resolution. Otherwise it is stored as DateTime.MinValue, and DisplayTime falls back
 * to the creation date.
 */
using MvvmCross.ViewModels;
using System;

namespace DORRIBEX.Shared.WPF.Models
{
    public class NoteListEntry : MvxNotifyPropertyChanged
    {
        private DateTime _creationDate;
        public DateTime CreationDate
        {
            get => _creationDate;
            set
            {
                SetProperty(ref _creationDate, value);
                // DisplayTime depends on the creation date, so bindings to it are told to refresh
                // too.
                RaisePropertyChanged(nameof(DisplayTime));
            }
        }

        private DateTime _profileTime;
        public DateTime ProfileTime
        {
            get => _profileTime;
            set
            {
                // Compares against the current CreationDate, so set CreationDate first; e.g.
                // creation 10:00:00.4 and profile 10:00:00.9 both truncate to 10:00:00, so
                // MinValue is stored.
                var normalized = TruncateToSeconds(value) == TruncateToSeconds(CreationDate) ? DateTime.MinValue : value;
                SetProperty(ref _profileTime, normalized);
                RaisePropertyChanged(nameof(HasProfileTime));
                RaisePropertyChanged(nameof(DisplayTime));
            }
        }

        /// <summary>
        /// Subtracting the tick remainder drops the fractional second, e.g. 12:30:05.75 becomes
        /// 12:30:05; MinValue is returned as is.
        /// </summary>
        private static DateTime TruncateToSeconds(DateTime value) =>
            value == DateTime.MinValue ? value : value.AddTicks(-(value.Ticks % TimeSpan.TicksPerSecond));

        /// <summary>
        /// Rechecks against the current creation date, so a later CreationDate change can still
        /// hide a stored profile time.
        /// </summary>
        public bool HasProfileTime => _profileTime != DateTime.MinValue && TruncateToSeconds(_profileTime) != TruncateToSeconds(_creationDate);
        public DateTime DisplayTime => HasProfileTime ? _profileTime : _creationDate;

        private string _note;
        public string Note { get => _note; set => SetProperty(ref _note, value); }

        private bool _isSelected;
        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

        private bool _isEditing;
        public bool IsEditing { get => _isEditing; set => SetProperty(ref _isEditing, value); }

        private bool _hasChanged;
        public bool HasChanged { get => _hasChanged; set => SetProperty(ref _hasChanged, value); }

        private string _filePath;
        public string FilePath { get => _filePath; set => SetProperty(ref _filePath, value); }

        private bool _isCut;
        public bool IsCut { get => _isCut; set => SetProperty(ref _isCut, value); }

        /// <summary>
        /// New entries start read-only.
        /// </summary>
        private bool _isReadonly = true;
        public bool IsReadonly { get => _isReadonly; set => SetProperty(ref _isReadonly, value); }

        private string _additionalInformation;
        public string AdditionalInformation { get => _additionalInformation; set => SetProperty(ref _additionalInformation, value); }
    }
}
