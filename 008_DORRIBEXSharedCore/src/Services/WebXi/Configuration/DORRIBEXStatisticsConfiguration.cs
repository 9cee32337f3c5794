/*
 * Holds the BB and CPB statistics basis and five percentile settings as integer parameters.
 * Reassigning a property raises no change notification.
 */
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.Core.Services.WebXi.Configuration
{
    public class DORRIBEXStatisticsConfiguration : MvxNotifyPropertyChanged
    {
        public DORRIBEXIntParameter BBStatisticsBasedOn { get; set; }
        public DORRIBEXIntParameter CPBStatisticsBasedOn { get; set; }
        public DORRIBEXIntParameter StatisticsPercentile1 { get; set; }
        public DORRIBEXIntParameter StatisticsPercentile2 { get; set; }
        public DORRIBEXIntParameter StatisticsPercentile3 { get; set; }
        public DORRIBEXIntParameter StatisticsPercentile4 { get; set; }
        public DORRIBEXIntParameter StatisticsPercentile5 { get; set; }
    }
}
