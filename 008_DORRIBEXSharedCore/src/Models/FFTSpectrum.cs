using System;
using System.Collections.Generic;

namespace DORRIBEX.Shared.Core.Models
{
    /// <summary>
    /// Holds an FFT spectrum as parallel arrays of frequency and magnitude.
    /// </summary>
    public class FFTSpectrum
    {
        public double[] Frequencies { get; set; } = null;

        public double[] Magnitude { get; set; } = null;

        public string Unit { get; set; } = "20 µPa";

        public bool IsVibration { get; set; } = false;

        /// <summary>
        /// Makes a deep copy of both arrays. Both arrays are sized from Frequencies, so Magnitude
        /// must not be longer than Frequencies. Unit is copied as well.
        /// </summary>
        public FFTSpectrum(FFTSpectrum oldspectrum)
        {
            Frequencies = new double[oldspectrum.Frequencies.Length];
            Magnitude = new double[oldspectrum.Frequencies.Length];
            oldspectrum.Frequencies.CopyTo(Frequencies, 0);
            oldspectrum.Magnitude.CopyTo(Magnitude, 0);
            IsVibration = oldspectrum.IsVibration;
            Unit = oldspectrum.Unit;
        }

        public FFTSpectrum()
        {
        }
    }
}
