/*
 * Flags tones by comparing each interior band of a short-valued spectrum with the louder of its
 * two neighbours. The required excess depends on the band's frequency zone: up to the
 * LowMidFrequency band, up to the MidHighFrequency band, or above it, and each zone has its own
 * criterion property. Band ids come from LookUpTable.FrequencyToId with bandValue, so the
 * frequencies, criteria and band setting must all be assigned before DoToneAssessment runs.
 */
namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    public class CPBToneISO
    {
        /// <summary>
        /// Instance and ViewerInstance lazily create two independent objects, each keeping its own
        /// limits and criteria.
        /// </summary>
        private static CPBToneISO instance;
        private static CPBToneISO viewerInstance;
        public int cpbISOTAResult;
        private double lowMidFrequency;
        private double midHighFrequency;
        private double lowBandCriterion;
        private double midBandCriterion;
        private double highBandCriterion;

        private short bandValue = 8;

        public double LowMidFrequency
        {
            get { return lowMidFrequency; }
            set { lowMidFrequency = value; }
        }

        public double MidHighFrequency
        {
            get { return midHighFrequency; }
            set { midHighFrequency = value; }
        }

        public double LowBandCriterion
        {
            get { return lowBandCriterion; }
            set { lowBandCriterion = value; }
        }

        public double MidBandCriterion
        {
            get { return midBandCriterion; }
            set { midBandCriterion = value; }
        }

        public double HighBandCriterion
        {
            get { return highBandCriterion; }
            set { highBandCriterion = value; }
        }

        public LowFrequency ExtendedLowFrequency
        {
            set
            {
                // Any value other than the three listed leaves bandValue unchanged.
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

        public static CPBToneISO Instance()
        {
            if (instance == null)
                instance = new CPBToneISO();
            return instance;
        }

        public static CPBToneISO ViewerInstance()
        {
            if (viewerInstance == null)
                viewerInstance = new CPBToneISO();
            return viewerInstance;
        }

        public CPBToneISO()
        {
        }

        /// <summary>
        /// This method does the tone assessment
        /// </summary>
        /// <param name="toneResult">Tone assessment result for each frequency of the spectrum</param>
        /// <param name="spectrumData">spectrum data to tone assessment</param>
        /// <returns>number of tones found</returns>
        public int DoToneAssessment(ref short[] toneResult, short[] spectrumData)
        {
            double result;        //!< Used for calculations
            double val;           //!< Used for calculations
            short i = 1;               //!< Counter
            short lowMid = 0;
            short midHigh = 0;
            int cpbISOTAResult = 0;

            // toneResult needs at least spectrumData.Length - 1 entries; bands 0 and Length - 1
            // are never flagged.
            for (int j = 0; j < toneResult.Length; j++)
            {
                toneResult[j] = 0;
            }

            while (i < spectrumData.Length - 1)
            {
                // val becomes the louder neighbour; the test below is strictly greater than.
                val = spectrumData[i - 1];
                result = spectrumData[i + 1];
                if (result > val)
                {
                    val = result;
                }
                result = spectrumData[i];

                // Recomputed on every pass with the same inputs; each zone includes its upper
                // limit band.
                lowMid = LookUpTable.FrequencyToId(LowMidFrequency, ref bandValue);
                midHigh = LookUpTable.FrequencyToId(MidHighFrequency, ref bandValue);
                if (i <= lowMid)
                {
                    // Criteria are scaled by 100 to the spectrum's units. With LowBandCriterion 8,
                    // a band at 7000 beside neighbours 6000 and 6150 exceeds the louder one by
                    // 850, which is above 800, so it is flagged.
                    if (result - val > LowBandCriterion * 100)
                    {
                        toneResult[i] = 1;
                        cpbISOTAResult++;
                    }
                }
                else if (i > lowMid && i <= midHigh)
                {
                    if (result - val > MidBandCriterion * 100)
                    {
                        toneResult[i] = 1;
                        cpbISOTAResult++;
                    }

                }
                else
                {
                    if (result - val > HighBandCriterion * 100)
                    {
                        toneResult[i] = 1;
                        cpbISOTAResult++;
                    }

                }
                i++;
            }

            return cpbISOTAResult;
        }
    }
}
