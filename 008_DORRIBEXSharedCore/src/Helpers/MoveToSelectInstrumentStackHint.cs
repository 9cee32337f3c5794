/*
 * A parameterless MvvmCross presentation hint whose base receives a null bundle.
 */
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.Core.Helpers
{
    public class MoveToSelectInstrumentStackHint : MvxPresentationHint
    {
        public MoveToSelectInstrumentStackHint()
            : base((MvxBundle)null)
        {
        }
    }
}
