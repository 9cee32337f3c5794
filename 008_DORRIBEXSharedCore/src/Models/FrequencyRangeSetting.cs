/*
 * Describes a frequency range as band indices. One pair (BottomFrequency, TopFrequency) is used
 * for calculations and another (the Display properties) for what is shown, and counts, offsets and
 * fixed band positions are derived from them. Each derived value branches on BandwidthDelta == 1,
 * which divides index differences by 3 with integer division, against other values, which count
 * one per index. The parameterised constructors overwrite the calculation range after storing
 * their arguments.
 */
namespace DORRIBEX.Shared.Core.Models
{
    public class FrequencyRangeSetting
    {
        /// <summary>
        /// If user is using 'Extended Show Frequencies' subtract 4 from BottomFrequencyDisplay (which will be 100Hz in the frequency sum table)
        /// </summary>
        public int BottomFrequencyDisplayExtended => ExtendFrequencyRange ? BottomFrequencyDisplay - 4 : BottomFrequencyDisplay;

        /// <summary>
        /// AllowDisplayFrequencies selects between OffsetDisplay and Offset, because each returns 0
        /// when the other applies. It also zeroes both skipped-band counts when false.
        /// </summary>
        public bool AllowDisplayFrequencies { get; set; } = true;
        public bool UseDisplayFrequencies { get; set; } = true;

        public bool Display2ndBandwidth { get; set; }

        //<summary>
        //Index of the bottom frequency that should be used for FRF/NR calculations.
        //</summary>
        public int BottomFrequency { get; set; }

        //<summary>
        //Index of the bottom frequency that should be shown by default in listed info, frequency tables and graphs.
        //<para>
        //Index is relative to '0'. (i.e. Index = 0 == '1/1 1000Hz')
        //</para>
        //<example>BottomFrequencyDisplay = 9 == '1/3 50Hz'</example>
        //</summary>
        public int BottomFrequencyDisplay { get; set; } = 9;

        //<summary>
        //Index of the top frequency that should be used for FRF/NR calculations.
        //</summary>
        public int TopFrequency { get; set; }

        //<summary>
        //Index of the top frequency that should be shown by default in listed info, frequency tables and graphs.
        //<para>
        //Index is relative to '0'. (i.e. Index = 0 == '1/1 1000Hz')
        //</para>
        //<example>TopFrequencyDisplay = 24 == '1/1 2000 Hz'</example>
        //</summary>
        public int TopFrequencyDisplay { get; set; } = 24;

        public int BandwidthDelta { get; set; }
        public bool ExtendFrequencyRange { get; set; }

        /// <summary>
        /// Example: BottomFrequency 6 with delta 1 gives 6/3 + 4 = 6; BottomFrequency 0 with any
        /// other delta gives 11.
        /// </summary>
        public int FirstValue
        {
            get
            {
                if (BandwidthDelta == 1)
                {
                    return (BottomFrequency / 3) + 4;
                }
                else
                {
                    return BottomFrequency + 11;
                }
            }
        }

        /// <summary>
        /// Counts both ends inclusively; for delta 1 each end is divided by 3 separately. Example:
        /// display 9..24, not extended, gives 8 - 3 + 1 = 6 for delta 1 and 16 otherwise.
        /// </summary>
        public int LengthDisplay
        {
            get
            {
                if (BandwidthDelta == 1)
                {
                    return TopFrequencyDisplay / 3 - (BottomFrequencyDisplayExtended) / 3 + 1;
                }
                else
                {
                    return TopFrequencyDisplay - BottomFrequencyDisplayExtended + 1;
                }
            }
        }

        /// <summary>
        /// For delta 1 the difference is divided rather than each end, so this can differ from
        /// LengthDisplay. Example: 1..31 gives 30/3 + 1 = 11; 0..32 with delta 3 gives 33.
        /// </summary>
        public int Length
        {
            get
            {
                if (BandwidthDelta == 1)
                {
                    return (TopFrequency - BottomFrequency) / 3 + 1;
                }
                else
                {
                    return TopFrequency - BottomFrequency + 1;
                }
            }
        }

        /// <summary>
        /// Example: allowed, not extended, bottom 9, delta 1 gives (9 - 1)/3 = 2.
        /// </summary>
        public int OffsetDisplay
        {
            get
            {
                if (!AllowDisplayFrequencies)
                {
                    return 0;
                }
                else
                {
                    if (BandwidthDelta == 1)
                    {

                        return (BottomFrequencyDisplayExtended - 1) / 3;
                    }
                    else
                    {
                        return BottomFrequencyDisplayExtended;
                    }
                }
            }
        }

        /// <summary>
        /// Nonzero only when display frequencies are not allowed, the case in which the
        /// constructors copy the display bottom into BottomFrequency.
        /// </summary>
        public int Offset
        {
            get
            {
                if (AllowDisplayFrequencies)
                {
                    return 0;
                }
                else
                {
                    if (BandwidthDelta == 1)
                    {
                        return (BottomFrequency - 1) / 3;
                    }
                    else
                    {
                        return BottomFrequency;
                    }
                }
            }
        }

        /// <summary>
        /// Example: delta 3, allowed, BottomFrequency 0 (FirstValue 11), display bottom 9 not
        /// extended gives 30 - 11 - 9 = 10.
        /// </summary>
        public int IndexOf1000Hz
        {
            get
            {
                if (BandwidthDelta == 1)
                {
                    return 10 - FirstValue - (AllowDisplayFrequencies ? OffsetDisplay : 0);
                }
                else
                {
                    return 30 - FirstValue - (AllowDisplayFrequencies ? OffsetDisplay : 0);
                }
            }
        }

        public int IndexOf100Hz
        {
            get
            {
                if (BandwidthDelta == 1)
                {
                    return -1;
                }
                else
                {
                    if (AllowDisplayFrequencies)
                    {
                        return 9;
                    }
                    else
                    {
                        if (ExtendFrequencyRange)
                        {
                            return 7;
                        }
                        else
                        {
                            return 3;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the same 7 or 3 that IndexOf100Hz gives when display frequencies are not
        /// allowed.
        /// </summary>
        public int NoOfLFBands
        {
            get
            {
                if (BandwidthDelta == 1)
                {
                    return 0;
                }
                else
                {
                    if (ExtendFrequencyRange)
                        return 7;
                    else
                        return 3;
                }
            }
        }

        /// <summary>
        /// The divisor is 1 only when BandwidthDelta is exactly 3; every other value divides by 3.
        /// Example: delta 3, bottom 0, display bottom 9 extended to 5 gives 5.
        /// </summary>
        public int NoOfLowFrequenciesSkipped
        {
            get
            {
                if (AllowDisplayFrequencies)
                {
                    return (BottomFrequencyDisplayExtended - BottomFrequency) / (BandwidthDelta == 3 ? 1 : 3);
                }

                return 0;
            }
        }

        /// <summary>
        /// Example: delta 3, top 32, display top 24 gives 8.
        /// </summary>
        public int NoOfTopFrequenciesSkipped
        {
            get
            {
                if (AllowDisplayFrequencies)
                {
                    return (TopFrequency - TopFrequencyDisplay) / (BandwidthDelta == 3 ? 1 : 3);
                }

                return 0;
            }
        }


        public FrequencyRangeSetting() { }

        /// <summary>
        /// The bottomFrequency and topFrequency arguments are always overwritten. Without display
        /// frequencies the calculation range becomes the display range; with them it becomes 1..31
        /// for delta 1, otherwise 0..32. Display2ndBandwidth is not set here.
        /// </summary>
        public FrequencyRangeSetting(int bottomFrequency, int bandwidthDelta, int topFrequency, bool extendFrequencyRange, int bottomFrequencyDisplay, int topFrequencyDisplay, bool useDisplayFrequencies, bool allowDisplayFrequencies)
        {
            BottomFrequency = bottomFrequency;
            BandwidthDelta = bandwidthDelta;
            TopFrequency = topFrequency;
            ExtendFrequencyRange = extendFrequencyRange;
            BottomFrequencyDisplay = bottomFrequencyDisplay;
            TopFrequencyDisplay = topFrequencyDisplay;
            UseDisplayFrequencies = useDisplayFrequencies;
            AllowDisplayFrequencies = allowDisplayFrequencies;

            if (!allowDisplayFrequencies)
            {
                BottomFrequency = BottomFrequencyDisplay;
                TopFrequency = TopFrequencyDisplay;
            }
            else
            {
                BottomFrequency = BandwidthDelta == 1 ? 1 : 0;
                TopFrequency = BandwidthDelta == 1 ? 31 : 32;
            }

        }

        // Should only be used when you need to change a frequency setting temporarily without 
        // changing the saved useable frequency setting!

        public FrequencyRangeSetting(FrequencyRangeSetting frequencyRange)
        {
            // Copies all nine settable values, then applies the same calculation-range reset as
            // the main constructor. A calculation range changed on the source after construction
            // is therefore not carried over.
            BottomFrequency = frequencyRange.BottomFrequency;
            BandwidthDelta = frequencyRange.BandwidthDelta;
            TopFrequency = frequencyRange.TopFrequency;
            ExtendFrequencyRange = frequencyRange.ExtendFrequencyRange;
            BottomFrequencyDisplay = frequencyRange.BottomFrequencyDisplay;
            TopFrequencyDisplay = frequencyRange.TopFrequencyDisplay;
            Display2ndBandwidth = frequencyRange.Display2ndBandwidth;
            UseDisplayFrequencies = frequencyRange.UseDisplayFrequencies;
            AllowDisplayFrequencies = frequencyRange.AllowDisplayFrequencies;

            if (!frequencyRange.AllowDisplayFrequencies)
            {
                BottomFrequency = BottomFrequencyDisplay;
                TopFrequency = TopFrequencyDisplay;
            }
            else
            {
                BottomFrequency = BandwidthDelta == 1 ? 1 : 0;
                TopFrequency = BandwidthDelta == 1 ? 31 : 32;
            }

        }

        /// <summary>
        /// Compares only the calculation range, bandwidth delta and extended flag. Settings with
        /// different display ranges or display flags still count as equal.
        /// </summary>
        public bool CompareFrequencySetting(FrequencyRangeSetting FrequencyRangeToCompare)
        {
            if ((this.BottomFrequency != FrequencyRangeToCompare.BottomFrequency)
                || (this.TopFrequency != FrequencyRangeToCompare.TopFrequency)
                || (this.BandwidthDelta != FrequencyRangeToCompare.BandwidthDelta)
                || (this.ExtendFrequencyRange != FrequencyRangeToCompare.ExtendFrequencyRange))
            {
                return false;
            }
            return true;
        }


    }
}
