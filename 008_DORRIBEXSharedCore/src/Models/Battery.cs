/*
 * Bindable battery state: each setter goes through MvvmCross SetProperty, which stores the value
 * and raises PropertyChanged when it differs, so views bound to an instance refresh as values are
 * set.
 */
using MvvmCross.ViewModels;
using Newtonsoft.Json;

namespace DORRIBEX.Shared.Core.Models
{
    public class Battery : MvxNotifyPropertyChanged
    {
        private int _charged;

        public int Charged
        {
            get => _charged;
            set => SetProperty(ref _charged, value);
        }

        private int _maxCurrent;

        public int MaxCurrent
        {
            get => _maxCurrent;
            set => SetProperty(ref _maxCurrent, value);
        }

        private int _timeRemaining;

        public int TimeRemaining
        {
            get => _timeRemaining;
            set => SetProperty(ref _timeRemaining, value);
        }

        private string _hourAbbreviation;

        /// <summary>
        /// HourAbbreviation and BatteryText are left out of JSON in both directions, so after
        /// deserialisation they stay null until set locally.
        /// </summary>
        [JsonIgnore]
        public string HourAbbreviation
        {
            get => _hourAbbreviation;
            set => SetProperty(ref _hourAbbreviation, value);
        }

        private string _batteryText;

        [JsonIgnore]
        public string BatteryText
        {
            get => _batteryText;
            set => SetProperty(ref _batteryText, value);
        }

    }
}
