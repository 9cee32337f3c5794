using DORRIBEX.Shared.Core.Enums;
using System;

namespace DORRIBEX.Shared.Core.Models
{
    /// <summary>
    /// According to ISO 1996-2:2017 part 2.4.1.3
    /// https://www.iso.org/obp/ui#iso:std:iso-iec:ts:12999:ed-2:v1:en
    /// 
    /// Meteorological conditions: The standard ISO 1996-2 part 2.4.1.3 residual correction for wind, rain, and temperature,
    /// which was performed by the Nord2000 subprogram Ambicorr, depend on the ambient noise level measured alone without wind screen.
    /// In Nord2000, the correction for wind, rain, and temperature shall be limited to LAmbient - LResidual values between 3 and 15 dB.
    /// If LAmbient - LResidual is below 3 dB, the procedure shall assume that LResidual from the instrument is poor and it will use a correction of 3 dB.
    /// If LAmbient - LResidual exceeds 15 dB, the procedure shall assume no correction can be made for wind, rain and temperature influence.
    /// 
    /// According to ISO 1996-2:2017 part 4.4.2.3
    /// https://www.iso.org/obp/ui/#iso:std:iso:1996:-2:ed-3:v1:en
    /// 
    /// Meteorological conditions: 
    /// When the method of subclause A.2.4.1 is used to evaluate the background noise level with a windscreen (or without a windscreen[2]), the mean sound pressure level shall be corrected for the presence of wind-induced instrument noise.if the mean sound pressure level difference between the sum and the residual exceeds 5 dB, no correction shall be made. Otherwise the level of the windscreen-on (or windscreen-off(2)) result shall be corrected as described in part 2(4.4.1.3).
    /// </summary>
    public static class ResidualCorrection
    {
        /// <summary>
        /// Selects the standard in use, but the calculation below reads only the active flag and
        /// the three limits.
        /// </summary>
        public static ResidualCorrectionStandards Standard { get; set; }

        /// <summary>
        /// When false, CalculateCorrection always returns NoCorrection with zero, whatever the
        /// inputs.
        /// </summary>
        public static bool CorrectionActive { get; set; }

        /// <summary>
        /// In dB
        /// </summary>
        public static double MinLevelDifference { get; set; }

        /// <summary>
        /// In dB
        /// </summary>
        public static double MaxLevelDifference { get; set; }

        /// <summary>
        /// In dB
        /// </summary>
        public static double MaxCorrection { get; set; }

        /// <summary>
        /// Calculates corrected ambient level
        /// </summary>
        /// <param name="ambient">Ambient value in dB</param>
        /// <param name="residual">Residual value in dB</param>
        /// <returns>Calculated values using residual correction standard method</returns>
        public static (ResidualCorrectionStatus Status, float Corrected) CalculateCorrection(float ambient, float residual)
        {
            //No corrections
            if (!CorrectionActive)
                return (ResidualCorrectionStatus.NoCorrection, 0);

            // NaN in either level would fall through both limit checks, because comparisons with
            // NaN are false, and reach the formula.
            if (float.IsNaN(ambient) || float.IsNaN(residual))
                return (ResidualCorrectionStatus.NoCorrection, 0);

            // The difference decides the branch: above MaxLevelDifference nothing is corrected,
            // below MinLevelDifference the fixed MaxCorrection is returned. Equal to either limit
            // counts as within range.
            var difference = ambient - residual;

            //If LAmbient – LResidual exceeds 15 dB, the procedure shall assume no correction can be made for wind, rain and temperature influence.
            if (difference > MaxLevelDifference)
                return (ResidualCorrectionStatus.NoCorrection, 0);

            //If LAmbient – LResidual is below 3 dB, the procedure shall use the maximum correction.
            else if (difference < MinLevelDifference)
                return (ResidualCorrectionStatus.BelowMinLevel, (float)MaxCorrection);

            //If LAmbient – LResidual is between the limits, the following formula shall be used: 
            //10*log10(10.0^(ambient/10.0)-10.0^(residual/10.0))
            return (ResidualCorrectionStatus.Correction, (float)(ambient - (10 * Math.Log10(Math.Pow(10, (ambient / 10f)) - Math.Pow(10, (residual / 10f))))));
        }
    }
}
