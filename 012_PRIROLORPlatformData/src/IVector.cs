/*
 * Declares the untyped vector contract: copies, an object indexer, a Slice indexer, Count and
 * CopyTo, which the typed vector interfaces extend and redeclare.
 */
using System.Collections.Generic;


namespace PRIROLOR.Platform.Data
{
	public interface IVector : System.Collections.IEnumerable
	{
		IVector ShallowCopy();
		IVector DeepCopy();
		IVector DeepCopy(System.Collections.Generic.IList<int> indices);
		IVector DeepenThisCopy();
		object this[int index] { get; set; }
		IVector this[Slice slice] { get; set; }
		int Count { get; }
		void CopyTo(IVector destinationVector, int count, int sourceOffset, int destinationOffset);
		void CopyTo(IVector destinationVector);
	}
}
