/*
 * Hosts a scroll-view pager with a single page, an SPCCenterPlotsViewModel built through the IoC
 * container in the constructor. The page list AllPages is copied into Pages.
 */
using MvvmCross.ViewModels;
using MvvmCross.Navigation;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Services;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class SPCProfileSelectorViewModel : BaseViewModelForScrollView
    {
        public SPCProfileSelectorViewModel(IMvxTextProvider textProvider, IVisibleParametersService visibleParametersService) : base(textProvider, visibleParametersService)
        {
            AllPages.Add((BaseViewModel)MvvmCross.Mvx.IoCProvider.IoCConstruct(typeof(SPCCenterPlotsViewModel)));

            foreach (var item in AllPages)
            {
                Pages.Add(item);
            }
        }

        public sealed override void UpdatePages()
        {

        }
        /// <summary>
        /// Setting the page marks only the page at that index active. An index outside the range
        /// leaves every page inactive.
        /// </summary>
        public override int CurrentPage
        {
            get
            {
                return base.CurrentPage;
            }
            set
            {

                base.CurrentPage = value;
                for (int i = 0; i < Pages.Count; i++)
                    Pages[i].PageActive = (i == value);
            }
        }
    }
}
