/*
 * Finds tones in a spectrum held as hundredths of a dB per band. DoToneAssessment picks each
 * interior band that stands more than 5 dB above its louder neighbour. ISOPhonTest then confirms
 * it: dBToPhon turns the band's level into a loudness level, PhonTodB gives the level every other
 * band would need for that same loudness, and the candidate survives only if no other band reaches
 * it. Both conversions choose their formulas from ToneISO226Version and map frequencies to band
 * ids through LookUpTable.FrequencyToId with bandValue, so both settings must be made before an
 * assessment. Results outside the curves come back as the NOTDEFINED, UNDERRANGE or OVERLOAD
 * sentinels.
 */
using System;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    /// <summary>
    /// This class implements the algorithm necessary to conduct a dispersion measure tone assessment.
    /// Here is the following steps:
    /// 1. The equivalent loudness level of each band is computed using the famous ISO 226 normal equal loudness level contours
    /// 2. The SPL data is compared to the equivalent loudness level that should be reached if all components are present
    /// 
    /// The latest equal loudness level was implemented, which included a change in the free field gain model at the hearing threshould.
    /// Note that this change affected band 1.
    /// </summary>
    public class CPBToneDM
    {
        #region members
        /// <summary>
        /// Specifies which version of the ISO226 equal loudness level was used to convert the spectrum data into Phon values
        /// </summary>
        public enum ToneISO226RefVersion
        {
            /// <summary>
            /// The two 1987 members share one rational formula and differ only in which threshold
            /// table is read; every other value takes the 2003 branch.
            /// </summary>
            ISO_1987_FreeField,
            ISO_1987_DiffuseField,
            ISO_2003
        };

        /// <summary>
        /// Read on every conversion call; defaults to the 1987 free-field curves.
        /// </summary>
        private ToneISO226RefVersion toneISO226Version = ToneISO226RefVersion.ISO_1987_FreeField;

        /// <summary>
        /// Passed by reference to every FrequencyToId call, so it decides which band id each
        /// frequency limit maps to; the default 8 is the value that Extended sets.
        /// </summary>
        private short bandValue = 8;
        #endregion members

        public ToneISO226RefVersion ToneISO226Version
        {
            get { return toneISO226Version; }
            set { toneISO226Version = value; }
        }

        public LowFrequency ExtendedLowFrequency
        {
            set
            {
                // Normal gives 11, Extended 8 and VeryLow -1; any other value leaves bandValue as
                // it was.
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

        /// <summary>
        /// Instance and ViewerInstance lazily create two separate objects, so settings made through
        /// one do not reach the other.
        /// </summary>
        private static CPBToneDM instance;
        private static CPBToneDM viewerInstance;
        /// <summary>
        /// Sentinels returned instead of a level and compared by exact equality, as ISOPhonTest
        /// does with NOTDEFINED.
        /// </summary>
        const double NOTDEFINED = -326;
        const double UNDERRANGE = -327;
        const double OVERLOAD = 327;
        /// <summary>
        /// In hundredths of a dB, so a band must exceed its louder neighbour by more than 5 dB.
        /// </summary>
        const short DM_TONE_SEEK_CRITERION = 500;

        public CPBToneDM()
        {
        }

        public static CPBToneDM Instance()
        {
            if (instance == null)
                instance = new CPBToneDM();
            return instance;
        }

        public static CPBToneDM ViewerInstance()
        {
            if (viewerInstance == null)
                viewerInstance = new CPBToneDM();
            return viewerInstance;
        }

        /// <summary>
        /// Ths method converts dB value into phon
        /// </summary>
        /// <param name="dBValue">dB</param>
        /// <param name="frequencyId">frequency Index</param>
        /// <returns>phon value</returns>
        private double dBToPhon(double dBValue, short frequencyId)
        {
            short currentId = frequencyId;
            double phonValue = 0;
            int frequencyIndex = 0;
            double equivalenceDifferenceValue = 0;
            // Tests run in order and the first match wins: below 20 Hz is not defined, then levels
            // above 120 dB up to 1 kHz, 110 dB up to 8 kHz and 100 dB up to 12.5 kHz overload,
            // then bands above 12.5 kHz are not defined. Because overload is tested first, a 12.5
            // kHz band above 100 dB gives OVERLOAD even in diffuse mode.
            if (ToneISO226Version == ToneISO226RefVersion.ISO_1987_DiffuseField || ToneISO226Version == ToneISO226RefVersion.ISO_1987_FreeField)
            {
                if (currentId < LookUpTable.FrequencyToId(20, ref bandValue))
                {
                    phonValue = NOTDEFINED;
                }
                else if (currentId <= LookUpTable.FrequencyToId(1000, ref bandValue) && dBValue > 120)
                {
                    phonValue = OVERLOAD;
                }
                else if (currentId > LookUpTable.FrequencyToId(1000, ref bandValue) && currentId <= LookUpTable.FrequencyToId(8000, ref bandValue) && dBValue > 110)
                {
                    phonValue = OVERLOAD;
                }
                else if (currentId > LookUpTable.FrequencyToId(8000, ref bandValue) && currentId <= LookUpTable.FrequencyToId(12500, ref bandValue) && dBValue > 100)
                {
                    phonValue = OVERLOAD;
                }
                else if (currentId > LookUpTable.FrequencyToId(12500, ref bandValue))
                {
                    phonValue = NOTDEFINED;
                }
                else
                {
                    bool isDiffuse = false;
                    if (ToneISO226Version == ToneISO226RefVersion.ISO_1987_DiffuseField)
                    {
                        isDiffuse = true;
                    }
                    // In diffuse mode the 12.5 kHz band is reported as not defined instead of
                    // being looked up.
                    if (isDiffuse && currentId == LookUpTable.FrequencyToId(12500, ref bandValue))
                    {
                        phonValue = NOTDEFINED;
                    }
                    else
                    {
                        // The curve tables start at the 20 Hz band, which is index 0.
                        frequencyIndex = currentId - LookUpTable.FrequencyToId(20, ref bandValue);
                        equivalenceDifferenceValue = isDiffuse ? LookUpTable.ThresholdDiffereceF_1987[frequencyIndex] : LookUpTable.ThresholdF_1987[frequencyIndex];
                        // Loudness level is 4.2 + alfa·x / (1 + beta·x), with x the level above
                        // the band's threshold; PhonTodB inverts this exact expression.
                        phonValue =
                            4.2 + (LookUpTable.AlfaF_1987[frequencyIndex] * (dBValue - equivalenceDifferenceValue)) / (1 + LookUpTable.BetaF_1987[frequencyIndex] * (dBValue - equivalenceDifferenceValue));
                        // A result below 4.2 means the fraction went negative, and NaN comes from
                        // 0/0; both become UNDERRANGE, and anything else is rounded to 0.1 phon.
                        if (phonValue < 4.2 || double.IsNaN(phonValue))
                        {
                            phonValue = UNDERRANGE;
                        }
                        else
                        {
                            phonValue = Math.Round(phonValue, 1);
                        }
                    }
                }
            }
            else //Implementing ISO 2003
            {
                //In ISO 5007 until 1990, the range of equal loudness was only up to 10 kHz. Now the range is up to 12.5 kHz.
                if (currentId < LookUpTable.FrequencyToId(20, ref bandValue))
                {
                    phonValue = NOTDEFINED;
                }
                else if (currentId <= LookUpTable.FrequencyToId(1000, ref bandValue) && dBValue > 120)
                {
                    phonValue = OVERLOAD;
                }
                else if (currentId > LookUpTable.FrequencyToId(1000, ref bandValue) && currentId <= LookUpTable.FrequencyToId(8000, ref bandValue) && dBValue > 110)
                {
                    phonValue = OVERLOAD;
                }
                else if (currentId > LookUpTable.FrequencyToId(8000, ref bandValue) && currentId <= LookUpTable.FrequencyToId(12500, ref bandValue) && dBValue > 100)
                {
                    phonValue = OVERLOAD;
                }
                else if (currentId >= LookUpTable.FrequencyToId(12500, ref bandValue))
                {
                    phonValue = NOTDEFINED;
                }
                else
                {
                    frequencyIndex = currentId - LookUpTable.FrequencyToId(20, ref bandValue);
                    double correctedDBValue = Math.Pow(0.4 * Math.Pow(10, ((dBValue + LookUpTable.BetaF_2003[frequencyIndex]) / 10.0) - 9), LookUpTable.AlfaF_2003[frequencyIndex]);
                    // The same term at the band's threshold plus 0.005076, so a level exactly at
                    // threshold leaves a difference of -0.005076 and ends as UNDERRANGE.
                    double transientThreshold = Math.Pow(0.4 * Math.Pow(10, ((LookUpTable.ThresholdF_2003[frequencyIndex] + LookUpTable.BetaF_2003[frequencyIndex]) / 10.0) - 9), LookUpTable.AlfaF_2003[frequencyIndex]) + 0.005076;
                    double correctValue = correctedDBValue - transientThreshold;
                    // A difference of 0.01 gives 40·(-2) + 94 = 14 phon. A negative difference
                    // gives NaN and zero gives -Infinity, and both are caught below as UNDERRANGE.
                    phonValue = 40 * Math.Log10(correctValue) + 94;

                    if (phonValue < 4.2 || double.IsNaN(phonValue))
                    {
                        phonValue = UNDERRANGE;
                    }
                    else
                    {
                        phonValue = Math.Round(phonValue, 1);
                    }
                }
            }
            return phonValue;
        }

        /// <summary>
        /// This method converts Phone value into dB
        /// </summary>
        /// <param name="phonValue">Phon value</param>
        /// <param name="frequencyId">frequency index</param>
        /// <returns>dB value</returns>
        public double PhonTodB(double phonValue, short frequencyId)
        {
            // Called by ISOPhonTest for every band with the candidate's phon value, to get the
            // level that band would need.
            short currentId = frequencyId;
            double dBValue = 0;
            int frequencyIndex = 0;
            double equivalenceDifferenceValue = 0;

            if (ToneISO226Version == ToneISO226RefVersion.ISO_1987_DiffuseField || ToneISO226Version == ToneISO226RefVersion.ISO_1987_FreeField)
            {
                if (currentId < LookUpTable.FrequencyToId(20, ref bandValue))
                {
                    dBValue = NOTDEFINED;
                }
                else if (currentId <= LookUpTable.FrequencyToId(20, ref bandValue) && phonValue > 80)
                {
                    dBValue = OVERLOAD;
                }
                else if (currentId <= LookUpTable.FrequencyToId(25, ref bandValue) && phonValue > 90)
                {
                    dBValue = OVERLOAD;
                }
                else if (currentId <= LookUpTable.FrequencyToId(40, ref bandValue) && phonValue > 100)
                {
                    dBValue = OVERLOAD;
                }
                else if (currentId <= LookUpTable.FrequencyToId(400, ref bandValue) && phonValue > 110)
                {
                    dBValue = OVERLOAD;
                }
                else if (currentId > LookUpTable.FrequencyToId(1000, ref bandValue) && currentId <= LookUpTable.FrequencyToId(2500, ref bandValue) && phonValue > 110)
                {
                    dBValue = OVERLOAD;
                }
                else if (currentId >= LookUpTable.FrequencyToId(5000, ref bandValue) && phonValue > 110)
                {
                    dBValue = OVERLOAD;
                }
                else if (currentId >= LookUpTable.FrequencyToId(8000, ref bandValue) && phonValue > 100)
                {
                    dBValue = OVERLOAD;
                }
                else if (currentId >= LookUpTable.FrequencyToId(10000, ref bandValue) && phonValue > 90)
                {
                    dBValue = OVERLOAD;
                }
                else if (currentId > LookUpTable.FrequencyToId(12500, ref bandValue))
                {
                    dBValue = NOTDEFINED;
                }
                else
                {
                    bool isDiffuse = false;
                    if (ToneISO226Version == ToneISO226RefVersion.ISO_1987_DiffuseField)
                    {
                        isDiffuse = true;
                    }
                    if (isDiffuse && currentId == LookUpTable.FrequencyToId(12500, ref bandValue))
                    {
                        dBValue = NOTDEFINED;
                    }
                    else
                    {
                        frequencyIndex = currentId - LookUpTable.FrequencyToId(20, ref bandValue);
                        equivalenceDifferenceValue = isDiffuse ? LookUpTable.ThresholdDiffereceF_1987[frequencyIndex] : LookUpTable.ThresholdF_1987[frequencyIndex];
                        // Solving P - 4.2 = alfa·x / (1 + beta·x) for x and adding the threshold T
                        // gives this expression, which equals T + (P - 4.2) / (alfa - beta·(P -
                        // 4.2)). Where beta·(P - 4.2) equals alfa, the division gives infinity or
                        // NaN.
                        dBValue =
                            (
                            ((phonValue - 4.2) * LookUpTable.BetaF_1987[frequencyIndex] * equivalenceDifferenceValue) -
                            LookUpTable.AlfaF_1987[frequencyIndex] * equivalenceDifferenceValue - phonValue + 4.2)
                             / ((phonValue - 4.2) * LookUpTable.BetaF_1987[frequencyIndex] - LookUpTable.AlfaF_1987[frequencyIndex]);

                        dBValue = Math.Round(dBValue, 1);
                    }
                }
            }
            else //Implementing ISO 2003 
            {
                if (currentId < LookUpTable.FrequencyToId(20, ref bandValue))
                {
                    dBValue = NOTDEFINED;
                }
                else if (currentId <= LookUpTable.FrequencyToId(400, ref bandValue) && phonValue > 110)
                {
                    dBValue = OVERLOAD;
                }
                else if (currentId > LookUpTable.FrequencyToId(1000, ref bandValue) && (currentId <= LookUpTable.FrequencyToId(2500, ref bandValue) && phonValue > 110))
                {
                    dBValue = OVERLOAD;
                }
                else if (currentId >= LookUpTable.FrequencyToId(5000, ref bandValue) && phonValue > 110)
                {
                    dBValue = OVERLOAD;
                }
                else if (currentId >= LookUpTable.FrequencyToId(8000, ref bandValue) && phonValue > 100)
                {
                    dBValue = OVERLOAD;
                }
                else if (currentId >= LookUpTable.FrequencyToId(10000, ref bandValue) && phonValue > 90)
                {
                    dBValue = OVERLOAD;
                }
                else if (currentId >= LookUpTable.FrequencyToId(12500, ref bandValue))
                {
                    dBValue = NOTDEFINED;
                }
                else
                {
                    frequencyIndex = currentId - LookUpTable.FrequencyToId(20, ref bandValue);

                    // Exact double equality, so only phon values of exactly 100 or 90 are
                    // affected; a value such as 99.9 goes on to the formula.
                    if (phonValue == 100 && frequencyIndex >= 18)
                    {
                        dBValue = NOTDEFINED;
                    }
                    else if (phonValue == 90 && frequencyIndex >= 24)
                    {
                        dBValue = NOTDEFINED;
                    }
                    else
                    {
                        // Inverse of the 2003 formula: 0.00447·(10^(0.025·P) - 1.14) plus the
                        // threshold term (0.4·10^((T + BetaF)/10 - 9))^AlfaF, then
                        // (10/AlfaF)·log10 of that sum, minus BetaF, plus 94. For P = 40,
                        // 10^(0.025·40) = 10, so the first part is 0.00447·8.86 ≈ 0.0396.
                        double kf = 0.00447;
                        double q11 = Math.Pow(10, 0.025 * phonValue) - 1.14;
                        double corValue = ((LookUpTable.ThresholdF_2003[frequencyIndex] + LookUpTable.BetaF_2003[frequencyIndex]) / 10) - 9;
                        double corThr = 0.4 * Math.Pow(10, corValue);
                        double dr = Math.Pow(corThr, LookUpTable.AlfaF_2003[frequencyIndex]);
                        double q12 = kf * q11 + dr;
                        dBValue = (10 / LookUpTable.AlfaF_2003[frequencyIndex]) * Math.Log10(q12) - LookUpTable.BetaF_2003[frequencyIndex] + 94;
                        dBValue = Math.Round(dBValue, 1);
                    }
                }
            }
            return dBValue;
        }

        /// <summary>
        /// This method does the tone assessmet for dispersion measure
        /// </summary>
        /// <param name="toneResult">array of 0 and 1 that indicates the result</param>
        /// <param name="spectrumData">Spectrum data</param>
        /// <returns>number of transient found</returns>
        public int DoToneAssessment(ref short[] toneResult, short[] spectrumData)
        {
            int isoTAResult = 0;
            short criteria = 0;
            short spectrumValue = 0;
            // Clears the whole result array, which needs at least spectrumData.Length - 1 entries
            // since bands up to Length - 2 are written.
            for (int i = 0; i < toneResult.Length; i++)
            {
                toneResult[i] = 0;
            }

            // The first and last bands are never candidates, and a spectrum of fewer than three
            // values gives 0.
            for (short i = 1; i < spectrumData.Length - 1; i++)
            {
                // criteria becomes the louder neighbour. For neighbours 6000 and 6200 and a band
                // at 6800 the excess is 600, above 500, so the band goes on to the loudness test.
                criteria = spectrumData[i - 1];
                spectrumValue = spectrumData[i + 1];
                if (spectrumValue > criteria)
                {
                    criteria = spectrumValue;
                }
                spectrumValue = spectrumData[i];
                if ((spectrumValue - criteria) > DM_TONE_SEEK_CRITERION)
                {
                    // The array index is used as the band id by both conversions, so
                    // spectrumData[0] must be the band that id 0 denotes for the current
                    // bandValue.
                    if (ISOPhonTest(spectrumData, i))
                    {
                        toneResult[i] = 1;
                        isoTAResult++;
                    }

                }
            }
            return isoTAResult;
        }

        /// <summary>
        /// This method does the equal loudness test
        /// </summary>
        /// <param name="spectrumData">spectrum data from CPB calculator</param>
        /// <param name="index">index starting from low frequency of the spectrum</param>
        /// <returns>true if transient found</returns>
        private bool ISOPhonTest(short[] spectrumData, short index)
        {
            bool isoPhonTestResult = true;
            double phonValue = 0;
            double dBDataValue = 0;
            phonValue = dBToPhon(spectrumData[index] / 100d, index);
            // A band the curves do not cover, such as one below 20 Hz, cannot be checked and is
            // kept as a tone.
            if (phonValue == NOTDEFINED)
            {
                isoPhonTestResult = true;
            }
            else // convert the phon value into db value for all the frequencies and check the against the spectrum data
            {
                // Every other interior band is compared, not just the neighbours; once the result
                // is set to false it stays false.
                for (short i = 1; i < spectrumData.Length - 1; i++)
                {
                    dBDataValue = PhonTodB(phonValue, i);
                    if (double.IsNaN(dBDataValue) || dBDataValue == NOTDEFINED)
                    {
                        continue;
                    }
                    else if (spectrumData[i] > (dBDataValue * 100) && index != i)
                    {
                        isoPhonTestResult = false;
                    }
                }
            }
            return isoPhonTestResult;
        }
    }
}
