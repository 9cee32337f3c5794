/*
 * Collects the outcome of a tone search: a list of per-tone results, plus a summary of the
 * dominant critical band, its delta values, and a regression line's bounds and coefficients.
 * Values are only stored here; no member computes or checks them.
 */
using System.Collections;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
	public class ToneObject
	{
		/// <summary>
		/// The list is an untyped ArrayList, so elements come back as object and need a cast when
		/// read. The constructor replaces this null with an empty list.
		/// </summary>
		private ArrayList toneResultData = null;
		/// <summary>
		/// Kept separately from ToneResultData.Count, and nothing here keeps the two equal, so code
		/// that adds results must also set this count.
		/// </summary>
		private int toneCount = 0;
		private double toneAdjustment = 0;

		private double dominantCriticalBandStartFrequency = 0;
		private double dominantCriticalBandEndFrequency = 0;
		private double dominantCriticalBandCentreFrequency = 0;
		private double dominantCriticalBandWidth = 0;
		/// <summary>
		/// These share names with the per-tone regression properties, but nothing here copies
		/// values between a ToneObject and its entries.
		/// </summary>
		private int regressionLineStartIndex = 0;
		private int regressionLineEndIndex = 0;
		private double regressionLineSlope = 0;
		private double regressionLineConstant = 0;

		private double dominantDeltaLtn = 0;
		private double dominantDeltaLtnCriteria = 0;

		public ToneObject()
		{
			toneResultData = new ArrayList();
		}

		public int ToneCount
		{
			set
			{
				toneCount = value;
			}
			get
			{
				return toneCount;
			}
		}

		/// <summary>
		/// The setter accepts any list, including null, and replaces the constructor's empty list.
		/// </summary>
		public ArrayList ToneResultData
		{
			set
			{
				toneResultData = value;
			}
			get
			{
				return toneResultData;
			}
		}

		public double ToneAdjustment
		{
			set
			{
				toneAdjustment = value;
			}
			get
			{
				return toneAdjustment;
			}
		}

		public double DominantCriticalBandStartFrequency
		{
			set
			{
				dominantCriticalBandStartFrequency = value;
			}
			get
			{
				return dominantCriticalBandStartFrequency;
			}
		}

		public double DominantCriticalBandEndFrequency
		{
			set
			{
				dominantCriticalBandEndFrequency = value;
			}
			get
			{
				return dominantCriticalBandEndFrequency;
			}
		}

		public double DominantCriticalBandCentreFrequency
		{
			set
			{
				dominantCriticalBandCentreFrequency = value;
			}
			get
			{
				return dominantCriticalBandCentreFrequency;
			}
		}

		public double DominantCriticalBandWidth
		{
			set
			{
				dominantCriticalBandWidth = value;
			}
			get
			{
				return dominantCriticalBandWidth;
			}
		}

		public int RegressionLineStartIndex
		{
			set
			{
				regressionLineStartIndex = value;
			}
			get
			{
				return regressionLineStartIndex;
			}
		}

		public int RegressionLineEndIndex
		{
			set
			{
				regressionLineEndIndex = value;
			}
			get
			{
				return regressionLineEndIndex;
			}
		}

		public double RegressionLineSlope
		{
			set
			{
				regressionLineSlope = value;
			}
			get
			{
				return regressionLineSlope;
			}
		}

		public double RegressionLineConstant
		{
			set
			{
				regressionLineConstant = value;
			}
			get
			{
				return regressionLineConstant;
			}
		}

        public double DominantDeltaLtn
        {
            set
            {
				dominantDeltaLtn = value;
            }
            get
            {
				return dominantDeltaLtn;
            }
        }

		public double DominantDeltaLtnCriteria
        {
			set
            {
				dominantDeltaLtnCriteria = value;
            }
			get
            {
				return dominantDeltaLtnCriteria;
            }
        }
    }
}
