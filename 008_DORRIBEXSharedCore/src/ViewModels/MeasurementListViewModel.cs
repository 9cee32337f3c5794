
/*
 * A view model holding a bindable list of measurement entries for a list screen.
 */
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;

using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;

using static DORRIBEX.Shared.Core.Services.WebXi.Configuration.DORRIBEXConfigurationItem;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class MeasurementListViewModel : BaseViewModel
    {
        /// <summary>
        /// The list is get-only and created once, so views bind to one instance for the view
        /// model's life.
        /// </summary>
        public MvxObservableCollection<MeasurementData> MeasurementCollection { get; } =
            new MvxObservableCollection<MeasurementData>();


        public MeasurementListViewModel(IMvxTextProvider textProvider) : base(textProvider)
        {
           // The constructor's call adds nothing here, so the collection starts empty.
           this. PopulateDummyData();

        }



        private void PopulateDummyData()
        {
        }
    }
}
