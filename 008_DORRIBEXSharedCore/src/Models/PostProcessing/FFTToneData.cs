/*
 * Holds the results for one detected tone as a plain mutable record. It stores the tone's
 * frequency and levels, the critical band around it (as spectrum indices and as frequencies), a
 * regression line's slope and constant, audibility values and display strings. Every property is a
 * bare get/set pair with no validation or derivation, so whatever computes a tone must fill in
 * each value itself. The tone line and critical band indices are internal, so only code in the
 * same assembly can set or read them.
 */
namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
	public class FFTToneData
	{
		private bool isMostProminentTone;
		/// <summary>
		/// Index-based bounds are stored apart from the frequency-based bounds below, and nothing
		/// in this class keeps a start index matching its start frequency.
		/// </summary>
		private int toneLineIndex;
		private int criticalBandStartIndex;
		private int criticalBandEndIndex;
		private int regressionLineStartIndex;
		private int regressionLineEndIndex;

		private double toneFrequency;
		private double totaltoneLevel;
		private double puretoneLevel;
		private double maskingNoiseLevel;
		private double audibility;
		private double criticalBandWidth;
		private double criticalBandCentreFrequency;
		private double criticalBandStartFrequency;
		private double criticalBandEndFrequency;
		/// <summary>
		/// Slope and constant are only stored; no member here evaluates the line.
		/// </summary>
		private double regressionLineSlope;
		private double regressionLineConstant;

		/// <summary>
		/// DeltaLtn and its criteria value sit side by side, but this class never compares them.
		/// </summary>
		private double deltaLtn;
		private double deltaLtnCriteria;
		private double adjustment;
		private double bandLevel;
		/// <summary>
		/// The five string fields are not set in the constructor, so they stay null until assigned
		/// and readers must allow for that.
		/// </summary>
		private string audibilityName;
		private string audibilityTooltip;
		private string tonelevelTooltip;
		private string masklevelTooltip;
		private string tonefrequencyTooltip;
		private double uncertainty;

		public FFTToneData()
		{
			// These assignments restate the defaults, since numeric fields already start at 0 and
			// bools at false. Fields left out, such as criticalBandWidth, the regression values
			// and adjustment, start at 0 as well.
			toneFrequency = 0;
			totaltoneLevel = 0;
			puretoneLevel = 0;
			criticalBandEndFrequency = 0;
			criticalBandStartFrequency = 0;
			maskingNoiseLevel = 0;
			audibility = 0;

			isMostProminentTone = false;
			toneLineIndex = 0;
			criticalBandStartIndex = 0;
			criticalBandEndIndex = 0;

            IsMultitone = false;
        }

		/// <summary>
		/// Nothing here ensures that only one tone in a collection is marked most prominent; that
		/// rule belongs to the caller.
		/// </summary>
		public bool IsMostProminentTone
        {
			set
            {
				isMostProminentTone = value;
            }
			get
            {
				return isMostProminentTone;			
			}
        }

		/// <summary>
		/// Unlike the regression line indices, this is internal, so code outside this assembly can
		/// neither read nor set the tone line index or the critical band indices.
		/// </summary>
		internal int ToneLineIndex
		{
			set
			{
				toneLineIndex = value;
			}
			get
			{
				return toneLineIndex;
			}
		}

		internal int CriticalBandStartIndex
		{
			set
			{
				criticalBandStartIndex = value;
			}
			get
			{
				return criticalBandStartIndex;
			}
		}

		internal int CriticalBandEndIndex
		{
			set
			{
				criticalBandEndIndex = value;
			}
			get
			{
				return criticalBandEndIndex;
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

		public double ToneFrequency
		{
			set
			{
				toneFrequency = value;
			}
			get
			{
				return toneFrequency;
			}
		}

		public double TotalToneLevel
		{
			set
			{
				totaltoneLevel = value;
			}
			get
			{
				return totaltoneLevel;
			}
		}

		public double PureToneLevel
		{
			set
			{
				puretoneLevel = value;
			}
			get
			{
				return puretoneLevel;
			}
		}

		public double Audibility
		{
			set
			{
				audibility = value;
			}
			get
			{
				return audibility;
			}
		}

		public double MaskingNoiseLevel
		{
			set
			{
				maskingNoiseLevel = value;
			}
			get
			{
				return maskingNoiseLevel;
			}
		}

		public double CriticalBandStartFrequency
		{
			set
			{
				criticalBandStartFrequency = value;
			}
			get
			{
				return criticalBandStartFrequency;
			}
		}

		public double CriticalBandEndFrequency
		{
			set
			{
				criticalBandEndFrequency = value;
			}
			get
			{
				return criticalBandEndFrequency;
			}
		}

        /// <summary>
        /// Stored independently of the start and end frequencies and never computed as end minus
        /// start, so changing one bound leaves this value as it was.
        /// </summary>
        public double CriticalBandWidth
        {
			set
            {
				criticalBandWidth = value;
            }
			get
            {
				return criticalBandWidth;
			}
        }
		/// <summary>
		/// Also stored rather than derived from the band edges.
		/// </summary>
		public double CriticalBandCentreFrequency
        {
			set
            {
				criticalBandCentreFrequency = value;
			}
			get
            {
				return criticalBandCentreFrequency;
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

		public double DeltaLtn
        {
			set
            {
				deltaLtn = value;
            }
			get
            {
				return deltaLtn;
            }
        }

		public double DeltaLtnCriteria
        {
			set
            {
				deltaLtnCriteria = value;
            }
			get
            {
				return deltaLtnCriteria;
            }
        }
		public double Adjustment
        {
            set
            {
				adjustment = value;
            }
			get
            {
				return adjustment;
            }
		}
		public double BandLevel
        {
			set
            {
				bandLevel = value;
            }
			get
            {
				return bandLevel;
            }
        }

		public string AudibilityName
        {
			set
            {
				audibilityName = value;
            }
			get
            {
				return audibilityName;
            }
        }
		public string AudibilityTooltip
        {
			set
            {
				audibilityTooltip = value;
            }
			get
            {
				return audibilityTooltip;
            }
        }
		public string TonelevelTooltip
        {
			set
            {
				tonelevelTooltip = value;
            }
			get
            {
				return tonelevelTooltip;
            }
        }

		public string MaskLevelTooltip
        {
			set
            {
				masklevelTooltip = value;
            }
			get
            {
				return masklevelTooltip;
            }
        }

		public string ToneFrequencyTooltip
        {
			set
            {
				tonefrequencyTooltip = value;
            }
			get
            {
				return tonefrequencyTooltip;
            }
        }

		/// <summary>
		/// Auto-property that the constructor sets to false, which is also its default.
		/// </summary>
		public bool IsMultitone { get; set; }

		/// <summary>
		/// Not assigned in the constructor, so it reads 0 until set.
		/// </summary>
		public double Uncertainty
        {
			set
            {
				uncertainty = value;
            }
			get
            {
				return uncertainty;
            }

        }
    }
}
