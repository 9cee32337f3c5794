/*
 * Computes one overall value from a range of spectrum bins, with the arithmetic chosen by the
 * Scaling string. YAxisDisplay, Scaling and WindowTypeFactor are static, so they are shared by
 * every instance and must be set before CalculateTotal is called. A null YAxisDisplay makes the dB
 * check throw.
 */
using System;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    /// <summary>
    /// Calculations for Overall Total RMS
    /// </summary>
    public class TotalRMSCalculations
    {
        static string yAxisDisplay;
        static string scaling;
        static double windowTypeFactor;


        public TotalRMSCalculations()
        {
        }
        public static string YAxisDisplay
        {
            get { return yAxisDisplay; }
            set { yAxisDisplay = value; }
        }
        public static string Scaling
        {
            get { return scaling; }
            set { scaling = value; }
        }
        public static double WindowTypeFactor
        {
            get { return windowTypeFactor; }
            set { windowTypeFactor = value; }
        }

        /// <summary>
        /// Sums tempBuff over the chosen bins and scales the sum by WindowTypeFactor,
        /// noiseBandwidth and AverageTime as Scaling dictates. If tempBuff[1] is -32768 the method
        /// returns double.MinValue, so tempBuff needs at least two elements.
        /// </summary>
        public double CalculateTotal(
            double[] tempBuff, 
            int leftIndex, 
            int rightIndex,
            double noiseBandwidth,
            double AverageTime)
        {

            double rmsTot = 0;
            double sum = 0;
            //Calculate Overall Value
            //Check to see if input is valid.  If is not don't do calculations
            if (tempBuff[1] == -32768)
            {
                rmsTot = double.MinValue; //needed check cause failed when raw data
            }
            else
            {
                // Makes the right bound inclusive for the loops below, which run while i <
                // rightIndex.
                rightIndex = rightIndex + 1;
                if (YAxisDisplay.Equals("dB"))  //dB based units
                {
                    // For dB units starting at bin 1 the increment is undone. With leftIndex 1 and
                    // rightIndex 5, bins 1 to 4 are summed in dB and bins 1 to 5 otherwise.
                    if (leftIndex == 1)
                        rightIndex = rightIndex - 1;
                }
                switch (Scaling)  //for total of spectra area
                {
                    case "RMS": // legacy: scale and average of squared
                        //spectra =sqrt(2CGain*spectra)
                        for (int i = leftIndex; i < rightIndex; i++)
                        {
                            sum += tempBuff[i] * tempBuff[i];
                        }
                        // A WindowTypeFactor of 0 gives Infinity or NaN here rather than an
                        // exception.
                        rmsTot = Math.Sqrt(sum / windowTypeFactor);
                        break;
                    case "Pwr":
                        //spectra = 2CGain*spectra
                        for (int i = leftIndex; i < rightIndex; i++)
                        {
                            sum += tempBuff[i];
                        }
                        rmsTot = sum / windowTypeFactor;
                        break;
                    case "PSD":
                        //spectra = noiseBandwidth*2CGain*spectra
                        for (int i = leftIndex; i < rightIndex; i++)
                        {
                            sum += tempBuff[i];
                        }
                        sum = sum * noiseBandwidth;
                        rmsTot = sum / windowTypeFactor;
                        break;
                    case "ESD":
                        //note noise bandwidth = 1/dt for ESD
                        //spectra = noiseBandwidth*AverageTime*2CGain*spectra
                        for (int i = leftIndex; i < rightIndex; i++)
                        {
                            sum += tempBuff[i];
                        }
                        // With AverageTime 2000, the sum is multiplied by noiseBandwidth / 2 here
                        // and the result by 2 below, so the two AverageTime factors offset each
                        // other.
                        sum *= noiseBandwidth / (AverageTime / 1000.0);
                        rmsTot = (sum / windowTypeFactor) * AverageTime / 1000.0;
                        break;

                    // Peak scalings return the same double.MinValue marker as invalid input.
                    case "Peak":
                    case "PeakPeak":
                        {
                            rmsTot = double.MinValue;
                            break;
                        }

                    // Any other Scaling string leaves rmsTot at 0.
                    default:
                        break;
                }
            }

            return rmsTot;
        }
    }
}
