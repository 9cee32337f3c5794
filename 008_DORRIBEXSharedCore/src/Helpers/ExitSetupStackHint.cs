/*
 * An MvvmCross presentation hint with no bundle that carries only an Exit flag.
 */
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.Core.Helpers
{
    public class ExitSetupStackHint : MvxPresentationHint
    {
        public bool Exit { get; set; }

        public ExitSetupStackHint() : base((MvxBundle)null)
        {

        }
    }
}
