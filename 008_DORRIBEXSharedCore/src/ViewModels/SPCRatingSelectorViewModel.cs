/*
 * Scroll-view host for the rating pages: it builds the single-value page through the IoC container
 * and then lists every entry of AllPages in Pages, in order.
 */
using DORRIBEX.Shared.Core.Services;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class SPCRatingSelectorViewModel : BaseViewModelForScrollView
    {
        public SPCRatingSelectorViewModel(MvvmCross.Localization.IMvxTextProvider textProvider, IVisibleParametersService visibleParametersService) : base(textProvider, visibleParametersService)
        {
            AllPages.Add(MvvmCross.Mvx.IoCProvider.IoCConstruct<SPCRatingSingleValueViewModel>());
            foreach (BaseViewModel page in AllPages)
            {
                Pages.Add(page);
            }
        }
    }
}
