/*
 * Pairs a display name with a supported standard and test type, set by the constructor and
 * changeable later through public setters.
 */
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;

namespace DORRIBEX.Shared.Core.Models
{
    public class StandardEntry
    {
        public string Name { get; set; }
        public SuppStd Standard { get; set; }
        public SuppTask TestType { get; set; }

        public StandardEntry(string name, SuppStd standard, SuppTask testType)
        {
            Name = name;
            Standard = standard;
            TestType = testType;
        }
    }
}
