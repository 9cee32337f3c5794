/*
 * Sets up the scrollable pages for total values: a broadband view, a broadband table and a total
 * spectrum view. All three are built once through the IoC container in a fixed order. UpdatePages
 * rebuilds the visible Pages from that list based on the spectra flags in the visible parameters
 * service.
 */
using MvvmCross;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class TotalSelectorViewModel : BaseViewModelForScrollView
    {
        public TotalSelectorViewModel(IMvxTextProvider textProvider, IVisibleParametersService visibleParametersService)
            : base(textProvider, visibleParametersService)
        {
            // UpdatePages picks pages by index 0, 1 and 2, so this insertion order must stay as it
            // is.
            AllPages.Add((BaseViewModel)Mvx.IoCProvider.IoCConstruct(typeof(BroadbandViewModel)));
            AllPages.Add((BaseViewModel)Mvx.IoCProvider.IoCConstruct(typeof(BroadbandTableViewModel)));
            AllPages.Add((BaseViewModel)Mvx.IoCProvider.IoCConstruct(typeof(TotalSpectrumViewModel)));

            // Starts with all three pages shown until UpdatePages applies the flags.
            foreach (var page in AllPages)
            {
                Pages.Add(page);
            }
        }

        public sealed override void UpdatePages()
        {
            // Clear out order-dependent pages
            Pages.Clear();

            // Spectra-only mode drops both broadband pages. With spectra-only on and spectra off,
            // Pages ends up empty.
            if (!VisibleParametersService.EnableSpectraOnly)
            {
                Pages.Add(AllPages[0]);
                Pages.Add(AllPages[1]);
            }

            if (VisibleParametersService.EnableSpectra)
            {
                Pages.Add(AllPages[2]);
            }
        }
    }
}
