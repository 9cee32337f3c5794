/*
 * Sets up a scrollable page container and adds a RatingSpectrumViewModel page to it during
 * construction.
 */
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Models;
using MvvmCross;
using MvvmCross.Commands;
using System.Timers;
using Timer = System.Timers.Timer;
using DORRIBEX.Shared.Core.Messages;
using Acr.UserDialogs;
using DORRIBEX.Shared.Core.Models.Settings;
using MvvmCross.ViewModels;
using System.Linq.Expressions;


namespace DORRIBEX.Shared.Core.ViewModels
{
    public class RatingSelectorViewModel : BaseViewModelForScrollView
    {
        public RatingSelectorViewModel(MvvmCross.Localization.IMvxTextProvider textProvider, IVisibleParametersService visibleParametersService)
            : base(textProvider, visibleParametersService)
        {
            // IoCConstruct fills the page's constructor dependencies from the MvvmCross container,
            // and the cast requires the result to derive from BaseViewModel.
            AllPages.Add((BaseViewModel)Mvx.IoCProvider.IoCConstruct(typeof(RatingSpectrumViewModel)));
            // Each entry of AllPages, including the page just added, is also put into Pages.
            foreach (var page in AllPages)
            {
                Pages.Add(page);
            }
        }
    }
}
