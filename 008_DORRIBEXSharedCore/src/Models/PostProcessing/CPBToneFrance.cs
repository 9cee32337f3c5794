using System;
using DORRIBEX.Shared.Core.Helpers;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    /// <summary>
    /// Compares each band with the energy average of its two neighbours on each side. Both sides
    /// must exceed the criterion, which is 10 dB up to 315 Hz and 5 dB above.
    /// </summary>
    public class CPBToneFrance
    {
        private static CPBToneFrance instance;
        public int cpbISOTAResult;
        private double lowestToneFrequency;
        private double highestToneFrequency;

        /// <summary>
        /// Bands up to and including the 315 Hz band use lowFrequencyCriterion, and higher bands
        /// use highFrequencyCriterion. Both criteria are in hundredths of a dB.
        /// </summary>
        private readonly double highestLowFrequency = 315;
        private readonly double lowFrequencyCriterion = 1000;
        private readonly double highFrequencyCriterion = 500;

        private short bandValue = 8;

        public double LowestToneFrequency
        {
            get { return lowestToneFrequency; }
            set { lowestToneFrequency = value; }
        }

        public double HighestToneFrequency
        {
            get { return highestToneFrequency; }
            set { highestToneFrequency = value; }
        }

        public LowFrequency ExtendedLowFrequency
        {
            set
            {
                switch (value)
                {
                    case LowFrequency.Normal: bandValue = 11; break;
                    case LowFrequency.Extended: bandValue = 8; break;
                    case LowFrequency.VeryLow: bandValue = -1; break;
                }
            }
        }

        public short BandValue
        {
            get { return bandValue; }
            set { bandValue = value; }
        }

        public static CPBToneFrance Instance()
        {
            if (instance == null)
                instance = new CPBToneFrance();
            return instance;
        }

        public CPBToneFrance()
        {

        }

        /// <summary>
        /// This method does the tone assessment for French spectrum
        /// </summary>           
        /// <param name="toneResult">Tone assessment result in bool array for each frequency for the entire spectrum</param>
        /// <param name="spectrumData">spectrum data to do the tone assessment, spectrum data is in dB x 100 format</param>        
        /// <param name="useEngineeringUnit">True to do tone assessment using enginnering unit</param>
        /// <returns>number of transients found</returns>        
        public int DoToneAssessment(ref short[] toneResult, short[] spectrumData, bool useEngineeringUnit)
        {
            // The loop starts at 2 and stops two before the end, because LeftDifference and
            // RightDifference read two bands on each side.
            short i = 2;
            int cpbISOTAResult = 0;
            short lowestToneId, highestToneId, highestLowId;
            for (int j = 0; j < toneResult.Length; j++)
            {
                toneResult[j] = 0;
            }

            // Calcualte the new freuency index depending on the chosen band
            lowestToneId = LookUpTable.FrequencyToId(LowestToneFrequency, ref bandValue);

            highestToneId = LookUpTable.FrequencyToId(HighestToneFrequency, ref bandValue);

            highestLowId = LookUpTable.FrequencyToId(highestLowFrequency, ref bandValue);

            while (i < spectrumData.Length - 2)
            {
                // Only bands from LowestToneFrequency to HighestToneFrequency inclusive are
                // tested. Both must be set, because a zero highest frequency leaves little or
                // nothing in range.
                if (i < lowestToneId)
                {
                    i++;
                    continue;
                }

                if (i > highestToneId)
                {
                    i++;
                    continue;
                }

                // Both side differences are calculated directly in hundredths of a dB. Example: a
                // band at 7200 with left neighbours averaging 6100 gives 1100, which passes the
                // 1000 low-frequency criterion on that side.
                if (LeftDifference(spectrumData, i, false) >= (i > highestLowId ? highFrequencyCriterion : lowFrequencyCriterion)
                    && RightDifference(spectrumData, i, false) >= (i > highestLowId ? highFrequencyCriterion : lowFrequencyCriterion))
                {
                    toneResult[i] = 1;
                    cpbISOTAResult++;
                }

                i++;
            }
            return cpbISOTAResult;
        }

        /// <summary>
        /// This method calculates the left difference
        /// </summary>
        /// <param name="spectrumData">spectrum data</param>
        /// <param name="currentIndex">current data index</param>
        /// <returns>left difference</returns>
        public static double LeftDifference(short[] spectrumData, short currentIndex, bool useEngineeringUnit)
        {
            return useEngineeringUnit ? 100 * (GeneralHelper.ToEngineeringUnit(spectrumData[currentIndex] / 100d) - GeneralHelper.ToEngineeringUnit(EnergyAverage(spectrumData[currentIndex - 2], spectrumData[currentIndex - 1]) / 100d))
            : spectrumData[currentIndex] - EnergyAverage(spectrumData[currentIndex - 2], spectrumData[currentIndex - 1]);
        }


        /// <summary>
        /// This method calculate the right difference of a given data
        /// </summary>
        /// <param name="spectrumData">spectrum data</param>
        /// <param name="currentIndex">current data index</param>
        /// <returns>right difference</returns>
        public static double RightDifference(short[] spectrumData, short currentIndex, bool useEngineeringUnit)
        {
            return useEngineeringUnit ? 100 * (GeneralHelper.ToEngineeringUnit(spectrumData[currentIndex] / 100d) - GeneralHelper.ToEngineeringUnit(EnergyAverage(spectrumData[currentIndex + 2], spectrumData[currentIndex + 1]) / 100d))
            : spectrumData[currentIndex] - EnergyAverage(spectrumData[currentIndex + 2], spectrumData[currentIndex + 1]);
        }

        /// <summary>
        /// This method does the energy average based on the two given values
        /// that are in dB unit
        /// </summary>
        /// <param name="value1">value 1 in dBx100</param>
        /// <param name="value2">value 2 in dBx100</param>
        /// <returns>energer average value</returns>
        private static double EnergyAverage(double value1, double value2)
        {
            return 1000 * Math.Log10((Math.Pow(10, value1 / 1000) + Math.Pow(10, value2 / 1000)) / 2);
        }
    }
}
