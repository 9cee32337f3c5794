/*
 * One planned measurement step: source, position, decay and serial band numbers, with decay
 * starting at 1.
 */
namespace DORRIBEX.Shared.Core.Models
{
    public class MeasurementPlanStep
    {
        public int SourceNumber { get; set; }
        public int PositionNumber { get; set; }
        public int DecayNumber { get; set; } = 1;
        public int SerialBand { get; set; }

    }
}
