namespace PRIROLOR.Platform.Data
{
	/// <summary>
	/// A Range is a concept of selection of a larger set that includes exclusive all elements 
	/// within the range (boundaries inclusive), with no stride
	/// </summary>
	public class Range : Slice
	{
		/// <summary>
		/// Constructs the Range from explicit bounds
		/// </summary>
		/// <param name="first">First index in the range</param>
		/// <param name="last">Last index in the range</param>
		public Range(int first, int last) :
			base(first, SlicePosition.AfterStart, last, SlicePosition.AfterStart, 1)
		{ }
		/// <summary>
		/// Constructs the Range from explicit bounds and boundary assumptions
		/// </summary>
		/// <param name="first">First index in the range</param>
		/// <param name="firstPosition">Position reference from the first index (either at the exact start (0) or 1 before the end)</param>
		/// <param name="last">Last index in the range</param>
		/// <param name="lastPosition">Position reference from the last index (either at the exact end or 1 after the end)</param>
		public Range(int first, SlicePosition firstPosition, int last, SlicePosition lastPosition) :
			base(first, firstPosition, last, lastPosition, 1)
		{ }

		/// <summary>
		/// A range that starts at 0th index and ends one-past-the-last index for any confirming data source
		/// </summary>
		public new static Range All {
			// Both ends are zero, but the last one is counted back from the end, so the range
			// adapts to the length of whatever data it is applied to.
			get { return new Range(0, SlicePosition.AfterStart, 0, SlicePosition.BeforeEnd); }
		}
	}
}
