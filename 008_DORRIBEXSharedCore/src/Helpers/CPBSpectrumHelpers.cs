/*
 * Keeps per-instrument band settings in two static dictionaries and uses them to cut a spectrum
 * and its axis descriptor down to that instrument's band range, beside helpers that compare
 * spectra and collect broadband weighting labels. AdjustAxisDescriptor changes nothing until both
 * SetMixedOctaves and SetBandProperties have been called for the instrument, so
 * AdjustSpectrumBands also returns its input until then. AdjustSpectrumBands takes its new axis
 * from AdjustAxisDescriptor and then repeats that method's first-band rule to find where copying
 * starts, so the two rules must stay in step.
 */
using System.Linq;

namespace DORRIBEX.Shared.Core.Helpers
{
	using System;
	using System.Collections.Generic;
	using PRIROLOR.Platform.Data.Peltavel;
	using Models;

    public static class CPBSpectrumHelpers
    {
	    /// <summary>
	    /// Per-instrument flag that, together with a delta of 1, makes the band indices get divided
	    /// by three.
	    /// </summary>
	    private static Dictionary<string, bool> _mixedOctaves = new ();
	    /// <summary>
	    /// Inclusive first and last band index per instrument; set through SetBandProperties.
	    /// </summary>
	    private static Dictionary<string, (int From, int To)> _bandProperties = new ();
	    public static bool IsEqual(CPBSpectrum sp1, CPBSpectrum sp2)
        {
	        // Returns false when either spectrum is null, including when both are.
	        if(sp1 == null || sp2 == null) return false;
	        var data1 = sp1.Values;
	        var data2 = sp2.Values;
            if (data1.Length != data2.Length) return false;
            // A NaN in only one of the two spectra at the same index makes them unequal. A NaN in
            // both gives a difference of NaN, which fails the comparison, so the pair counts as
            // equal. Any other difference greater than double.Epsilon makes them unequal.
            return !data1.Where((t, i) => float.IsNaN(t) ^ float.IsNaN(data2[i]) || Math.Abs(t - data2[i]) > double.Epsilon).Any();
        }

        public static AxisDescriptor GetLowestAxisDescriptor(this AxisDescriptor self, AxisDescriptor comparedDescriptor)
        {
	        // A null descriptor compares as int.MaxValue, so self wins, and self also wins a tie.
	        var comparisonValue = comparedDescriptor?.FrequencyAsInt(comparedDescriptor.FirstValue) ?? int.MaxValue;
	        var thisValue = self.FrequencyAsInt(self.FirstValue);
	        return thisValue <= comparisonValue ? self : comparedDescriptor;
        }

        public static List<(AcousticalWeightingType, string)> GetUniqueOrderedAcousticalWeightings(this List<BroadbandValue>[] bbParameters)
        {
	        if (bbParameters == null) return new List<(AcousticalWeightingType, string)>();
	        var nonNullList = bbParameters.Where(bb => bb != null && bb.Count > 0);
	        // Skips null and empty lists, removes duplicate (weighting, name) pairs, then sorts by
	        // the length of the enum name and then by enum value.
	        return nonNullList
		        .SelectMany(bb => bb)
		        .Select(bb => (bb.Weighting, bb.DisplayName))
		        .Distinct()
		        .OrderBy(bb => bb.Weighting.ToString().Length)
		        .ThenBy(x => x.Weighting)
		        .ToList();
        }

        /// <summary>
        /// Same as the overload above, but works on display names only and sorts by length, then by
        /// the default string order.
        /// </summary>
        public static List<string> GetUniqueOrderedAcousticalWeightings(this List<(double BroadbandValue, string DisplayName)>[] bbParameters)
        {
	        if (bbParameters == null) return new List<string>();
	        var nonNullList = bbParameters.Where(bb => bb != null && bb.Count > 0);
	        return nonNullList
		        .SelectMany(bb => bb)
		        .Select(bb => bb.DisplayName)
		        .Distinct()
		        .OrderBy(bb => bb.Length)
		        .ThenBy(x => x)
		        .ToList();
        }

        public static CPBSpectrum AdjustSpectrumBands(this CPBSpectrum self, string instrument)
        {
            if (self == null || instrument == null) return self;
            try
            {
                var descriptor = AdjustAxisDescriptor(self.AxisDescriptor, instrument);
            
                // An unchanged first value and band count means no trimming is needed, which also
                // covers instruments with no stored settings.
                if (self.AxisDescriptor.FirstValue == descriptor.FirstValue 
                    && self.AxisDescriptor.NoOfBands == descriptor.NoOfBands) return self;
            
                var (firstBand, lastBand) = _bandProperties[instrument];
                var values = new float[descriptor.NoOfBands];

                // Must match the first-band rule in AdjustAxisDescriptor. For example, firstBand 5
                // gives an offset of (5+1)/3 = 2 when the rule applies, and 5 otherwise.
                var startOffset = descriptor.Delta == 1 && (_mixedOctaves[instrument] || lastBand > self.AxisDescriptor.NoOfBands)
                    ? (firstBand + 1) / 3 : firstBand;
                for (var i = 0; i < descriptor.NoOfBands; i++)
                    values[i] = self.Values[i + startOffset];

                return new CPBSpectrum
                {
                    Instrument = self.Instrument,
                    Values = values,
                    AxisDescriptor = descriptor,
                    ParameterName = self.ParameterName,
                    BBParameters = self.BBParameters,
                    LocalName = self.LocalName
                };
            }
            catch
            {
                // Any failure, such as an offset that runs past the end of Values, returns the
                // spectrum unchanged.
                return self;
            }
        }

        public static void SetMixedOctaves(string instrument, bool mixedOctaves)
        {
	        if (_mixedOctaves.ContainsKey(instrument)) _mixedOctaves[instrument] = mixedOctaves;
	        else _mixedOctaves.Add(instrument, mixedOctaves);
        }

        /// <summary>
        /// Returns the live dictionary itself, so changes made by callers reach
        /// AdjustAxisDescriptor.
        /// </summary>
        public static Dictionary<string, (int FirstBand, int LastBand)> BandProperties => _bandProperties;

        public static void SetBandProperties(string instrument, (int FirstBand, int LastBand) bandProperties)
        {
	        if (_bandProperties.ContainsKey(instrument)) _bandProperties[instrument] = bandProperties;
	        else _bandProperties.Add(instrument, bandProperties);
        }

        public static AxisDescriptor AdjustAxisDescriptor(this AxisDescriptor self, string instrument)
        {
	        if (self == null || instrument == null) return self;
	        if (!_mixedOctaves.ContainsKey(instrument) || !_bandProperties.ContainsKey(instrument)) return self;

	        var adjust = _mixedOctaves[instrument];
	        var (firstBand, lastBand) = _bandProperties[instrument];
	        // Both ends are inclusive, so bands 5 to 29 give 25 bands.
	        var noOfBands = lastBand - firstBand + 1;

	        // Applies only when the delta is 1 and either mixed octaves are set or the stored last
	        // band lies past the descriptor's band count.
	        if (self.Delta == 1 && (adjust || lastBand > self.NoOfBands))
	        {
		        // Example: first 5 and last 29 become (5+1)/3 = 2 and (29-1)/3 = 9, which gives 8
		        // bands.
		        firstBand = (firstBand + 1) / 3;
		        lastBand = (lastBand - 1) / 3;
		        noOfBands = lastBand - firstBand + 1;
	        }
	        // Moves the first value forward by the first band index and keeps the delta, base-two
	        // flag and axis type.
	        return new AxisDescriptor(self.AxisType, self.FirstValue + firstBand, self.Delta, noOfBands, self.IsBaseTwo);
        }
    }
}
