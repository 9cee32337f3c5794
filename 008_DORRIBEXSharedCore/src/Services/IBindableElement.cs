/*
 * An MvvmCross binding-context owner that also exposes a settable DataContext.
 */
namespace DORRIBEX.Shared.Core.Services
{
    public interface IBindableElement: MvvmCross.Binding.BindingContext.IMvxBindingContextOwner
    {
        object DataContext { get; set; }
    }
}
