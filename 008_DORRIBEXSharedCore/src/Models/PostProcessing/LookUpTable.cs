/*
 * Holds fixed per-band coefficient tables in two sets, one suffixed 1987 and one 2003, each giving
 * AlfaF, BetaF and threshold values by band position. It also has a helper that turns a frequency
 * into a band number offset by a caller's value. The tables are internal static arrays, so any
 * code in the assembly can read or overwrite their entries.
 */
using System;

namespace DORRIBEX.Shared.Core.Models.PostProcessing;

	public class LookUpTable {
		internal static double[] AlfaF_1987= { 2.347, 2.190, 2.050, 1.879, 1.724, 1.597, 1.512, 1.466, 1.426, 1.394, 1.372, 1.344
											   , 1.304, 1.256, 1.203, 1.135, 1.062, 1.000, 0.967, 0.943, 0.932, 0.933, 0.937, 0.952
											   , 0.974, 1.027, 1.135, 1.266, 1.501 };

		internal static double[] BetaF_1987= { 0.00561, 0.00527, 0.00481, 0.00404, 0.00338, 0.00286, 0.00259, 0.00257, 0.00256, 0.00255, 0.00254, 0.00248
											   , 0.00229, 0.00201, 0.00162, 0.00111, 0.00052, 0.00000, -0.00039, -0.00067, -0.00092, -0.00105, -0.00104, -0.00088
											   , -0.00055, 0.00000, 0.00089, 0.00211, 0.00488 };

		internal static double[] ThresholdF_1987= { 74.3, 65.0, 56.3, 48.4, 41.7, 35.5, 29.8, 25.1, 20.7, 16.8, 13.8, 11.2
													, 8.9, 7.2, 6.0, 5.0, 4.4, 4.2, 3.7, 2.6, 1.0, -1.2, -3.6, -3.9
													, -1.1, 6.6, 15.3, 16.4, 11.6 };

		internal static double[] ThresholdDiffereceF_1987= { 74.3, 65.0, 56.3, 48.4, 41.7, 35.5, 29.8, 25.1, 20.7, 16.8, 13.5, 10.6
															 , 8.0, 6.0, 4.4, 2.7, 1.6, 1.2, 1.7, 2.6, 2.4, 0.8, -1.7, -2.9
															 , -1.6, 3.6, 11.3, 12.1 };

		internal static double[] AlfaF_2003 = { 0.532,0.506,0.480,0.455,0.432,0.409,0.387,0.367,0.349,0.330,0.315,0.301
												,0.288,0.276,0.267,0.259,0.253,0.250,0.246,0.244,0.243,0.243,0.243,0.242
												,0.242,0.245,0.254,0.271,0.301};

		internal static double[] BetaF_2003 = { -31.6,-27.2,-23.0,-19.1,-15.9,-13.0,-10.3,-8.1,-6.2,-4.5,-3.1,-2.0
												,-1.1,-0.4,0.0,0.3,0.5,0.0,-2.7,-4.1,-1.0,1.7,2.5,1.2
												,-2.1,-7.1,-11.2,-10.7,-3.1};

		internal static double[] ThresholdF_2003 = { 78.5,68.7,59.5,51.1,44.0,37.5,31.5,26.5,22.1,17.9,14.4,11.4
												     ,8.6,6.2,4.4,3.0,2.2,2.4,3.5,1.7,-1.3,-4.2,-6.0,-5.4
													 ,-1.5,7.0,12.6,13.9,12.3};

        /// <summary>
        /// Returns round(10·log10(frequency)) minus bandValue, with halves rounded up by Floor(x +
        /// 0.5). For example, 1000 gives 30 and 1250 gives 31 (from 30.97) before the subtraction.
        /// bandValue is only read, though it is passed by ref.
        /// </summary>
        public static short FrequencyToId(double frequency, ref short bandValue) {
            return (short)(Math.Floor(Math.Log(frequency) * 3d / LN10_03 + 0.5) - bandValue);
        }

        /// <summary>
        /// Equals ln 10 × 0.3, which makes Math.Log(f) × 3 / LN10_03 equal to 10·log10(f).
        /// </summary>
        const double LN10_03 = 0.6907755278982; 
	}
