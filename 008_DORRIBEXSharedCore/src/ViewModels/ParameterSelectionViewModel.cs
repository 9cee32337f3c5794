/*
 * Lets the user pick a broadband parameter for one instrument, grouped by weighting, and reports
 * the choice through the messenger. Prepare stores the preselected parameter, instrument and
 * master id. Initialize builds the weighting tabs and the Instrument/Marker rows, then fills
 * BBParameters for the chosen weighting. Opening a sub-page subscribes to its result message and
 * updates a row. ViewAppeared rebuilds the list for the possibly changed instrument. The view
 * closes through BBChosen, or through ViewDisappearing, which publishes a message with a null
 * parameter; the _selectionDone flag decides which one publishes.
 */
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.EnviroNoise.Messages;
using DORRIBEX.Shared.Core.EnviroNoise.ViewModels;
using PRIROLOR.Platform.Data.Peltavel;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class ParameterSelectionViewModel : BaseViewModel<ParameterSelectionViewModelPrepareData>
    {
        private readonly IMvxMessenger _messenger;
        private readonly IMvxNavigationService _navigationService;
        private IDisposable _markerChangedSubscription;
        private readonly MvxObservableCollection<ParameterConfiguration> _bbParameters = new();
        private bool _showNoneOption;
        private readonly IParameterSelectionService _paraService;
        /// <summary>
        /// Holds the instrument string as passed in. Every comparison with
        /// ParameterConfiguration.Instrument or _masterId goes through
        /// InstrumentIdentification.SerialFromSerialAndNickName first.
        /// </summary>
        private string _selectedInstrument = string.Empty;
        private string _selectedParameter = string.Empty;
        private List<ParameterConfiguration> _paramterConfigurations = [];
        private string _masterId = string.Empty;
        private bool _hideMarker;
        private bool _hideInstrument;
        /// <summary>
        /// Set when the view is left through BBChosen or through a sub-page, so ViewDisappearing
        /// does not publish a second message. ViewAppearing resets it.
        /// </summary>
        private bool _selectionDone;

        public override string Name => GetText("ParameterSelection");

        public MvxObservableCollection<ParameterConfiguration> BBParameters => _bbParameters;

        public string SelectedBB { get; set; }

        public string InformationText { get; }

        public List<WeightingValue> Weightings { get; set; } = [];

        public MvxObservableCollection<Marker> Marker { get; } = [];

        public bool HideMarker
        {
            // The marker row is hidden when the caller asked for it, or when the current
            // instrument differs from the master id. For example, master "X" and instrument serial
            // "Y" gives true even if _hideMarker is false. It is recomputed on every read, so
            // OnInstrumentChanged must raise the change itself.
            get => _hideMarker || InstrumentIdentification.SerialFromSerialAndNickName(_selectedInstrument) != _masterId;
            set => SetProperty(ref _hideMarker, value);
        }

        public bool HideInstrument
        {
            get => _hideInstrument;
            set => SetProperty(ref _hideInstrument, value);
        }

        public IMultiWebXiService WebXIService { get; }

        public ParameterSelectionViewModel(
            IMvxTextProvider textProvider,
            IProjectService projectService,
            IParameterSelectionService paraService,
            IMvxMessenger messenger,
            IMvxNavigationService navigationService,
            IMultiWebXiService webXIService
        )
            : base(textProvider)
        {
            _paraService = paraService;
            _messenger = messenger;
            _navigationService = navigationService;
            WebXIService = webXIService;

            if (projectService == null)
                return;

            // This list is replaced in Initialize by the service's configurations, so it only
            // matters if Initialize is not called.
            if (projectService?.CurrentProject?.CurrentMeasurement?.BroadbandBuffer != null)
                _paramterConfigurations = projectService.CurrentProject.CurrentMeasurement.BroadbandBuffer.Keys.ToList();

            // When projectService is null, the early return skips this line and InformationText
            // stays null.
            InformationText = GetText("ParaInfoText");
        }

        public override void Prepare(ParameterSelectionViewModelPrepareData parameter)
        {
            if (parameter != null)
            {
                _selectedParameter = parameter.SelectedParameter;
                _showNoneOption = parameter.ShowNoneOption;
                _masterId = parameter.MasterId;
                _selectedInstrument = parameter.SelectedInstrument;
                HideMarker = parameter.HideMarker;
                HideInstrument = parameter.HideInstrument;
            }
        }

        public override Task Initialize()
        {
            // The service's list is copied, so the sort below does not reorder the shared list.
            _paramterConfigurations = _paraService.Configurations.ToList();
            _paramterConfigurations.Sort(new ParameterConfigurationSorter());

            // An exception while adding weightings is swallowed. Weightings keeps whatever was
            // added before the failure, and initialization continues with that partial list.
            try
            {
                // There is one tab per distinct weighting that is not None, plus one Weather tab
                // if any configuration is a weather function.
                Weightings.Clear();

                foreach (ParameterConfiguration item in _paramterConfigurations)
                    AddItemToWeighting(item);
            }
            catch (Exception)
            {
            }


            // With no weightings, no parameter list or Marker rows are built. ViewAppeared then
            // also skips its refresh, because no weighting is selected.
            if (Weightings.Count == 0)
                return base.Initialize();

            // The sort puts Weather last, so Weightings.First() below is always a real weighting
            // when one exists.
            Weightings.Sort(new WeightingsComparer());
            
            // The preselected parameter must match both name and instrument serial. A name found
            // only on another instrument counts as not found.
            ParameterConfiguration selected = _paramterConfigurations.FirstOrDefault(p => p.Name == _selectedParameter && p.Instrument == InstrumentIdentification.SerialFromSerialAndNickName(_selectedInstrument));
            if (selected == null || selected.Name == "AllParameters")
                ChangedWeighting(Weightings.First().Value);
            else
            {
                // Picks the start tab. A weather parameter opens the Weather tab. A parameter
                // whose weighting has a tab opens that tab. Anything else, such as a None-weighted
                // non-weather parameter, falls back to the first tab.
                ChangedWeighting(GeneralHelper.IsWeatherParameter(selected) ? GetText("Weather") : Weightings.Any(w => w.Value == selected.Weighting.ToString()) ? selected.Weighting.ToString() : Weightings.First().Value);
            }

            // This stays null when the preselected parameter is not in the list that
            // ChangedWeighting just built.
            SelectedBB = _bbParameters.FirstOrDefault(p => p.Name == _selectedParameter && p.Instrument == InstrumentIdentification.SerialFromSerialAndNickName(_selectedInstrument))?.Name;

            Marker.Clear();
            // Rows are identified later only by their localized Header text, so lookups depend on
            // these exact headers.
            if (!HideInstrument)
                Marker.Add(new Marker { Header = GetText("Instrument"), Name = _selectedInstrument, MarkerBrush = System.Drawing.Color.Transparent });
            if (_paraService.SelectedMarker != null)
            {
                Marker.Add(new Marker
                {
                    Header = GetText("Marker"),
                    Name = _paraService.SelectedMarker.Name,
                    MarkerBrush = _paraService.SelectedMarker.Name == GetText("None") ? System.Drawing.Color.White : _paraService.SelectedMarker.MarkerBrush
                });
            }



            return base.Initialize();
        }


        private void AddItemToWeighting(ParameterConfiguration item)
        {
            // Adds a tab only for a weighting value that is new and not None.
            if (!Weightings.Any(w => item.Weighting.ToString() == w.Value) && item.Weighting != AcousticalWeightingType.None)
                Weightings.Add(new WeightingValue { Value = item.Weighting.ToString(), Selected = false });

            if (item.FunctionType == FunctionType.WeatherConditions && Weightings.All(w => w.Value != GetText("Weather")))
                Weightings.Add(new WeightingValue { Value = GetText("Weather"), Selected = false, IsWeather = true});
        }

        public ICommand WeightingChangedCommand => _weightingChangedCommand 
            ?? (_weightingChangedCommand = new MvxCommand<string>(ChangedWeighting));

        MvxCommand<string> _weightingChangedCommand;

        private void ChangedWeighting(string newWeighting)
        {
            // Only the first space-separated token is compared, so an argument "X Y" selects the
            // tab whose Value is "X". An empty or all-space argument is used unchanged.
            string[] weightingSplitted = newWeighting.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (weightingSplitted.Length > 0)
                newWeighting = weightingSplitted[0];

            foreach (WeightingValue selectableWeighting in Weightings)
            {
                if (selectableWeighting.Value.Equals(newWeighting))
                    selectableWeighting.Selected = true;
                else
                    selectableWeighting.Selected = false;
            }

            List<ParameterConfiguration> items = [];
            // Only configurations of the currently selected instrument are listed. Changing the
            // instrument and calling this again rebuilds the list.
            IEnumerable<ParameterConfiguration> paras = _paramterConfigurations.Where(x => x.Instrument == InstrumentIdentification.SerialFromSerialAndNickName(_selectedInstrument));
            foreach (var item in paras)
            {
                // A configuration is kept if its weighting matches the tab, if the Weather tab is
                // active and it is a weather function, or if it is the AllParameters entry,
                // whatever its weighting.
                if (item.Weighting.ToString() == newWeighting || newWeighting == GetText("Weather") && item.FunctionType == FunctionType.WeatherConditions || item.Name == "AllParameters")
                {
                    // A configuration is dropped if its weighting is not None and has no tab.
                    if (!Weightings.Any(w => item.Weighting.ToString() == w.Value) && item.Weighting != AcousticalWeightingType.None)
                    {
                        continue;
                    }


                    // Duplicates are detected with List.Contains, so equality follows
                    // ParameterConfiguration's Equals.
                    if (items.Contains(item))
                    {
                        continue;
                    }

                    items.Add(item);
                }
            }

            // The synthetic "None" entry is always appended last and carries the current
            // instrument serial, so it survives the name/instrument lookups.
            if (_showNoneOption)
                items.Add(new ParameterConfiguration { Name = "None", LocalName = GetText("None"), Instrument = InstrumentIdentification.SerialFromSerialAndNickName(_selectedInstrument) });

            // The contents are replaced in place, so the bound observable collection instance
            // stays the same.
            _bbParameters.Clear();
            _bbParameters.AddRange(items);
        }

        public ICommand BBChosenCommand => _bbChosenCommand 
            ?? (_bbChosenCommand = new MvxCommand<string>(BBChosen));
        MvxCommand<string> _bbChosenCommand;


        private void BBChosen(string parameter)
        {
            // The lookup is by name only. An unknown or null name publishes a null parameter but
            // still sends the current marker and instrument.
            ParameterConfiguration chosenParameter = _bbParameters.FirstOrDefault(bb => bb.Name == parameter);

            _messenger.Publish(
                new ParameterSelectionMessage(
                    this,
                    chosenParameter?.Name,
                    Marker.FirstOrDefault(x => x.Header == GetText("Marker")),
                    Marker.FirstOrDefault(x => x.Header == GetText("Instrument"))?.Name
                    ));

            // Set before Close so ViewDisappearing does not publish a second message.
            _selectionDone = true;

            _navigationService.Close(this);
        }

        public MvxCommand<Marker> SelectMarkerCommand => _selectMarkerCommand 
            ?? (_selectMarkerCommand = new MvxCommand<Marker>(NavigateToMarkerSelection));
        MvxCommand<Marker> _selectMarkerCommand;


        private void NavigateToMarkerSelection(Marker selected)
        {
            // Leaving for a sub-page must not publish the cancel message from ViewDisappearing.
            _selectionDone = true;
            // The previous subscription is disposed first, so at most one result handler is active
            // at a time.
            _markerChangedSubscription?.Dispose();
            if (selected.Header == GetText("Instrument"))
            {
                // The current value is handed over through a static property before navigating.
                SelectParameterInstrumentViewModel.SelectedParameter = _selectedInstrument;
                _markerChangedSubscription = _messenger.Subscribe<InstrumentSelectedMessage>(OnInstrumentChanged);
                _navigationService.Navigate<SelectParameterInstrumentViewModel>();
            }
            else
            {
                // If there is no Marker row, nothing is subscribed and nothing opens.
                Marker marker = Marker.FirstOrDefault(x => x.Header == GetText("Marker"));
                if (marker == null)
                    return;
                
                SelectMarkerViewModel.SelectedParameter = marker.Name;
                _markerChangedSubscription = _messenger.Subscribe<MarkerSelectionMessage>(OnMarkerChanged);

                _navigationService.Navigate<SelectMarkerViewModel>();
            }
        }

        private void OnInstrumentChanged(InstrumentSelectedMessage instrumentMessage)
        {
            Marker marker = Marker.FirstOrDefault(x => x.Header == GetText("Instrument"));
            if (marker == null)
                return;
            // Both the row and the field are updated. The field drives HideMarker and the list
            // filter that ViewAppeared rebuilds on return.
            marker.Name = instrumentMessage.Instrument;
            _selectedInstrument = instrumentMessage.Instrument;
            RaisePropertyChanged(nameof(HideMarker));
        }

        private void OnMarkerChanged(MarkerSelectionMessage markerMessage)
        {
            Marker marker = Marker.FirstOrDefault(x => x.Header == GetText("Marker"));
            if (marker == null)
                return;

            // The row is replaced instead of edited. Setting the Header keeps later lookups by
            // header working, and the new row ends up last in the collection.
            Marker.Remove(marker);
            markerMessage.Marker.Header = GetText("Marker");
            Marker.Add(markerMessage.Marker);
        }

        public ICommand DoneCommand => _doneCommand 
            ?? (_doneCommand = new MvxCommand(() => BBChosen(SelectedBB)));
        MvxCommand _doneCommand;

        /// <summary>
        /// Refreshes the list on return from a sub-page, since the instrument may have changed.
        /// Skips the refresh if no weighting is selected, which is the case when Weightings is empty.
        /// </summary>
        public override void ViewAppeared()
        {
            WeightingValue selectedWeighting = Weightings.FirstOrDefault(x => x.Selected);
            if (selectedWeighting == null)
            {
                base.ViewAppeared();
                return;
            }
            ChangedWeighting(selectedWeighting.Value);

            // The original parameter is kept if it exists for the current instrument. Otherwise
            // the first entry with the selected weighting value is used. If neither exists,
            // SelectedBB becomes null.
            string BBchosenParameter = _bbParameters.FirstOrDefault(para => para.Name == _selectedParameter && para.Instrument == InstrumentIdentification.SerialFromSerialAndNickName(_selectedInstrument))?.Name;
            BBchosenParameter ??= _bbParameters.FirstOrDefault(x => x.Weighting.ToString() == selectedWeighting.Value)?.Name;

            SelectedBB = BBchosenParameter;
            // SelectedBB is an auto-property with no notification, so the view is told about the
            // change explicitly.
            RaisePropertyChanged(nameof(SelectedBB));
            base.ViewAppeared();
        }

        public override void ViewAppearing()
        {
            // Re-arms the cancel message each time the view appears, including on return from a
            // sub-page.
            _selectionDone = false;
            base.ViewAppearing();
        }


        public override void ViewDisappearing()
        {
            // When the view closes without a choice, a message with a null parameter is still
            // published, so listeners receive the current marker and instrument.
            if (!_selectionDone)
                _messenger.Publish(new ParameterSelectionMessage(this, null, Marker.FirstOrDefault(x => x.Header == GetText("Marker")), Marker.FirstOrDefault(x => x.Header == GetText("Instrument"))?.Name));
            
            base.ViewDisappearing();
        }
    }

    /// <summary>
    /// One weighting tab. Only Selected raises change notification, so Value and IsWeather should
    /// be set before the tab is bound.
    /// </summary>
    public class WeightingValue : MvxNotifyPropertyChanged
    {
        bool _selected;
        public string Value { get; set; }

        public bool Selected
        {
            get => _selected;
            set => SetProperty(ref _selected, value);
        }

        public bool IsWeather { get; set; }
    }
}
