/*
 * Collects levels over a block of Add calls and reports the largest: Result yields a value only
 * after at least five calls and then clears the collected state so the next block starts fresh,
 * while Reset clears it without reporting.
 */
namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    public class LAFTeqFunction
    {
        public LAFTeqFunction(ParameterConfiguration description, string name)
        {
            Description = description;
            Name        = name;
        }
        public LAFTeqFunction() { }

        public ParameterConfiguration Description { get; }
        public string    Name        { get; }
        public double    Counter { get; set; } = 0;
        public List<double> DoseList { get; set; } = new List<double>();

        /// <summary>
        /// A value equal to float.MinValue is counted toward the block but not stored.
        /// </summary>
        public void Add(float dB, double elapsed)
        {
            if (dB == float.MinValue)
            {
            }
            else
                DoseList.Add(dB);
            Counter++;
        }

        /// <summary>
        /// Same as the float overload; the double is compared against float.MinValue widened to
        /// double.
        /// </summary>
        public void Add(double dB, double elapsed)
        {
            if (dB == float.MinValue)
            {
            }
            else
                DoseList.Add(dB);
            Counter++;
        }

        /// <summary>
        /// Calculate level after each step and reset.
        /// </summary>
        public float Result()
        {
            // Before five Add calls it returns float.MinValue and keeps the data; afterwards it
            // returns the largest stored value, or float.MinValue if every value was skipped, and
            // clears the counter and list.
            if (Counter >= 5)
            {
                var max = DoseList.Count > 0 ? DoseList.Max() : float.MinValue;
                Counter = 0;
                DoseList.Clear();
                return (float)max;
            }
            else
                return float.MinValue;
        }

        public void Reset()
        {
            Counter = 0;
            DoseList.Clear();
        }
    }
}
