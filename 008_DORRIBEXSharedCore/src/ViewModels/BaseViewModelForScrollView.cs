/*
 * Base for view models that show child view models as scrollable pages. Pages is the bindable
 * list, AllPages a protected backing collection, and CurrentPage an index. UpdatePages is an empty
 * virtual hook.
 */
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Services;
using System.Collections.ObjectModel;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class BaseViewModelForScrollView : BaseViewModel
    {
        public ObservableCollection<BaseViewModel> Pages { get; set; } = new ObservableCollection<BaseViewModel>();
        protected readonly Collection<BaseViewModel> AllPages = new Collection<BaseViewModel>();
        public virtual int CurrentPage { get; set; } = 0;

        public BaseViewModelForScrollView(IMvxTextProvider textProvider, IVisibleParametersService visibleParametersService) : base(textProvider)
        {
            VisibleParametersService = visibleParametersService;
        }

        public IVisibleParametersService VisibleParametersService { get; }
        /// <summary>
        /// Counts Pages, not AllPages, so it tracks only the bindable list.
        /// </summary>
        public int PageCount => Pages.Count;
        public virtual void UpdatePages() { }
    }
}
