/*
 * A presentation hint with a null MvxBundle that carries a removal start position and a keep-last
 * flag.
 */
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.Core.Helpers
{
	public class RemoveRangeStackHint : MvxPresentationHint
	{
		public int RemoveFrom { get; set; }
		public bool KeepLast { get; set; }

	    public RemoveRangeStackHint() : base((MvxBundle)null)
	    {
		    
	    }
	}
}
