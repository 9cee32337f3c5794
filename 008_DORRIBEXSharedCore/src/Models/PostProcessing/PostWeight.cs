/*
 * Converts band levels from one frequency weighting to another using fixed per-band tables, and
 * separately shifts a spectrum by a constant. Calculate asks GetFilterFromWeight for two tables of
 * the same base: the one for the weighting already applied and the one wanted. It maps each input
 * band to a table position from startIndex, the bandwidth and a fixed offset, then adds the wanted
 * table's value and subtracts the applied one's. ArithmeticSubtract works on its own, taking one
 * value off every band and keeping NaN entries as NaN. No method here writes to the static tables,
 * so calls share no changing state.
 */
using System;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
     //
     // All frequency weightings Class:
     //
     public class PostWeight
     {
          /// <summary>
          /// Table position of the first band that Calculate counts from: entry 12 is 0.976563 in
          /// FrequenciesB2 and 1 in FrequenciesB10.
          /// </summary>
          private const int filterOffset = 12;

          //
          // Calculate to mormal frequency designation and standards: re 20Pa and nl 20uPa
          //
          private static double[] AWeightB2 = new double[]{-245.71, -237.68, -229.65, -221.63, -213.6, -205.57, -197.54, -189.52, -181.49, -173.47, -165.44, -157.42,
               -149.398, -141.382, -133.373, -125.375, -117.394, -109.439, -101.526, -93.6774, -85.9266, -78.3216, -70.9268,
               -63.821, -57.0887, -50.803, -45.006, -39.6996, -34.8517, -30.4166, -26.3536, -22.6371, -19.2528,
               -16.1879, -13.4221, -10.9271, -8.67417, -6.64386, -4.83169, -3.24768, -1.90876, -0.827114, 0, 0.592827,
               0.982753, 1.2014, 1.27068, 1.19616, 0.963301, 0.535731, -0.143771, -1.14713, -2.54689, -4.39552,
               -6.70627, -9.44715, -12.5519, -15.9403};

          /// <summary>
          /// Weighting tables are read at the same index as the frequency table of their base. For
          /// example, index 42 holds 1000 in FrequenciesB2 and 0 or nearly 0 in the A, B and C
          /// tables of base 2.
          /// </summary>
          private static double[] BWeightB2 = new double[]{-169.25, -163.23, -157.21, -151.19, -145.17, -139.15, -133.13, -127.11, -121.09, -115.07, -109.05, -103.04,
               -97.0233, -91.0143, -85.0119, -79.0203, -73.0454, -67.0969, -61.1895, -55.3458, -49.5989, -43.996, -38.6006,
               -33.4898, -28.7458, -24.4378, -20.6026, -17.2339, -14.2889, -11.7081, -9.43705, -7.4399, -5.70264,
               -4.22684, -3.01734, -2.06912, -1.36016, -0.853518, -0.505724, -0.275562, -0.129382, -0.0427589, -9.64327e-16, 0.00694296,
               -0.0207627, -0.0888558, -0.210985, -0.410716, -0.724299, -1.20332, -1.91527, -2.93883, -4.35097, -6.20701,
               -8.52211, -11.2655, -14.3717, -17.7609};

          private static double[] CWeightB2 = new double[]{-101.07, -97.06, -93.04, -89.03, -85.01, -81, -76.99, -72.97, -68.96, -64.95, -60.94, -56.93,
               -52.9234, -48.9211, -44.9255, -40.9405, -36.9721, -33.0298, -29.1284, -25.29, -21.5475, -17.9477, -14.553,
               -11.4394, -8.68681, -6.36129, -4.49448, -3.07218, -2.03966, -1.32, -0.834024, -0.51338, -0.305259,
               -0.171742, -0.0868836, -0.0335049, -0.000518254, 0.0190394, 0.0293368, 0.0325811, 0.0294696, 0.0193334, 0,
               -0.0326524, -0.0855179, -0.169582, -0.301875, -0.50813, -0.825987, -1.30793, -2.02202, -3.0473, -4.46094,
               -6.31832, -8.6346, -11.379, -14.4859, -17.8757};

          //
          // Frequency values, 1 - 20kHz with 1/3 octave steps base 2,
          //
          private static double[] FrequenciesB2 = new double[]{0.0610352, 0.0768995, 0.0968873, 0.12207, 0.153799, 0.193775, 0.244141, 0.307598, 0.387549,
               0.488281, 0.615196, 0.775098, 0.976563, 1.23039, 1.5502, 1.95313, 2.46078, 3.10039, 3.90625, 4.92157,
               6.20079, 7.8125, 9.84313, 12.4016, 15.625, 19.6863, 24.8031, 31.25, 39.3725, 49.6063, 62.5, 78.7451,
               99.2126, 125, 157.49, 198.425, 250, 314.98, 396.85, 500, 629.961, 793.701, 1000, 1259.92, 1587.4, 2000,
               2519.84, 3174.8, 4000, 5039.68, 6349.6, 8000, 10079.4, 12699.2, 16000, 20158.7, 25398.4, 32000};

          /// <summary>
          /// Sized from FrequenciesB2 and left zero-filled, so a weighting without a table of its
          /// own adds nothing. It must stay declared after FrequenciesB2, because static
          /// initializers run in text order and FrequenciesB2 would otherwise still be null.
          /// </summary>
          private static double[] ZWeightB2 = new double[FrequenciesB2.GetLength(0)];

          private static double[] AWeightB10 = new double[]{-244.55, -236.55, -228.55, -220.55, -212.55, -204.56, -196.56, -188.56, -180.56, -172.56, -164.56, -156.57,
               -148.58, -140.59, -132.61, -124.64, -116.68, -108.76, -100.88, -93.06, -85.35, -77.78, -70.43, -63.37, -56.69,
               -50.45, -44.7, -39.44, -34.63, -30.23, -26.19, -22.5, -19.14, -16.1, -13.35, -10.87, -8.63, -6.61, -4.81, -3.23, -1.9, -0.82,
               0, 0.59, 0.98, 1.2, 1.27, 1.2, 0.97, 0.55, -0.12, -1.11, -2.49, -4.32, -6.6, -9.32, -12.4, -15.76};

          private static double[] BWeightB10 = new double[]{-168.39, -162.39, -156.39, -150.39, -144.39, -138.39, -132.39, -126.39, -120.39, -114.39, -108.39, -102.4,
               -96.41, -90.42, -84.44, -78.47, -72.51, -66.59, -60.71, -54.89, -49.17, -43.6, -38.24, -33.17, -28.47, -24.2,
               -20.41, -17.07, -14.16, -11.6, -9.35, -7.37, -5.65, -4.19, -2.99, -2.05, -1.35, -0.85, -0.5, -0.27, -0.13,
               -0.04, 0, 0.01, -0.02, -0.09, -0.21, -0.41, -0.72, -1.19, -1.89, -2.9, -4.3, -6.13, -8.42, -11.14,
               -14.22, -17.58};

          private static double[] CWeightB10 = new double[]{-100.49, -96.49, -92.49, -88.49, -84.49, -80.49, -76.49, -72.49, -68.5, -64.5, -60.5, -56.5, -52.51, -48.52,
               -44.54, -40.57, -36.62, -32.69, -28.81, -24.99, -21.27, -17.7, -14.33, -11.25, -8.53, -6.24, -4.41, -3.01,
               -2, -1.29, -0.82, -0.5, -0.3, -0.17, -0.09, -0.03, 0, 0.02, 0.03, 0.03, 0.03, 0.02, 0, -0.03, -0.09,
               -0.17, -0.3, -0.5, -0.82, -1.29, -2, -3.01, -4.41, -6.24, -8.53, -11.25, -14.33, -17.7};

          //
          // Frequency values, 1 - 20kHz with 1/3 octave steps base 10
          //
          private static double[] FrequenciesB10 = new double[]{0.0630957, 0.0794328, 0.1, 0.125893, 0.158489, 0.199526, 0.251189, 0.316228, 0.398107,
               0.501187, 0.630957, 0.794328, 1, 1.25893, 1.58489, 1.99526, 2.51189, 3.16228, 3.98107, 5.01187,
               6.30957, 7.94328, 10, 12.5893, 15.8489, 19.9526, 25.1189, 31.6228, 39.8107, 50.1187, 63.0957, 79.4328,
               100, 125.893, 158.489, 199.526, 251.189, 316.228, 398.107, 501.187, 630.957, 794.328, 1000, 1258.93,
               1584.89, 1995.26, 2511.89, 3162.28, 3981.07, 5011.87, 6309.57, 7943.28, 10000, 12589.3, 15848.9,
              19952.6, 25118.9, 31622.8};

          /// <summary>
          /// Zero-filled like ZWeightB2; its length comes from FrequenciesB2, which has the same 58
          /// entries as FrequenciesB10.
          /// </summary>
          private static double[] ZWeightB10 = new double[FrequenciesB2.GetLength(0)];

          //
          // Return needed filter
          //
          private static double[] GetFilterFromWeight(FreqWeight freqWeight, int cpbBase)
          {
               // This single-zero default is always either replaced or followed by an exception,
               // so it never reaches a caller.
               double[] tempFilter = { 0 };

               if (cpbBase == 2)                     //braches for audacity and maybe excel compatibility
               {
                    // The zero table is assigned first so that any weighting other than A, B or C
                    // falls through the switch and keeps it.
                    tempFilter = ZWeightB2;
                    switch (freqWeight)
                    {
                         case FreqWeight.A: { tempFilter = AWeightB2; break; }
                         case FreqWeight.B: { tempFilter = BWeightB2; break; }
                         case FreqWeight.C: { tempFilter = CWeightB2; break; }
                    }
               }
               else if (cpbBase == 10)
               {
                    tempFilter = ZWeightB10;
                    switch (freqWeight)
                    {
                         case FreqWeight.A: { tempFilter = AWeightB10; break; }
                         case FreqWeight.B: { tempFilter = BWeightB10; break; }
                         case FreqWeight.C: { tempFilter = CWeightB10; break; }
                    }
               }
               else if (cpbBase > 10)
               {
                    // Any base other than 2 or 10, above or below, throws the same
                    // ArgumentException naming cpbBase.
                    throw new ArgumentException("Base has to be either 2 or 10", "cpbBase");
               }
               else
               {
                    throw new ArgumentException("Base has to be either 2 or 10", "cpbBase");
               }


               // The static table itself is returned, not a copy, so a caller that wrote into it
               // would change the result of every later call.
               return tempFilter;
          }

          //
          // Calculate starting index.
          //
          private static int StartIndex(double frequency)
          {
               // Math.Log10(10) is 1, so this rounds 40 times the base-10 logarithm: 10 gives 40
               // and 1 gives 0. The cast truncates toward zero, so when the product is negative
               // the + 0.5 does not round to the nearest integer.
               return (int)(0.5 + 40 * Math.Log10(frequency) / Math.Log10(10));
          }

          //
          // And finally the post weighting method public in public interface
          //
          public static double[] Calculate(BandwidthCpb bandWidthCpb, int startIndex, int cpbBase, FreqWeight preWeight, FreqWeight postWeight, float[] cpb)
          {
               // One output per input band; each float level is widened to double before table
               // values are added.
               var weightedValues = new double[cpb.GetLength(0)];
               // multi turns an octave band number into a third-octave table step: 3 for Octaves,
               // 1 otherwise.
               int multi = 1;
               //start index starts with 7th (1/3 OCtave=10Hz) or 4th(Octave 16Hz) element calculated by Math.log (algorithm is valid for octaves as well)

               multi = bandWidthCpb == BandwidthCpb.Octaves ? 3 : 1;


               //Fetch needed filters from memory
               var fFilter = GetFilterFromWeight(preWeight, cpbBase);
               // Both tables come from the same base, so an invalid cpbBase throws before any band
               // is processed.
               var gFilter = GetFilterFromWeight(postWeight, cpbBase);

               //Apply filter(s) to the spectrum selected.
               for (int CPBNr = 0; CPBNr < cpb.GetLength(0); CPBNr++)
               {
                    // Example: with third octaves, startIndex 10 and band 0, n = 22, where
                    // FrequenciesB10 holds 10. With octaves and startIndex 4, n = 24, then 27,
                    // then 30. Any n above 57 throws IndexOutOfRangeException.
                    var n = (startIndex + CPBNr) * multi + filterOffset;      //filter offset = 12 existing within Table arrays
                    // The applied weighting is removed and the wanted one added. For example, a
                    // level of 60 at n = 22 in base 10, with pre-weight A and post-weight C,
                    // becomes 60 + (-14.33) - (-70.43) = 116.10.
                    weightedValues[CPBNr] = cpb[CPBNr] + gFilter[n] - fFilter[n];

               }

               return weightedValues;
          }

          //
          // Finally arithmetic subtraction if reference given.
          //
          public static float[] ArithmeticSubtract(float[] cpb, double subtract)
          {
               // A new array is returned and cpb is left unchanged; each subtraction is done in
               // double and cast back to float.
               var returnValue = new float[cpb.GetLength(0)];

               for (int i = 0; i < cpb.GetLength(0); i++)
               {
                    // NaN entries are copied through as NaN rather than shifted.
                    if (float.IsNaN(cpb[i])) returnValue[i] = float.NaN;
                    else returnValue[i] = (float)(cpb[i] - subtract);
               }

               return returnValue;
          }
     }
}
