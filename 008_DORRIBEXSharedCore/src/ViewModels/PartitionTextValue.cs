/*
 * Extends TextValue with a single test type and a pair of test types, each defaulting to
 * SuppTask.NoOfTasks until a caller assigns one.
 */
using System.Runtime.CompilerServices;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class PartitionTextValue : TextValue
    {
        public SuppTask TestType
        {
            get;
            set;
        } = SuppTask.NoOfTasks;
        public (SuppTask, SuppTask) MultiTestTypes
        {
            get;
            set;
        } = (SuppTask.NoOfTasks, SuppTask.NoOfTasks);
    }
}
