namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    /// <summary>
    /// Compares each band with the plain mean of its two neighbours. The criterion is 3 dB for
    /// Leq-based spectra and 8 dB otherwise.
    /// </summary>
    public class CPBToneWA
    {
        private static CPBToneWA instance;
        public int cpbISOTAResult;
        private double lowestToneFrequency;
        private double highestToneFrequency;

        /// <summary>
        /// Both criteria are in hundredths of a dB.
        /// </summary>
        private readonly double lasCriterion = 800;
        private readonly double leqCriterion = 300;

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
        }

        public static CPBToneWA Instance()
        {
            if (instance == null)
                instance = new CPBToneWA();
            return instance;
        }

        public CPBToneWA()
        {

        }

        /// <summary>
        /// This method does the tone assessment for WA spectrum
        /// </summary>    
        /// <param name="toneResult">Tone assessment result in bool array for each frequency for the entire spectrum</param>
        /// <param name="spectrumData">spectrum data to do the tone assessment, spectrum data is in dB x 100 format</param>
        /// <param name="leqBasedSpectrum">True if spectrum is leq based when implementing WA requirement</param>      
        /// <returns>number of transients found</returns>        
        public int DoToneAssessment(ref short[] toneResult, short[] spectrumData, bool leqBasedSpectrum)
        {
            short i = 1;
            int cpbISOTAResult = 0;
            short lowestToneId, highestToneId;
            for (int j = 0; j < toneResult.Length; j++)
            {
                toneResult[j] = 0;
            }

            // Calcualte the new freuency index depending on the chosen band
            lowestToneId = LookUpTable.FrequencyToId(LowestToneFrequency, ref bandValue);
            highestToneId = LookUpTable.FrequencyToId(HighestToneFrequency, ref bandValue);

            // Only interior bands are tested, because Difference reads one band on each side.
            while (i < spectrumData.Length - 1)
            {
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

                if (Difference(spectrumData, i) >= (leqBasedSpectrum ? leqCriterion : lasCriterion))
                {
                    toneResult[i] = 1;
                    cpbISOTAResult++;
                }
                i++;
            }

            return cpbISOTAResult;
        }

        /// <summary>
        /// This method calculates the difference
        /// </summary>
        /// <param name="spectrumData">spectrum data</param>
        /// <param name="currentIndex">current data index</param>
        /// <returns>difference</returns>
        public static double Difference(short[] spectrumData, short currentIndex)
        {
            // The + 0.5 shifts the mean by a quarter of a hundredth. Example: a band at 7000 with
            // neighbours 6000 and 6200 gives 7000 − 6100.25 = 899.75, which passes the 800
            // criterion.
            return spectrumData[currentIndex] - ((spectrumData[currentIndex - 1] + spectrumData[currentIndex + 1] + 0.5) / 2);
        }
    }
}
