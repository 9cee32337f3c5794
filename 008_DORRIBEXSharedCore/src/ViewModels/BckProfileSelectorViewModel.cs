/*
 * Builds a scroll view with one page, a BckCenterPlotsViewModel resolved through the IoC
 * container, and keeps each page's PageActive flag in step with the current page index.
 */
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Services;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class BckProfileSelectorViewModel : BaseViewModelForScrollView
    {
      
        public BckProfileSelectorViewModel(IMvxTextProvider textProvider, IVisibleParametersService visibleParametersService) : base(textProvider, visibleParametersService)
        {
            // The container constructs the page and fills its dependencies; the constructor alone
            // fills Pages, since UpdatePages is sealed and empty.
            AllPages.Add((BaseViewModel)Mvx.IoCProvider.IoCConstruct(typeof(BckCenterPlotsViewModel)));

            foreach (var page in AllPages)
            {
                Pages.Add(page);
            }
        }
        public sealed override void UpdatePages()
        {
            // There are not dynamic pages in BCK
        }
        public override int CurrentPage
        {
            get
            {
                return base.CurrentPage;
            }
            set
            {
                // After the base stores the index, only the page at that index is marked active;
                // an index outside 0..Count-1 leaves every page inactive.
                base.CurrentPage = value;
                for (int i = 0; i < Pages.Count; i++)
                    Pages[i].PageActive = i == value;
            }
        }
    }
}
