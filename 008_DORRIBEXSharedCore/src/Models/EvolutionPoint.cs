using PRIROLOR.Platform.Data;
using System;
using System.Collections.Generic;

namespace DORRIBEX.Shared.Core.Models
{
     /// <summary>
     /// Point of a <see cref="RangeFunction"/> evolution at a defined moment in time.
     /// </summary>
     public class EvolutionPoint
    {
        /// <summary>
        /// Only the Value members relevant to the producing function are filled; the others stay
        /// null or zero.
        /// </summary>
        public DateTime Time{ get; set; }

        public double Value{ get; set; }
        public float[] ValueFractiles{ get; set; }
        public float[] ValueSpectrum{ get; set; }
        /// <summary>
        /// Filled only by StatisticsCPBFunction evolution points.
        /// </summary>
        public List<Vector<short>> ValueCPBFractiles{ get; set; }
    }
}
