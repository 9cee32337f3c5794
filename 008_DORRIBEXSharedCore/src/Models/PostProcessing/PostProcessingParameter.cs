/*
 * Describes one derived measurement parameter (moving, difference, report period, percentile, Lden
 * or Ldn) and keeps its display name and a '$'-separated persisted key in step with its settings.
 * Setters that affect identity call UpdateName, which rebuilds Name, Name2 and PersistedName for
 * the current type. The string constructor parses such a key back by its part count and type
 * token. CreateParameterConfiguration and CreateParameterConfiguration2 turn the parameter into
 * configurations for its main and its secondary "max" value, copying most settings from an
 * existing configuration.
 */
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using System;
using System.Linq;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    public class PostProcessingParameter : MvxNotifyPropertyChanged
    {
        public const string PersistencyKey = "PostProcessingParameter";

        /// <summary>
        /// Resolved from the MvvmCross IoC container when the instance is created, so an
        /// IMvxTextProvider must be registered first; it supplies the localized suffixes of
        /// moving-parameter names.
        /// </summary>
        private readonly IMvxTextProvider _textProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();

        private string _name;
        private short _value;
        private string _persistedName;
        private string _parameterName;
        private string _differenceParameterName;
        private string _parameterInternalName;
        private string _differenceParameterInternalName;
        private TimeSpan _time;
        /// <summary>
        /// Defaults to Moving, so Time values set before the type is changed are clamped by the
        /// moving rules.
        /// </summary>
        private PostProcessingTypes _postProcessingParameterType = PostProcessingTypes.Moving;
        private double _percentile = 95;
        private string _name2;
        private short _value2;
        /// <summary>
        /// Each instance gets a fresh GUID; it is not written into any name or persisted key.
        /// </summary>
        private string _id = Guid.NewGuid().ToString();
        private bool _synchronizeWithMidnight;
        /// <summary>
        /// Writing these fields directly skips both change notification and the name rebuild; the
        /// matching properties do both.
        /// </summary>
        public double _ldenEveningPenalty;
        public double _ldenNightPenalty;
        public int _ldenDayStart;
        public int _ldenEveningStart;
        public int _ldenNightStart;
        public short LdenDayValue;
        public short LdenEveningValue;
        public short LdenNightValue;
        public int LdenDoseCount;
        public int LdenDayDoseCount;
        public int LdenEveningDoseCount;
        public int LdenNightDoseCount;



        #region Constructors, Loading & Saving

        /// <summary>
        /// Create a new PostProcessingParameter instance.
        /// </summary>
        public PostProcessingParameter()
        {
        }

        /// <summary>
        /// Create a new PostProcessingParameter instance from a persisted parameter name (as returned by PersistedName property)
        /// </summary>
        /// <param name="persistedKey">The persisted key.</param>
        public PostProcessingParameter(string persistedKey)
        {
            // Every key built by UpdateName ends with '$', so Split yields one empty trailing
            // part. Example: "LAeq$LAeq$Moving$60$" gives LAeq, LAeq, Moving, 60 and an empty
            // part, five in all.
            string[] parts = persistedKey.Split(new[] { '$' });

            // Ln parameter
            if ((parts.Length == 5) && (parts[2] == PostProcessingTypes.Moving.ToString()))
            {             
                ParameterInternalName = parts[0];
                ParameterName = parts[1];
                // The type is set before Time so the Time setter applies the moving clamps to the
                // stored seconds.
                PostProcessingParameterType = PostProcessingTypes.Moving;
                Time = TimeSpan.FromSeconds(int.Parse(parts[3]));
            }

            // Difference parameter
            if ((parts.Length == 6) && (parts[2] == PostProcessingTypes.Difference.ToString()))
            {
                ParameterInternalName = parts[0];
                ParameterName = parts[1];
                PostProcessingParameterType = PostProcessingTypes.Difference;
                DifferenceParameterInternalName = parts[3];
                DifferenceParameterName = parts[4];
            }

            // Report Period parameter
            if ((parts.Length == 5) && parts[2].StartsWith(PostProcessingTypes.ReportPeriod.ToString()))
            {
                ParameterInternalName = parts[0];
                ParameterName = parts[1];
                PostProcessingParameterType = PostProcessingTypes.ReportPeriod;
                // With the type already ReportPeriod, the setter rounds up to whole minutes with a
                // 10-minute floor.
                Time = TimeSpan.FromSeconds(int.Parse(parts[3]));
                SynchronizeWithMidnight = parts[2].Contains("Sync");
            }

            // Percentile
            if ((parts.Length == 5) && parts[2] == PostProcessingTypes.Percentile.ToString())
            {
                ParameterInternalName = parts[0];
                ParameterName = parts[1];
                // Setting the Percentile type makes UpdateName force the parameter name to "LN",
                // replacing the name just read.
                PostProcessingParameterType = PostProcessingTypes.Percentile;
                // The key stores the percentile times 100, so "9500" restores 95.0.
                Percentile = int.Parse(parts[3]) / 100.0;
            }

            // Lden
            if ((parts.Length == 9) && parts[2] == PostProcessingTypes.Lden.ToString())
            {
                ParameterInternalName = parts[0];
                ParameterName = parts[1];
                PostProcessingParameterType = PostProcessingTypes.Lden;
                LdenDayStart = int.Parse(parts[3]);
                LdenEveningStart = int.Parse(parts[4]);
                LdenNightStart = int.Parse(parts[5]);
                // Penalties are stored in tenths, so "50" gives 5.0.
                LdenEveningPenalty = int.Parse(parts[6]) / 10f;
                LdenNightPenalty = int.Parse(parts[7]) / 10f;
                UpdateName();
            }

            // Ldn
            if ((parts.Length == 9) && parts[2] == PostProcessingTypes.Ldn.ToString())
            {
                // The Ldn key holds fixed values that are read back into the Lden fields: day
                // start 25200, evening and night start 79200, evening penalty 0 and night penalty
                // 10.0.
                ParameterInternalName = parts[0];
                ParameterName = parts[1];
                PostProcessingParameterType = PostProcessingTypes.Ldn;
                LdenDayStart = int.Parse(parts[3]);
                LdenEveningStart = int.Parse(parts[4]);
                LdenNightStart = int.Parse(parts[5]);
                LdenEveningPenalty = int.Parse(parts[6]) / 10f;
                LdenNightPenalty = int.Parse(parts[7]) / 10f;
                UpdateName();
            }
        }

        #endregion

        #region Properties

        public PostProcessingTypes PostProcessingParameterType
        {
            get { return _postProcessingParameterType; }
            set
            {
                // Changing the type rebuilds the names but does not re-clamp Time, so a Time set
                // under another type keeps its value.
                SetProperty(ref _postProcessingParameterType, value);
                UpdateName();
            }
        }

        public DestinationTable DestinationTable =>
            PostProcessingParameterType == PostProcessingTypes.Lden || PostProcessingParameterType == PostProcessingTypes.Ldn
                ? DestinationTable.LoggingX1
                : DestinationTable.Msp1x;

        /// <summary>
        /// Display name of this post processed parameter.
        /// </summary>
        public string Name
        {
            get { return _name; }
            private set { SetProperty(ref _name, value); }
        }

        public short Value
        {
            get { return _value; }
            set { SetProperty(ref _value, value); }
        }

        /// <summary>
        /// Name of this post processed parameter for persisting.
        /// </summary>
        public string PersistedName
        {
            get { return _persistedName; }
            private set { SetProperty(ref _persistedName, value); }
        }

        public String ParameterName
        {
            get { return _parameterName; }
            set
            {
                SetProperty(ref _parameterName, value);
                UpdateName();
            }
        }

        public String DifferenceParameterName
        {
            get { return _differenceParameterName; }
            set
            {
                SetProperty(ref _differenceParameterName, value);
                UpdateName();
            }
        }

        /// <summary>
        /// Internal name of the parameter.
        /// </summary>
        public String ParameterInternalName
        {
            get { return _parameterInternalName; }
            set
            {
                SetProperty(ref _parameterInternalName, value);
                UpdateName();
            }
        }

        /// <summary>
        /// Internal name of the difference parameter.
        /// </summary>
        public String DifferenceParameterInternalName
        {
            get { return _differenceParameterInternalName; }
            set
            {
                SetProperty(ref _differenceParameterInternalName, value);
                UpdateName();
            }
        }

        /// <summary>
        /// Although the ID takes no part in any name, changing it still triggers a name rebuild.
        /// </summary>
        public string ID
        {
            get { return _id; }
            set
            {
                SetProperty(ref _id, value);
                UpdateName();
            }
        }

        public TimeSpan Time
        {
            get { return _time; }
            set
            {
                var newVal = value;
                if (PostProcessingParameterType == PostProcessingTypes.Moving)
                {
                    // Moving: zero becomes 1 s, an hour or more becomes 1 h, and from 1 min up
                    // only whole minutes are kept, e.g. 2 min 30 s becomes 2 min. Values under a
                    // minute are kept as given.
                    if (newVal == TimeSpan.Zero)
                        newVal = TimeSpan.FromSeconds(1);
                    else if (newVal >= TimeSpan.FromHours(1))
                        newVal = TimeSpan.FromHours(1);
                    else if (newVal >= TimeSpan.FromMinutes(1))
                        newVal = TimeSpan.FromMinutes(newVal.Minutes);
                }
                else
                {
                    // Other types round up to the next whole minute with a 10-minute floor, e.g.
                    // 12 min 20 s becomes 13 min and 4 min becomes 10 min.
                    if (newVal.Seconds > 0)
                        newVal = newVal.Add(new TimeSpan(0, 0, 60 - newVal.Seconds));
                    if (newVal.TotalMinutes < 10)
                        newVal = new TimeSpan(0, 10, 0);
                }
                SetProperty(ref _time, newVal);
                UpdateName();
            }
        }

        /// <summary>
        /// Runs from the identity setters, including while the key constructor is still filling
        /// fields, so a branch may see defaults for values not yet set. Each branch rebuilds all
        /// three names from scratch.
        /// </summary>
        public void UpdateName()
        {
            if (PostProcessingParameterType == PostProcessingTypes.Moving)
            {
                // Example: "LAeq" with 30 s gives "LAeq,30s," followed by the localized suffix;
                // with 5 min it gives "LAeq,5," and the suffix. Name2 adds the max suffix.
                Name = $"{ParameterName},{(Time >= TimeSpan.FromMinutes(1) ? Time.TotalMinutes.ToString() : Time.Seconds + "s")}," +
                       _textProvider.GetText("", "", "MovingParameterpostfix");
                Name2 = Name + "," + _textProvider.GetText("", "", "MovingParameterMaxpostfix");
                PersistedName = $"{ParameterInternalName}${ParameterName}${PostProcessingParameterType}${Time.TotalSeconds}$";
            }
            else if (PostProcessingParameterType == PostProcessingTypes.Difference)
            {
                // Example: "LAeq" and "LCeq" read "LAeq-LCeq"; there is no secondary value, so
                // Name2 is empty.
                Name = ParameterName + "-" + DifferenceParameterName;
                Name2 = "";
                PersistedName = $"{ParameterInternalName}${ParameterName}${PostProcessingParameterType}${DifferenceParameterInternalName}${DifferenceParameterName}$";
            }
            else if (PostProcessingParameterType == PostProcessingTypes.ReportPeriod)
            {
                // Example: a synchronised 15-minute period on "LAeq" shows "LAeq (00:15:00)" and
                // is keyed "LAeq$LAeq$ReportPeriodSync$900$".
                Name = $"{ParameterName} ({Time})";
                Name2 = "";
                PersistedName = $"{ParameterInternalName}${ParameterName}${PostProcessingParameterType}{(SynchronizeWithMidnight ? "Sync" : "")}${Time.TotalSeconds}$";
            }
            else if (PostProcessingParameterType == PostProcessingTypes.Percentile)
            {
                // The field is written directly because the ParameterName setter calls UpdateName
                // again; this also means no change notification is raised for it.
                _parameterName = "LN";
                // A space separates the number from "LN" only below 10, so 5 reads "LN 5.0" and 95
                // reads "LN95.0", with the decimal separator of the current culture.
                Name = ParameterName + (Percentile < 10 ? " " : "") + Percentile.ToString("f1");
                Name2 = "";
                // The percentile is written times 100 and rounded, so 95.5 becomes "9550".
                PersistedName = $"LN${ParameterName}${PostProcessingParameterType}${(int)System.Math.Round(Percentile * 100, 0, MidpointRounding.AwayFromZero)}$";
            }
            else if (PostProcessingParameterType == PostProcessingTypes.Lden)
            {
                // Lden always uses the fixed names "Lden" and "LAeq". The key stores the start
                // values as they are and the penalties in tenths, e.g. 5.0 is written as 50.
                _parameterName = "Lden";
                _parameterInternalName = "LAeq";
                Name = ParameterName ?? "";
                Name2 = "";
                PersistedName = $"{ParameterInternalName}${ParameterName}${PostProcessingParameterType}${LdenDayStart}${LdenEveningStart}${LdenNightStart}${(int)System.Math.Round(LdenEveningPenalty * 10, 0, MidpointRounding.AwayFromZero)}${(int)System.Math.Round(LdenNightPenalty * 10, 0, MidpointRounding.AwayFromZero)}$";
            }
            else
            {
                // Any type not matched above, Ldn among them, gets fixed names and a key with 7 h,
                // 22 h and 22 h in seconds plus penalties 0 and 100 tenths, regardless of the Lden
                // properties.
                _parameterName = "Ldn";
                _parameterInternalName = "LAeq";
                Name = ParameterName ?? "";
                Name2 = "";
                PersistedName = $"{ParameterInternalName}${ParameterName}${PostProcessingParameterType}${(int)new TimeSpan(7, 0, 0).TotalSeconds}${(int)new TimeSpan(22, 0, 0).TotalSeconds}${(int)new TimeSpan(22, 0, 0).TotalSeconds}${0}${100}$";
            }
        }

        public string Name2
        {
            get { return _name2; }
            private set { SetProperty(ref _name2, value); }
        }

        public short Value2
        {
            get { return _value2; }
            set { SetProperty(ref _value2, value); }
        }

        public bool SynchronizeWithMidnight
        {
            get { return _synchronizeWithMidnight; }
            set
            {
                SetProperty(ref _synchronizeWithMidnight, value);
                UpdateName();
            }
        }

        public double Percentile
        {
            get { return _percentile; }
            set
            {
                SetProperty(ref _percentile, value);
                UpdateName();
            }
        }

        public double LdenEveningPenalty
        {
            get { return _ldenEveningPenalty; }
            set
            {
                SetProperty(ref _ldenEveningPenalty, value);
                UpdateName();
            }
        }

        public double LdenNightPenalty
        {
            get { return _ldenNightPenalty; }
            set
            {
                SetProperty(ref _ldenNightPenalty, value);
                UpdateName();
            }
        }

        public int LdenDayStart
        {
            get { return _ldenDayStart; }
            set
            {
                SetProperty(ref _ldenDayStart, value);
                UpdateName();
            }
        }

        public int LdenEveningStart
        {
            get { return _ldenEveningStart; }
            set
            {
                SetProperty(ref _ldenEveningStart, value);
                UpdateName();
            }
        }

        public int LdenNightStart
        {
            get { return _ldenNightStart; }
            set
            {
                SetProperty(ref _ldenNightStart, value);
                UpdateName();
            }
        }

        public RangeFunction MeasurementRangeFunction { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// PersistedName must already have been built by a setter or the key constructor, since a
        /// parameterless instance left untouched has a null key and StartsWith would throw.
        /// </summary>
        public ParameterConfiguration CreateParameterConfiguration(ParameterConfiguration basedOnConfiguration)

        {
            // A "CPB" prefix on the source configuration is carried over unless the key already
            // starts with it, e.g. source "CPBLAeq" with key "LAeq$..." gives "CPBLAeq$...".
            return new ParameterConfiguration
            {
                Name = (basedOnConfiguration.Name.StartsWith("CPB") && 
                        !PersistedName.StartsWith("CPB") ? "CPB" : "")  + PersistedName,
                LocalName = Name,
                Weighting = basedOnConfiguration.Weighting,
                AveragingMode = basedOnConfiguration.AveragingMode,
                FunctionType = basedOnConfiguration.FunctionType,
                PeriodTime = basedOnConfiguration.PeriodTime,
                PostProcessingParameterSetup = this,
                Unit = basedOnConfiguration.Unit,
                Instrument = basedOnConfiguration.Instrument
            };
        }

        /// <summary>
        /// Named by the key plus "max" and shown with Name2; unlike the main configuration it gets
        /// no "CPB" prefix.
        /// </summary>
        public ParameterConfiguration CreateParameterConfiguration2(ParameterConfiguration basedOnConfiguration)

        {
            return new ParameterConfiguration
            {
                Name = PersistedName + "max",
                LocalName = Name2,
                Weighting = basedOnConfiguration.Weighting,
                AveragingMode = basedOnConfiguration.AveragingMode,
                FunctionType = basedOnConfiguration.FunctionType,
                PeriodTime = basedOnConfiguration.PeriodTime,
                PostProcessingParameterSetup = this,
                Unit = basedOnConfiguration.Unit,
                Instrument = basedOnConfiguration.Instrument
            };
        }

        #endregion
    }
}
