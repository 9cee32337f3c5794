/*
 * Shows one configuration group split across up to three pages, each backed by its own
 * GroupedDorribexConfigurationItem child view model. Prepare stores the group, device type and
 * setup mode. Initialize then builds the three children from the container, prepares them with the
 * same group name and a page number, and starts their initialization without awaiting it.
 * ViewAppeared and ViewDisappeared subscribe and unsubscribe the children's events, so Initialize
 * must have run before the view appears. Title and the exit command are read from the stored
 * group.
 */
namespace DORRIBEX.Shared.Core.ViewModels.Configuration
{
    using DORRIBEX.Shared.Core.Services.WebXi;
    using System.Threading.Tasks;
    using System.Windows.Input;
    using MvvmCross;
    using MvvmCross.Commands;
    using MvvmCross.Localization;
    using MvvmCross.ViewModels;
    using Services.WebXi.Configuration;
    using DORRIBEX.Shared.Core.Models;

    /// <summary>
    /// Navigation parameter carrying the group to show and the device type that decides whether a
    /// third page gets a number.
    /// </summary>
    public class BroadbandParameterSelectionViewModelPrepareData
    {
        public DORRIBEXConfigurationGroup Group { get; set; }
        public string DeviceType { get; set; }
        public SetupMode SetupMode { get; set; }
    }

    public class BroadbandParameterSelectionViewModel : BaseViewModel<BroadbandParameterSelectionViewModelPrepareData>
    {
        private DORRIBEXConfigurationGroup _allGroups;
        private string _deviceType;
        private SetupMode _setupMode;
        public IMultiWebXiService WebXIService;
        /// <summary>
        /// Set in Initialize, and true only when the device type equals "2255" ordinally.
        /// </summary>
        public bool HasThreeWeights;

        public BroadbandParameterSelectionViewModel(IMvxTextProvider textProvider, IMultiWebXiService webXIService) : base(textProvider)
        {
            WebXIService = webXIService;
        }

        public override Task Initialize()
        {
            // CompareOrdinal accepts a null device type and returns a nonzero result for it, so a
            // null type leaves HasThreeWeights false instead of throwing.
            HasThreeWeights = string.CompareOrdinal(_deviceType, "2255") == 0;

            Group1ViewModel = Mvx.IoCProvider.IoCConstruct<GroupedDorribexConfigurationItem>();
            Group1ViewModel.Prepare(new GroupedDorribexConfigurationItemPrepareData { Name = _allGroups.GroupName, GroupNumber = 1, HasParent = true });
            // The child's Initialize task is discarded, so the children may still be loading when
            // this method returns.
            _ = ((MvxViewModel)Group1ViewModel).Initialize();

            Group2ViewModel = Mvx.IoCProvider.IoCConstruct<GroupedDorribexConfigurationItem>();
            Group2ViewModel.Prepare(new GroupedDorribexConfigurationItemPrepareData { Name = _allGroups.GroupName, GroupNumber = 2, HasParent = true });
            _ = ((MvxViewModel)Group2ViewModel).Initialize();

            Group3ViewModel = Mvx.IoCProvider.IoCConstruct<GroupedDorribexConfigurationItem>();
            // The third child is always created, but it gets group number 0 unless the device has
            // three weights, e.g. device type "2255" gives 3 and any other type gives 0.
            Group3ViewModel.Prepare(new GroupedDorribexConfigurationItemPrepareData { Name = _allGroups.GroupName, GroupNumber = HasThreeWeights ? 3 : 0, HasParent = true});
            _ = ((MvxViewModel)Group3ViewModel).Initialize();

            return base.Initialize();
        }

        /// <summary>
        /// Must receive a non-null parameter with a Group before Initialize runs, because
        /// Initialize, Title and ExitConfigurationCommand all read from _allGroups.
        /// </summary>
        public override void Prepare(BroadbandParameterSelectionViewModelPrepareData parameter)
        {
            if (parameter is not null)
            {
                _allGroups = parameter.Group;
                _deviceType = parameter.DeviceType;
                _setupMode = parameter.SetupMode;
            }
        }

        public ICommand ExitConfigurationCommand => _allGroups.ExitConfigurationCommand;
        public GroupedDorribexConfigurationItem Group1ViewModel { get; set; }
        public GroupedDorribexConfigurationItem Group2ViewModel { get; set; }
        public GroupedDorribexConfigurationItem Group3ViewModel { get; set; }

        public string Title => _allGroups.GroupName;
        public string Page1Title => "1";
        public string Page2Title => "2";
        public string Page3Title => "3";

        /// <summary>
        /// Handlers are attached each time the view appears and detached in ViewDisappeared, so the
        /// children react to events only while the view is visible.
        /// </summary>
        public override void ViewAppeared()
        {
            Group1ViewModel.SubscribeEvents();
            Group2ViewModel.SubscribeEvents();
            Group3ViewModel.SubscribeEvents();
            base.ViewAppeared();
        }

        public override void ViewDisappeared()
        {
            Group1ViewModel.UnsubscribeEvents();
            Group2ViewModel.UnsubscribeEvents();
            Group3ViewModel.UnsubscribeEvents();
            base.ViewDisappeared();
        }
    }
}
