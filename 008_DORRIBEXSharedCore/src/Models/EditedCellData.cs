/*
 * Plain data holder for one edited table cell: position index, value before and after the edit,
 * spectrum length, function and partition ID.
 */
namespace DORRIBEX.Shared.Core.Models
{
    public class EditedCellData
    {
        public int PositionIndex
        {
            get; set;
        }

        public double UnModifiedValue
        {
            get; set;
        }

        public double Value
        {
            get; set;
        }

        public int LengthOfSpectrum
        {
            get; set;
        }

        public string Function
        {
            get; set;
        }

        public int PartitionID
        {
            get; set;
        }
    }
}
