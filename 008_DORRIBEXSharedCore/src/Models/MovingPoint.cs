/*
 * Holds one sample: an elapsed amount paired with a single value.
 */
namespace DORRIBEX.Shared.Core.Models
{
    public  class MovingPoint
    {
        public double Elapsed { get; set; }
        public double Value { get; set; }
    }
}
