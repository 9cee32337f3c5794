/*
 * Lets the user edit one number and returns it through the messenger instead of a navigation
 * result. Prepare copies the incoming fields. SaveValueAndNavigateBack publishes a
 * CustomPercentileMessage and then closes the view model. NavigateBack closes without publishing.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.ViewModels;
using System;

namespace DORRIBEX.Shared.Core.EnviroNoise.ViewModels
{
	public class SetCustomPercentileViewModelPrepareData
    {
        public double Percentile { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Only the exact, case-sensitive string "Percentile" causes clamping on save; this
        /// "Number" default leaves the value unclamped.
        /// </summary>
        public string Type { get; set; } = "Number";
    }
	public class SetCustomPercentileViewModel : BaseViewModel<SetCustomPercentileViewModelPrepareData>
    {
        private readonly IMvxNavigationService _navigationService;
		private readonly IMvxMessenger _messenger;

        public string Type { get; set; }

		private double _percentile;
        public double Percentile
        {
            get => _percentile;
            set => SetProperty(ref _percentile, value);
        }

        public SetCustomPercentileViewModel(IMvxTextProvider textProvider, IMvxMessenger messenger, 
            IMvxNavigationService navigationService) : base(textProvider)
        {
            _navigationService = navigationService;
			_messenger = messenger;
        }

        public override void Prepare(SetCustomPercentileViewModelPrepareData parameter)
        {
            // With a null parameter nothing is copied, so Type stays null and saving publishes the
            // value without clamping.
            if (parameter != null)
            {
                Percentile = parameter.Percentile;
                Name = parameter.Name;
                Description = parameter.Description;
                Type = parameter.Type;
            }
        }

        public void SaveValueAndNavigateBack()
        {
			// For the Percentile type the value is clamped to 0..100 before publishing, e.g. 120
			// becomes 100 and -5 becomes 0.
			if(Type == "Percentile")
				_messenger.Publish(new CustomPercentileMessage(this, Percentile > 100 ? 100 : Percentile < 0 ? 0 : Percentile, Type));
			else
				_messenger.Publish(new CustomPercentileMessage(this, Percentile, Type));

			// The close comes after the publish.
			_navigationService.Close(this);
        }

		public void NavigateBack()
		{
			_navigationService.Close(this);
		}

		private string _description;
        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }
    }
}
