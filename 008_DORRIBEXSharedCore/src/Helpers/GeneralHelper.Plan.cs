using System;
using System.Collections.Generic;
using System.Linq;
using DORRIBEX.Shared.Core.Models;
using MvvmCross.Localization;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;

namespace DORRIBEX.Shared.Core.Helpers
{
    public static partial class GeneralHelper
    {
        /// <summary>
        /// Orders partitions by the setup's comma-separated list of partition IDs; partitions not
        /// in the list follow in their given order (an empty list keeps the given order).
        /// </summary>
        public static List<Partition> OrderPartitions(List<Partition> partitions, string partitionOrder)
        {
            var ids = (partitionOrder ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var ordered = ids.SelectMany(id => partitions.Where(p => p.PartitionID.ToString() == id)).ToList();
            ordered.AddRange(partitions.Where(p => !ids.Contains(p.PartitionID.ToString())));
            return ordered;
        }

        /// <summary>
        /// The ordered partitions as drag items named "Source | Receiver - test type".
        /// </summary>
        public static List<PartitionDragObject> CreatePartitionsList(List<Partition> partitions, string partitionOrder, IMvxTextProvider textProvider) =>
            OrderPartitions(partitions, partitionOrder)
                .Select(p => new PartitionDragObject(p.TestType, p.PartitionID, $"{p} - {textProvider.GetText("", "", p.TestType.ToString())}"))
                .ToList();

        /// <summary>
        /// A stored measurement order ("B2, L2, L1, T2") as its localised text and the localised
        /// function names in that order.
        /// </summary>
        public static (string measurementOrder, List<string> measurementFunctions) CreateFunctionList(string measurementOrder)
        {
            var functions = measurementOrder.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(f => Enum.Parse<SuppFunc>(f).GetLocalFunctionName()).ToList();
            return (string.Join(", ", functions), functions);
        }

        /// <summary>
        /// Turns a localised measurement order back into the stored form ("B2, L2, L1, T2");
        /// a name that matches no function is kept as typed.
        /// </summary>
        public static string CreateMeasurementOrderFromLocalizedString(string localizedOrder) =>
            string.Join(", ", localizedOrder.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(name => Enum.GetValues<SuppFunc>().Cast<SuppFunc?>().FirstOrDefault(f => f.Value.GetLocalFunctionName() == name)?.ToString() ?? name));
    }
}
