/*
 * Presents one configuration group as three pages, each a child GroupedDorribexConfigurationItem
 * with the sub-name BB, CPB or CPB2. The MvvmCross lifecycle runs Prepare before Initialize, and
 * Initialize depends on the group and setup mode that Prepare stores. ViewAppeared and
 * ViewDisappeared forward event subscription to all three children, so their events are handled
 * only while this view is visible.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DORRIBEX.Shared.Core.ViewModels.Configuration
{
    public class FastLoggingParameterSelectionViewModelPrepareData
    {
        public DORRIBEXConfigurationGroup Group { get; set; }
        public SetupMode SetupMode { get; set; }
    }

    public class FastLoggingParameterSelectionViewModel : BaseViewModel<FastLoggingParameterSelectionViewModelPrepareData>
    {
        #region Data..

        private DORRIBEXConfigurationGroup _allGroups;
        private SetupMode _setupMode;

        public IMultiWebXiService WebXIService;

        /// <summary>
        /// HasCPB is always set true in Initialize, and HasCPB2 is set true only in SLM setup mode.
        /// </summary>
        public bool HasCPB;
        public bool HasCPB2;
        #endregion
        #region Properties


        #endregion
        #region Constructor / Destructor

        public FastLoggingParameterSelectionViewModel(IMvxTextProvider textProvider, IMultiWebXiService webXIService) : base(textProvider)
        {
            WebXIService = webXIService;
        }
        #endregion
        #region Overrides

        public override Task Initialize()
        {
            HasCPB = true;
            HasCPB2 = _setupMode == SetupMode.SLM;

            // Add a set of Parameters for the Broadband
            Group1ViewModel = Mvx.IoCProvider.IoCConstruct<GroupedDorribexConfigurationItem>();
            // Each child receives the same group name and setup mode, differing only by sub-name.
            // HasParent is set true, and each child is prepared and initialized before this view
            // model's own Initialize completes.
            Group1ViewModel.Prepare(new GroupedDorribexConfigurationItemPrepareData() { Name = _allGroups.GroupName, SubName = "BB", HasParent = true, SetupMode = _setupMode });
            Group1ViewModel.Initialize();

            // Add a set of Parameters for ThirdOctaveBank
            Group2ViewModel = Mvx.IoCProvider.IoCConstruct<GroupedDorribexConfigurationItem>();
            Group2ViewModel.Prepare(new GroupedDorribexConfigurationItemPrepareData() { Name = _allGroups.GroupName, SubName = "CPB", HasParent = true, SetupMode = _setupMode });
            Group2ViewModel.Initialize();

            // Add a set of Parameters for ThirdOctaveBank2
            Group3ViewModel = Mvx.IoCProvider.IoCConstruct<GroupedDorribexConfigurationItem>();
            Group3ViewModel.Prepare(new GroupedDorribexConfigurationItemPrepareData() { Name = _allGroups.GroupName, SubName = "CPB2", HasParent = true, SetupMode = _setupMode });
            Group3ViewModel.Initialize();

            return base.Initialize();
        }

        public override void Prepare(FastLoggingParameterSelectionViewModelPrepareData parameter)
        {
            if (parameter != null)
            {
                _allGroups = parameter.Group;
                _setupMode = parameter.SetupMode;
            }
        }

        /// <summary>
        /// The exit command belongs to the group passed in Prepare, so reading it before Prepare,
        /// or after a null parameter, dereferences null.
        /// </summary>
        public ICommand ExitConfigurationCommand => _allGroups.ExitConfigurationCommand;

        public GroupedDorribexConfigurationItem Group1ViewModel { get; set; }

        public GroupedDorribexConfigurationItem Group2ViewModel { get; set; }

        public GroupedDorribexConfigurationItem Group3ViewModel { get; set; }

        public string Title => _allGroups.GroupName;

        /// <summary>
        /// The three page titles are localized through the Broadband, Spectrum and Spectrum2 keys.
        /// </summary>
        public string Page1Title => this["Broadband"];

        public string Page2Title => this["Spectrum"];

        public string Page3Title => this["Spectrum2"];

        public override void ViewAppeared()
        {
            // Subscriptions are tied to visibility, and ViewDisappeared undoes them in the same
            // order.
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
        #endregion
        #region Methods..


        #endregion
    }
}
