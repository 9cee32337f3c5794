/*
 * Holds one sample: an elapsed amount paired with an integer array.
 */
namespace DORRIBEX.Shared.Core.Models
{
    public  class MovingVectorPoint
    {
        public double Elapsed { get; set; }
        public int[] Values { get; set; }
    }
}
