/*
 * Static helpers for FFT spectra: rescaling dB magnitudes into power, power spectral density or
 * energy spectral density, building the matching unit label, summing a spectrum into one overall
 * level, and computing total harmonic distortion. Sound levels are handled in dB against 20 µPa
 * for amplitudes and against its square for power-like scalings, while vibration spectra in
 * engineering units skip the dB conversion. GetFirstWithValue sets where rescaling starts, and
 * CalculatePowerSum reverses the per-bin density division of CalcPSD before summing.
 */
using PRIROLOR.Platform.Data;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Services;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    public class FFTSpectrumCalc
    {
        /// <summary>
        /// The 20 µPa reference pressure; the squared constant is its square in Pa², used for
        /// power-like scalings.
        /// </summary>
        private const double ReferencePressure = 2e-05;
        private const double ReferencePressureSquared = 4.0000000000000007e-10;

        /// <summary>
        /// Index of the first finite magnitude, searched from bin 1, so the scan never returns bin
        /// 0; it returns 0 for a missing spectrum and 1 when no bin is finite. The loop is bounded
        /// by the frequency array but indexes the magnitudes, so both arrays must be equally long.
        /// </summary>
        public static int GetFirstWithValue(FFTSpectrum spectrum)
        {
            if (spectrum?.Magnitude == null)
                return 0;

            for (var i = 1; i < spectrum.Frequencies.Length; i++)
                if (!double.IsNaN(spectrum.Magnitude[i]) && !double.IsNegativeInfinity(spectrum.Magnitude[i]) && !double.IsPositiveInfinity(spectrum.Magnitude[i]))
                    return i;

            // Fail safe
            return 1;
        }

        public static double GetFirstFrequencyWithValue(FFTSpectrum spectrum)
        {
            if (spectrum?.Frequencies == null)
                return 0;

            return spectrum.Frequencies[GetFirstWithValue(spectrum)];
        }

        /// <summary>
        /// Returns null for a missing spectrum, and bins before the first finite one keep their
        /// values. For sound, PWR changes only the unit label, while vibration in engineering units
        /// is squared per bin. PSD and ESD convert each level from dB re 20 µPa to linear, apply
        /// the density formula and convert back to dB re (20 µPa)².
        /// </summary>
        public static FFTSpectrum CalculateYScaling(FFTYScalings scaling, FFTSpectrum spectrum, double nbw, double observationTime, bool useEngineeringUnit)
        {
            if (spectrum?.Magnitude == null)
                return null;

            var firstValue = GetFirstWithValue(spectrum);

            var result = new FFTSpectrum(spectrum);

            if (scaling == FFTYScalings.PWR)
            {
                result.Unit = "400 pPa²";

                if (useEngineeringUnit && spectrum.IsVibration)
                {
                    for (var i = firstValue; i < spectrum.Magnitude.Length; i++)
                        result.Magnitude[i] = (result.Magnitude[i].ToEngineeringUnit() * result.Magnitude[i].ToEngineeringUnit()).FromEngineeringUnit();
                }
            }
            else if (scaling == FFTYScalings.PSD)
            {
                result.Unit = "400 pPa²/Hz";

                for (var i = firstValue; i < spectrum.Magnitude.Length; i++)
                    result.Magnitude[i] = useEngineeringUnit && spectrum.IsVibration
                                              ? CalcPSD(spectrum.Magnitude[i].ToEngineeringUnit(), nbw).FromEngineeringUnit()
                                              : CalcPSD(spectrum.Magnitude[i].FromdB(ReferencePressure, false), nbw).TodB(ReferencePressureSquared, true);
            }
            else if (scaling == FFTYScalings.ESD)
            {
                result.Unit = "400 pPa²s/Hz";

                for (var i = firstValue; i < spectrum.Magnitude.Length; i++)
                    result.Magnitude[i] = useEngineeringUnit && spectrum.IsVibration
                                              ? CalcESD(spectrum.Magnitude[i].ToEngineeringUnit(), observationTime, nbw).FromEngineeringUnit()
                                              : CalcESD(spectrum.Magnitude[i].FromdB(ReferencePressure, false), observationTime, nbw).TodB(ReferencePressureSquared, true);
            }

            return result;
        }

        /// <summary>
        /// Squaring value·√2 and halving gives value² / (nbw · FFTService.Bandwidth), so value 3
        /// with nbw 1.5 gives 9 / (1.5 · Bandwidth).
        /// </summary>
        private static double CalcPSD(double value, double nbw)
        {
            var rms = value * Math.Sqrt(2);
            return rms * rms / (2 * nbw * FFTService.Bandwidth);
        }

        /// <summary>
        /// Energy density is the power density times the observation time.
        /// </summary>
        private static double CalcESD(double value, double observationTime, double nbw) => CalcPSD(value, nbw) * observationTime;

        /// <summary>
        /// Vibration in engineering units returns the bare unit, and every other case gets a dB
        /// label: PSD for sound gives "dB/400 pPa²/Hz", and the default vibration case gives "dB/1µ
        /// " plus the vibration unit. Scalings other than PWR, PSD and ESD fall through to the
        /// amplitude unit.
        /// </summary>
        public static string GetUnit(bool isVibration, bool useEngineeringUnit, FFTYScalings scaling)
        {
            string unit;
            string prefix;

            switch (scaling)
            {
                case FFTYScalings.PWR:
                    unit = isVibration ? UnitHelper.UnitVibrationPWR : "400 pPa²";
                    prefix = isVibration ? "1p " : string.Empty;
                    break;

                case FFTYScalings.PSD:
                    unit = isVibration ? UnitHelper.UnitVibrationPSD : "400 pPa²/Hz";
                    prefix = isVibration ? "1p " : string.Empty;
                    break;

                case FFTYScalings.ESD:
                    unit = isVibration ? UnitHelper.UnitVibrationESD : "400 pPa²s/Hz";
                    prefix = isVibration ? "1p " : string.Empty;
                    break;

                default:
                    unit = isVibration ? UnitHelper.UnitVibration : "20 µPa";
                    prefix = isVibration ? "1µ " : string.Empty;
                    break;
            }

            return useEngineeringUnit & isVibration ? unit : "dB/" + prefix + unit;
        }

        /// <summary>
        /// Calculates the overall level for the spectrum.
        /// </summary>
        public static double CalculatePowerSum(double[] tempBuff, double noiseBandwidth, double AverageTime, FFTYScalings scaling)
        {
            #region local variables and last option if spectrum is empty

            // An empty spectrum has no level and yields NaN.
            if (!tempBuff.Any())
                return double.NaN;

            double avgFactor = noiseBandwidth;

            // Power-like scalings work on squared pressure; any other scaling, such as RMS, works
            // on pressure amplitudes.
            bool isSoundPressure = scaling is FFTYScalings.PWR or FFTYScalings.PSD or FFTYScalings.ESD;
            // Reverses the per-bin density division so every bin holds power again: PSD bins are
            // multiplied by nbw·Bandwidth, and ESD bins are additionally divided by the averaging
            // time.
            double multiplyFactor = scaling switch
                                    {
                                        FFTYScalings.PSD => noiseBandwidth * FFTService.Bandwidth,
                                        FFTYScalings.ESD => noiseBandwidth * FFTService.Bandwidth / AverageTime,
                                        _ => 1
                                    };

            #endregion

            // convert levels into pressure-square-unit
            double[] tmp = new double[tempBuff.Length];
            for (int i = 0; i < tmp.Length; i++)
                tmp[i] = multiplyFactor * tempBuff[i].FromdB(isSoundPressure ? ReferencePressureSquared : ReferencePressure, isSoundPressure);

            double result = 0;

            // check for single bin which fill contain negative infinity
            if (tmp[0] == double.MinValue)
            {
                // Only bin 0 is tested; when it holds double.MinValue, the result stays at
                // double.MinValue and is passed to TodB.
                result = double.MinValue;
            }
            else
            {
                double dTotalSpecPresSquare = 0;
                // A scaling not handled below leaves the result at 0 before the dB conversion.
                switch (scaling)
                {
                    // Squared amplitudes are summed, divided by the noise bandwidth, then rooted,
                    // so two bins of 1 Pa with nbw 2 give √(2/2) = 1 Pa.
                    case FFTYScalings.RMS:
                        for (int i = 0; i < tmp.Length; i++)
                            dTotalSpecPresSquare += (tmp[i] * tmp[i]); // square of pressure

                        result = Math.Sqrt(dTotalSpecPresSquare / avgFactor); // mean of square
                        break;

                    // After the factor above, PWR and PSD bins are already squared values and are
                    // added directly, so bins of 1e-3 and 2e-3 Pa² with nbw 1.5 give 2e-3 Pa².
                    case FFTYScalings.PWR:
                    case FFTYScalings.PSD:
                        for (int i = 0; i < tmp.Length; i++)
                            dTotalSpecPresSquare += (tmp[i]);

                        result = dTotalSpecPresSquare / avgFactor;
                        break;

                    // ESD multiplies the bandwidth-corrected power by the averaging time, turning
                    // the total back into an energy.
                    case FFTYScalings.ESD:
                        for (int i = 0; i < tmp.Length; i++)
                            dTotalSpecPresSquare += (tmp[i]);

                        result = dTotalSpecPresSquare / avgFactor * AverageTime;
                        break;
                }
            }

            // convert results back into dB
            return result.TodB(isSoundPressure ? ReferencePressureSquared : ReferencePressure, isSoundPressure);
        }

        /// <summary>
        /// Index 0 is the fundamental and the rest are harmonics, all as linear amplitudes. The
        /// result is the harmonics' root-sum-square as a percentage of the root-sum-square of all
        /// entries: fundamental 1 and one harmonic 0.1 give 0.1/√1.01·100 ≈ 9.95. A fundamental of
        /// double.MinValue returns 0.
        /// </summary>
        public static double CalculateTHD(double[] harmonicAmplitudes)
        {
            double THD = 0;
            double sum = 0;
            for (int i = 1; i < harmonicAmplitudes.Length; i++)
            {
                sum += harmonicAmplitudes[i] * harmonicAmplitudes[i];
            }
            double temp = Math.Sqrt(sum);

            if (harmonicAmplitudes[0] != double.MinValue)
            {
                double fundamental = harmonicAmplitudes[0] * harmonicAmplitudes[0];
                THD = temp / Math.Sqrt(sum + fundamental) * 100;
            }

            return THD;
        }
    }
}
