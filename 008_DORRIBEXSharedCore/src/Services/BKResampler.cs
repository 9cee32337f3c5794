using System;
using NAudio.Dsp;

namespace DORRIBEX.Shared.Core.Services
{
    /// <summary>
    /// Resampler for double samples (FFTService's block resampling) on top of NAudio's WDL resampler,
    /// which works in float: the samples are converted on the way in and out.
    /// </summary>
    public class BKResampler
    {
        private readonly WdlResampler _resampler = new WdlResampler();
        private float[] _floatInBuffer;
        private int _floatInOffset;
        private double[] _inBuffer;

        public BKResampler(bool interp, int filtercnt, bool sinc, int sincSize = 64, int sincInterpSize = 32)
        {
            _resampler.SetMode(interp, filtercnt, sinc, sincSize, sincInterpSize);
        }

        public void SetRates(double rateIn, double rateOut) => _resampler.SetRates(rateIn, rateOut);

        /// <summary>
        /// Returns how many input samples are wanted for outSamples output samples; the caller writes
        /// them into inBuffer from inBufferOffset.
        /// </summary>
        public int ResamplePrepare(int outSamples, int nch, out double[] inBuffer, out int inBufferOffset)
        {
            var count = _resampler.ResamplePrepare(outSamples, nch, out _floatInBuffer, out _floatInOffset);
            if (_inBuffer == null || _inBuffer.Length != _floatInBuffer.Length)
                _inBuffer = new double[_floatInBuffer.Length];
            inBuffer = _inBuffer;
            inBufferOffset = _floatInOffset;
            return count;
        }

        /// <summary>
        /// Resamples the nsamplesIn samples written after ResamplePrepare; returns the number of output
        /// samples written to outBuffer.
        /// </summary>
        public int ResampleOut(double[] outBuffer, int outBufferIndex, int nsamplesIn, int nsamplesOut, int nch)
        {
            for (var i = 0; i < nsamplesIn * nch; i++)
                _floatInBuffer[_floatInOffset + i] = (float)_inBuffer[_floatInOffset + i];
            var floatOut = new float[nsamplesOut * nch];
            var written = _resampler.ResampleOut(floatOut, 0, nsamplesIn, nsamplesOut, nch);
            for (var i = 0; i < written * nch; i++)
                outBuffer[outBufferIndex + i] = floatOut[i];
            return written;
        }
    }
}
