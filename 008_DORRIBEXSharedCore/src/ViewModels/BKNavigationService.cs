using MvvmCross.Navigation;
using MvvmCross.Views;

namespace DORRIBEX.Shared.Core.ViewModels
{
    /// <summary>
    /// The product's navigation service. The setting, selector and editor view models take the
    /// registered IMvxNavigationService as this type, so a setup must register it in place of
    /// the plain MvvmCross one. It navigates and closes as MvvmCross does.
    /// </summary>
    public class BKNavigationService : MvxNavigationService
    {
        public BKNavigationService()
        {
        }

        public BKNavigationService(IMvxViewPresenter presenter) : base(presenter)
        {
        }
    }
}
