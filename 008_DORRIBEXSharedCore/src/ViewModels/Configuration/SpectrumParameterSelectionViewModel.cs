/*
 * Presents one configuration group as two pages, each a child GroupedDorribexConfigurationItem.
 * The first child uses the group's own name, and the second uses that name with 2nd appended, so a
 * group named X yields X and X2nd. Prepare must store the group before Initialize builds the
 * children, and the children receive neither a sub-name nor a setup mode. Event subscription is
 * forwarded to both children only while the view is visible.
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
    public class SpectrumParameterSelectionViewModelPrepareData
    {
        public DORRIBEXConfigurationGroup Group { get; set; }
    }

    public class SpectrumParameterSelectionViewModel : BaseViewModel<SpectrumParameterSelectionViewModelPrepareData>
    {
        #region Data..

        private DORRIBEXConfigurationGroup _allGroups;

        public IMultiWebXiService WebXIService;
        #endregion
        #region Properties


        #endregion
        #region Constructor / Destructor

        public SpectrumParameterSelectionViewModel(IMvxTextProvider textProvider, IMultiWebXiService webXIService) : base(textProvider)
        {
            WebXIService = webXIService;
        }
        #endregion
        #region Overrides

        public override Task Initialize()
        {
            // Add a set of Parameters for the ThirdOctaveBank
            Group1ViewModel = Mvx.IoCProvider.IoCConstruct<GroupedDorribexConfigurationItem>();
            Group1ViewModel.Prepare(new GroupedDorribexConfigurationItemPrepareData() { Name = _allGroups.GroupName, HasParent = true });
            Group1ViewModel.Initialize();
            // Add a set of Parameters for the ThirdOctaveBank2nd
            Group2ViewModel = Mvx.IoCProvider.IoCConstruct<GroupedDorribexConfigurationItem>();
            // The second page's group name is built by plain concatenation with the suffix 2nd.
            Group2ViewModel.Prepare(new GroupedDorribexConfigurationItemPrepareData() { Name = _allGroups.GroupName + "2nd", HasParent = true });
            Group2ViewModel.Initialize();

            return base.Initialize();
        }

        public override void Prepare(SpectrumParameterSelectionViewModelPrepareData parameter)
        {
            if (parameter != null)
            {
                _allGroups = parameter.Group;
            }
        }

        /// <summary>
        /// Taken from the group passed in Prepare, so it needs a non-null parameter first.
        /// </summary>
        public ICommand ExitConfigurationCommand => _allGroups.ExitConfigurationCommand;

        public GroupedDorribexConfigurationItem Group1ViewModel { get; set; }

        public GroupedDorribexConfigurationItem Group2ViewModel { get; set; }

        public string Title => _allGroups.GroupName;

        /// <summary>
        /// The page titles are fixed digits rather than localized text.
        /// </summary>
        public string Page1Title => "1";

        public string Page2Title => "2";

        /// <summary>
        /// ViewDisappeared undoes these subscriptions, so child events are handled only while this
        /// view is shown.
        /// </summary>
        public override void ViewAppeared()
        {
            Group1ViewModel.SubscribeEvents();
            Group2ViewModel.SubscribeEvents();
            base.ViewAppeared();
        }

        public override void ViewDisappeared()
        {
            Group1ViewModel.UnsubscribeEvents();
            Group2ViewModel.UnsubscribeEvents();
            base.ViewDisappeared();
        }
        #endregion
        #region Methods..


        #endregion
    }
}
