/*
 * A presentation hint with a null MvxBundle that carries one view object to remove from the stack.
 */
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.Core.Helpers;

public class RemoveFromStackHint : MvxPresentationHint
{
    public object ViewToRemove { get; set; }

    public RemoveFromStackHint(object viewToRemove) : base((MvxBundle)null)
    {
        ViewToRemove = viewToRemove;
    }
}
