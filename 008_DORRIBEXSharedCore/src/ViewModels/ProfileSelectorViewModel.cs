/*
 * Creates three page view models through the IoC container and keeps them in AllPages in a fixed
 * order. Pages holds the subset currently shown, chosen from the visible-parameter flags. Setting
 * CurrentPage marks only the page at that index as active.
 */
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class ProfileSelectorViewModel : BaseViewModelForScrollView
    {
        public ProfileSelectorViewModel(IMvxTextProvider textProvider, IVisibleParametersService visibleParametersService) 
            : base(textProvider, visibleParametersService)
        {
            AllPages.Add(Mvx.IoCProvider.IoCConstruct<ProfileViewModel>());
            AllPages.Add(Mvx.IoCProvider.IoCConstruct<ProfileTableViewModel>());
            AllPages.Add(Mvx.IoCProvider.IoCConstruct<CenterPlotsViewModel>());

            foreach (var baseViewModel in AllPages)
            {
                Pages.Add(baseViewModel);
            }
        }

        public sealed override void UpdatePages()
        {
            Pages.Clear();

            if (!VisibleParametersService.EnableSpectraOnly)
            {
                // Relies on the constructor's order: index 0 is the profile page, index 1 the
                // table page and index 2 the center plots page.
                Pages.Add(AllPages[0]);
                Pages.Add(AllPages[1]);
            }

            // With EnableSpectraOnly set and neither spectra nor AnyFlac enabled, Pages ends up
            // empty.
            if (VisibleParametersService.EnableSpectra || VisibleParametersService.AnyFlac)
                Pages.Add(AllPages[2]);
        }

        public override int CurrentPage
        {
            get => base.CurrentPage;
            set
            {
                base.CurrentPage = value;
                // The index refers to the filtered Pages list, not AllPages, so a hidden page is
                // never marked active.
                for (int i = 0; i < Pages.Count; i++)
                    Pages[i].PageActive = i == value;
            }
        }

    }
}
