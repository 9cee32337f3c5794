/*
 * Backs the dialog that adds or edits a marker's time span and picks its marker.
 * InitializeParameters must run first: it fills both times from the marker or the plot cursor,
 * takes the allowed range from the plot's data span and builds the list from the marker service.
 * Each change to either time recomputes the duration text, whose precision follows the fast-data
 * flag. Choosing an entry writes its index to MarkerNumber and stores the marker in the service as
 * the last selection, and ClickActionCommand orders the times and sets DialogResult.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross.Localization;
using OxyPlot.Wpf;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.EnviroNoise.Enums;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public sealed class MarkerEditorDialogViewModel : BaseViewModel
    {
        private readonly IMarkerService _markerService;

        private readonly IHelpService _helpService;

        private readonly IPlotService _plotService;

        private IProjectService _projectService;

        /// <summary>
        /// Whether times keep milliseconds; set in InitializeParameters and read by UpdateDuration
        /// to choose the duration format.
        /// </summary>
        private bool _showFastData;

        #region Private property data

        private string _localizableString;

        private string _title;

        private bool? _dialogResult;

        private DateTime _startDateTime;

        private DateTime _endDateTime;

        private TimeSpan _duration;

        private string _durationText;

        private bool _showDate;

        private int _markerNumber;

        private DateTime _minimumDateTime;

        private DateTime _maximumDateTime;

        private ObservableCollection<MarkerCell> _dropdownMarkerItems;

        private MarkerCell _selectedMarkerItem;

        #endregion

        #region Ctor

        public MarkerEditorDialogViewModel(IMvxTextProvider textProvider, IProjectService projectService, IHelpService helpService, IPlotService plotService,
            IMarkerService markerService)
            : base(textProvider)
        {
            this._helpService = helpService;
            this._projectService = projectService;
            this._plotService = plotService;
            this._markerService = markerService;
            this.DropdownMarkerItems = new ObservableCollection<MarkerCell>();
        }
        #endregion

        public event EventHandler<EventArgs> ShowDateChanged; 
        public event EventHandler<EventArgs> SelectedMarkerItemChanged;

        #region Public properties

        public string LocalizableString { get => _localizableString; set => this.SetProperty(ref _localizableString, value); }

        public string Title
        {
            get { return this._title; }

            set
            {
                this.SetProperty(ref _title, value);
            }
        }

        public bool? DialogResult
        {
            get { return this._dialogResult; }

            set
            {
                this.SetProperty(ref _dialogResult, value);
            }
        }
        public DateTime StartDateTime
        {
            get { return this._startDateTime; }

            set
            {
                this.SetProperty(ref _startDateTime, value);
                // Runs on every set, even when the value is unchanged, so DurationText follows
                // each edit of either end.
                this.UpdateDuration();
            }
        }

        public DateTime EndDateTime
        {
            get { return this._endDateTime; }

            set
            {
                this.SetProperty(ref _endDateTime, value);
                this.UpdateDuration();
            }
        }

        public string DurationText
        {
            get { return this._durationText; }

            set
            {
                this.SetProperty(ref _durationText, value);
            }
        }

        public bool ShowDate
        {
            get { return this._showDate; }
            set => this.SetProperty(ref _showDate, value);
        }

        public int MarkerNumber
        {
            get => _markerNumber;
            set => this.SetProperty(ref _markerNumber, value);
        }

        public DateTime MinimumDateTime
        {
            get => _minimumDateTime;
            set => this.SetProperty(ref _minimumDateTime, value);
        }

        public DateTime MaximumDateTime
        {
            get => _maximumDateTime;
            set => this.SetProperty(ref _maximumDateTime, value);
        }

        public ObservableCollection<MarkerCell> DropdownMarkerItems
        {
            get => _dropdownMarkerItems;
        
            set => this.SetProperty(ref _dropdownMarkerItems, value);
        }

        public MarkerCell SelectedMarkerItem
        {
            get => _selectedMarkerItem;
        
            // Before storing the new item, copies its Index to MarkerNumber, raises
            // SelectedMarkerItemChanged and makes the service's marker with the same Name the last
            // selected one; the lookup is by Name, not Id.
            set 
            {
                this.MarkerNumber = value.Index;
                this.SelectedMarkerItemChanged.Invoke(this, null);
                this._markerService.LastSelectedMarker = this._markerService.Markers.First(x => x.Name == value.Name);
                this.SetProperty(ref _selectedMarkerItem, value);
            } 
        }

        #endregion

        /// <summary>
        /// Sets up the dialog for an existing marker, or for a new one when marker is null; a start
        /// or end of DateTime.MinValue is replaced by the plot's cursor time.
        /// </summary>
        public void InitializeParameters(DORRIBEX.Shared.Core.Models.Marker marker, DateTime startTime, DateTime endTime, bool showFastData)
        {
            startTime = startTime == DateTime.MinValue ? this._plotService.CursorTime : startTime;
            endTime = endTime == DateTime.MinValue ? this._plotService.CursorTime : endTime;

            // A marker of type User gets the AddMarker title and any other type gets EditMarker;
            // no marker also gets AddMarker.
            if (marker != null)
                Title = marker.MarkerType == DORRIBEX.Shared.Core.Models.BKMarkerType.User ? this["AddMarker"] : this["EditMarker"];
            else
                Title = this["AddMarker"];

            if (marker == null)
            {
                StartDateTime = startTime;
                // A new marker gets a non-zero span: equal start and end give an end 1 ms later in
                // fast mode or 1 s later otherwise, so 10:00:00 and 10:00:00 give 10:00:01.
                // Without fast data a distinct end is also moved 1 s later.
                if (showFastData)
                    EndDateTime = endTime == DateTime.MinValue || endTime == startTime ? startTime.AddMilliseconds(1) : endTime;
                else
                    EndDateTime = endTime == DateTime.MinValue || endTime == startTime ? startTime.AddSeconds(1) : endTime.AddSeconds(1);
            }
            else
            {
                StartDateTime = marker.StartTime;
                EndDateTime = marker.EndTime;
            }

            // Drops everything below whole seconds, or below whole milliseconds in fast mode, so
            // 10:00:00.750 becomes 10:00:00 without fast data; the rebuilt values have
            // DateTimeKind.Unspecified.
            StartDateTime = new DateTime(StartDateTime.Year, StartDateTime.Month, StartDateTime.Day, StartDateTime.Hour, StartDateTime.Minute, StartDateTime.Second, showFastData ? StartDateTime.Millisecond : 0);
            EndDateTime = new DateTime(EndDateTime.Year, EndDateTime.Month, EndDateTime.Day, EndDateTime.Hour, EndDateTime.Minute, EndDateTime.Second, showFastData ? EndDateTime.Millisecond : 0);

            this._showFastData = showFastData;
            // The setters above ran UpdateDuration with the previous mode, so it runs again now
            // that _showFastData is current.
            UpdateDuration();

            MinimumDateTime = this._plotService.DataStartTime;
            MaximumDateTime = this._plotService.DataEndTime;

            // Only day-of-month numbers are compared: 3 March and 4 March show the date, 3 March
            // and 3 April do not.
            ShowDate = MinimumDateTime.Day != MaximumDateTime.Day;
            ShowDateChanged?.Invoke(this, null);

            PopulateDropdownMenu();
        }

        #region Private Methods

        /// <summary>
        /// Duration is the absolute gap between the two times, so reversed times still give a
        /// positive value.
        /// </summary>
        private void UpdateDuration()
        {
            this._duration = EndDateTime < StartDateTime ? StartDateTime - EndDateTime : EndDateTime - StartDateTime;
            // Fast mode shows milliseconds, so 1.5 s gives 00 : 00 : 01 : 500; hh holds only the
            // hours part, leaving out whole days.
            if (this._showFastData)
                this.DurationText = this._duration.ToString("hh\\:mm\\:ss\\:fff").Replace(":", " : ");
            else
            {
                // Math.Round rounds halves to even by default, so 1.6 s shows as 00 : 00 : 02 and
                // 2.5 s as 00 : 00 : 02.
                this._duration = TimeSpan.FromSeconds(Math.Round(this._duration.TotalSeconds));
                this.DurationText = this._duration.ToString("hh\\:mm\\:ss").Replace(":", " : ");
            }
        }

        private void PopulateDropdownMenu()
        {
            var index = 0;
            DropdownMarkerItems.Clear();
            foreach (var marker in this._markerService.Markers)
            {
                var item = new MarkerCell()
                {
                    Name = marker.Name,
                    Id = marker.Id,
                    Index = index,
                    Color = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(marker.MarkerBrush.A,
                        marker.MarkerBrush.R, marker.MarkerBrush.G, marker.MarkerBrush.B))
                };

                DropdownMarkerItems.Add(item);

                index++;
            }

            // Clear and Add change the collection but not the property reference, so a change
            // notice for the property itself is raised here.
            this.RaisePropertyChanged("DropdownMarkerItems");

            if (DropdownMarkerItems.Count() > 0)
            {
                // With MarkerNumber -1 the service's last selected marker is used, defaulting to
                // its first marker, matched by Name and falling back to the first item; any other
                // value selects the item with that Index.
                if(MarkerNumber == -1)
                {
                    if(this._markerService.LastSelectedMarker == null)
                        this._markerService.LastSelectedMarker = this._markerService.Markers.First();
                    var item = DropdownMarkerItems.FirstOrDefault(x => x.Name == this._markerService.LastSelectedMarker.Name);
                    if(item == null)
                        SelectedMarkerItem = DropdownMarkerItems.First();
                    else
                        SelectedMarkerItem = item;
                }
                else
                    SelectedMarkerItem = DropdownMarkerItems.First(x => x.Index == MarkerNumber);
            }
        }
        #endregion

        #region Commands

        private ICommand _clickActionCommand;

        public ICommand ClickActionCommand
        {
            get
            {
                return this._clickActionCommand ?? (this._clickActionCommand = new MvvmCross.Commands.MvxCommand(() =>
                {
                    var diff = this.StartDateTime - this.EndDateTime;
                    // Swaps only when start is later than end by at least 0.5 s, since diff is
                    // positive in this branch. Example: 10:00:05 to 10:00:02 is swapped;
                    // 10:00:00.300 to 10:00:00.000 is kept.
                    if (this.StartDateTime > this.EndDateTime && !(diff.TotalSeconds < 0.5 && diff.TotalSeconds > -0.5))
                    {
                        var startTime = this.StartDateTime;
                        var endTime = this.EndDateTime;

                        this.StartDateTime = endTime;
                        this.EndDateTime = startTime;
                    }

                    this.DialogResult = true;
                }));
            }
        }
        #endregion
    }
}
