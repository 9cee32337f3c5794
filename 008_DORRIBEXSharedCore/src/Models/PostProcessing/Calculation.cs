/*
 * Holds the setup, markers and results of one sound analysis and raises property-change
 * notifications for the members that use SetProperty. Results arrive through
 * SetCalculationResultToneSearch or SetCalculationResultTone, or are copied from another instance
 * by UpdateResultsFrom. Calculations combine into composites by storing the IDs of their parts.
 * AreCalculationsCompatible rejects any combination that would hold two analyses of the same
 * family: tonal, impulsive, residual or background. The legacy marker-name properties are still
 * accepted on read but are suppressed, along with FFTSpectrum, through the ShouldSerialize naming
 * convention.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DORRIBEX.Shared.Core.Enums;
using System.Text.Json.Serialization;
using System.Runtime.Serialization;
using MvvmCross.ViewModels;
namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    /// <summary>
    /// This class represents a sound analysis that can be performed either during measurement or post-processing.
    /// </summary>
    public class Calculation : MvxNotifyPropertyChanged
    {

        #region private members

        private string _name;
        private string _color;
        private int _number;
        private string _id;
        private List<MarkerDefinition> _markerSetup;
        private MarkerDefinition _marker;
        private MarkerDefinition _residualMarker;

        private bool _isPartOfAnotherCalculation;
        /// <summary>
        /// Starts at 1 for instances built in code, but the OnDeserializing hook lowers it to 0.
        /// Deserialized data that carries no Version value therefore stays at 0.
        /// </summary>
        private int _version = 1;

        #endregion private members

        #region properites

        public CalculationType CalculationType { get; set; }= CalculationType.None;
        public double[] Frequencies { get; set; } = null;
        public FFTSpectrum FFTSpectrum { get; set; }
        public double SpecificLevel { get; set; } = double.NaN;
        public double BackgroundLevel { get; set; } = double.NaN;
        public int Version
        {
            get => _version;
            set => SetProperty(ref _version, value);

        }

        /// <summary>
        /// Runs before members are read, for serializers that call OnDeserializing callbacks, so a
        /// stored Version still overwrites the 0.
        /// </summary>
        [OnDeserializing]
        internal void OnDeserializingResetVersion(StreamingContext context)
        {
            _version = 0;
        }

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        [JsonIgnore]
        public string Color
        {
            get => _color;
            set => SetProperty(ref _color, value);
        }

        public int Number
        {
            get => _number;
            // Each assignment also regenerates ID as a number padded to at least two digits. For
            // example, 7 gives "07" and 123 gives "123". A later direct assignment to ID replaces
            // it.
            set
            {
                SetProperty(ref _number, value);
                ID = Number.ToString("00");
            }
        }

        public string ID
        {
            get => _id;
            set => SetProperty(ref _id, value);
        }

        /// <summary>
        /// Serializers that honour the ShouldSerialize convention never write the spectrum, so it
        /// lives only in memory. UpdateResultsFrom still copies it between instances.
        /// </summary>
        public bool ShouldSerializeFFTSpectrum()
        {
            return false;
        }
        public List<string> MeasurementGuids { get; set; }
        public string AnalysisResult { get; set; }
        public Dictionary<DateTime, (int, List<FFTToneData>)> TonesOverTime { get; set; }

        

        /// <summary>
        /// The result of an analysis by ToneSearch that can be used to identify tones in a sound recording and to calculate neighbour tone corrections.
        /// </summary>
        /// <param name="analysisResult"></param>
        /// <param name="tonesOverTime"></param>
        /// <param name="frequencies"></param>
        /// <param name="isFFT"></param>
        /// <param name="penalty"></param>
        public void SetCalculationResultToneSearch(string analysisResult, Dictionary<DateTime, (int, List<FFTToneData>)> tonesOverTime,
            double[] frequencies, bool isFFT, double penalty)
        {
            // These are auto-properties, so none of these assignments raises a change
            // notification. The dictionary and array are stored by reference and stay shared with
            // the caller.
            AnalysisResult = analysisResult;
            TonesOverTime = tonesOverTime;
            Frequencies = frequencies;
            Penalty = penalty;
            // Both variants count as tonal in IsTonal, so they conflict with any other tonal part
            // in a composite.
            CalculationType = isFFT ? CalculationType.ProfileSearchTonalityFFT : CalculationType.ProfileSearchTonalityCPB;
        }

        // Called with a manual basic (non profile) tonality analysis
        public void SetCalculationResultTone(bool isFFT)
        {
            // Only the type changes here. AnalysisResult, TonesOverTime and Frequencies keep
            // whatever values they already had.
            CalculationType = isFFT
                ? CalculationType.TonalityFFT
                : CalculationType.TonalityCPB;
        }

        public string CalculationSetup { get; set; }
        public string SpectrumParameterName { get; set; }

        public List<MarkerDefinition> MarkerSetup
        {
            get => _markerSetup;
            set => SetProperty(ref _markerSetup, value);
        }

        public MarkerDefinition Marker
        {
            get => _marker;
            set => SetProperty(ref _marker, value);
        }

        /// <summary>
        /// Allows the marker to be temporarily overriden (used during metric calculations only)
        /// </summary>
        [JsonIgnore]
        public MarkerDefinition MarkerOverride { get; set; }

        public MarkerDefinition ResidualMarker
        {
            get => _residualMarker;
            set => SetProperty(ref _residualMarker, value);
        }

        [JsonIgnore]
        public MarkerDefinition ResidualMarkerOverride { get; set; }

        [JsonIgnore]
        public bool IsResidualMarkerOverriden { get; set; }
        // For backwards compatibillity. Version 5.10.23-5.12.18 used MarkerName instead of Marker
        public string MarkerName
        {
            // The override's name wins whenever an override exists. Returns null when neither
            // marker is set.
            get => MarkerOverride != null ? MarkerOverride.Name : Marker?.Name;
            set
            {
                // A null value is ignored, so an absent legacy field does not wipe the marker.
                // Renaming an existing Marker does not go through SetProperty for Marker.
                if (value == null) return;
                if (Marker == null) Marker = new MarkerDefinition();
                Marker.Name = value;
            }
        }
        public bool ShouldSerializeMarkerName() => false;

        /// <summary>
        /// Only relevent for search calculations.
        /// </summary>
        public double Penalty { get; set; }

        public TimeSpan Duration { get; set; }
        
        public string StatusText { get; set; }
        public StatusColor StatusColor { get; set; }
        public bool FastLogging { get; set; }

        /// <summary>
        /// For backwards compatibillity. Version 5.10.23-5.12.18 used ResidualMarkerName instead of ResidualMarker
        /// </summary>
        public string ResidualMarkerName
        {
            // Unlike MarkerName, the override is chosen by the IsResidualMarkerOverriden flag
            // rather than by a null check. With the flag set and no override, this returns null.
            get => IsResidualMarkerOverriden ? ResidualMarkerOverride?.Name : ResidualMarker?.Name;
            set
            {
                // Unlike MarkerName, a null or empty value clears the residual marker instead of
                // being ignored.
                if (string.IsNullOrEmpty(value))
                {
                    ResidualMarker = null;
                    return;
                }

                if (ResidualMarker == null) ResidualMarker = new MarkerDefinition();
                ResidualMarker.Name = value;
            }
        }
        public bool ShouldSerializeResidualMarkerName() => false;

        /// <summary>
        /// Composite calculations
        /// </summary>           
        public List<string> CalculationParts
        {
            get => _calculationParts;
            set => SetProperty(ref _calculationParts, value);
        }

        public string SelectedCalculationPart { get; set; }
        /// <summary>
        /// Only the part's ID is recorded, so the link depends on that ID staying unchanged. Adding
        /// the same part twice stores its ID twice. This throws if CalculationParts has been set to
        /// null.
        /// </summary>
        public void Add(Calculation calculation)
        {
            CalculationParts.Add(calculation.ID);
            calculation.IsPartOfAnotherCalculation = true;
        }

        /// <summary>
        /// A null source leaves this instance unchanged. Otherwise it copies results and setup by
        /// reference. Name, Number, ID, Color, Marker, ResidualMarker, CalculationParts, Version
        /// and IsPartOfAnotherCalculation are left untouched. Of the copied members, only
        /// MarkerSetup raises a change notification.
        /// </summary>
        public void UpdateResultsFrom(Calculation source)
        {
            if (source == null) return;
            FFTSpectrum = source.FFTSpectrum;
            MeasurementGuids = source.MeasurementGuids;
            CalculationType = source.CalculationType;
            AnalysisResult = source.AnalysisResult;
            TonesOverTime = source.TonesOverTime;
            Frequencies = source.Frequencies;
            CalculationSetup = source.CalculationSetup;
            SpectrumParameterName = source.SpectrumParameterName;
            MarkerSetup = source.MarkerSetup;
            Penalty = source.Penalty;
            Duration = source.Duration;
            SpecificLevel = source.SpecificLevel;
            BackgroundLevel = source.BackgroundLevel;
            StatusText = source.StatusText;
            StatusColor = source.StatusColor;
            ZoomEndTime = source.ZoomEndTime;
            ZoomStartTime = source.ZoomStartTime;
            SelectedImpulseStartTime = source.SelectedImpulseStartTime;
            FastLogging = source.FastLogging;
            BackgroundSumMethod = source.BackgroundSumMethod;
            IsTimeBlockProfileSearch = source.IsTimeBlockProfileSearch;
        }
        /// <summary>
        /// These are public fields rather than properties, so assigning them raises no
        /// notification. They start at DateTime.MinValue.
        /// </summary>
        public DateTime ZoomEndTime = DateTime.MinValue;
        public DateTime ZoomStartTime = DateTime.MinValue;
        public DateTime SelectedImpulseStartTime = DateTime.MinValue;
        /// <summary>
        /// Starts as an empty list, so Add works on a freshly created instance.
        /// </summary>
        private List<string> _calculationParts = new List<string>();

        public bool IsPartOfAnotherCalculation
        {
            get => _isPartOfAnotherCalculation;
            set => SetProperty(ref _isPartOfAnotherCalculation, value);
        }

        public SumMethods BackgroundSumMethod { get; set; } = SumMethods.Total;

        public bool IsTimeBlockProfileSearch { get; set; }

        #endregion properites

        #region fast calculations

        /// <summary>
        /// The four family checks below are derived purely from CalculationType. A type outside
        /// every list, such as None, belongs to no family and never conflicts.
        /// </summary>
        public bool IsTonal => CalculationType is CalculationType.TonalityFFT
                       or CalculationType.TonalityCPB
                       or CalculationType.ProfileSearchTonalityFFT
                       or CalculationType.ProfileSearchTonalityCPB;

        public bool IsImpulsive => CalculationType is CalculationType.Impulsivity
                           or CalculationType.ProfileSearchImpulsivityFast
                           or CalculationType.ProfileSearchImpulsivitySimple;

        public bool IsResidual => CalculationType is CalculationType.ResidualCorrection;

        public bool IsBackground => CalculationType is CalculationType.BackgroundSound;

        /// <summary>
        /// There can only be one Impulsive, Tonal, Residual and Background Calculation is one composite Calculation.
        /// </summary>
        /// <param name="calculation1"></param>
        /// <param name="calculation2"></param>
        /// <param name="calculations"></param>
        /// <returns></returns>
        public static bool AreCalculationsCompatible(Calculation calculation1, Calculation calculation2, MvxObservableCollection<Calculation> calculations)
        {
            // Part IDs are resolved against the supplied collection, so an ID with no match there
            // is silently dropped. Only one level is expanded: parts of parts are not followed.
            // Each calculation is then added to its own list.
            var partsForCalculation1 = calculations.Where(c => calculation1.CalculationParts.Contains(c.ID)).ToList();
            partsForCalculation1.Add(calculation1);
            var partsForCalculation2 = calculations.Where(c => calculation2.CalculationParts.Contains(c.ID)).ToList();
            partsForCalculation2.Add(calculation2);

            // Every part of one side is compared with every part of the other, and the first
            // conflict returns false. Example: A is tonal with part "02", which is impulsive, and
            // B is impulsive. Comparing "02" with B finds two impulsive parts, so the result is
            // false. Passing the same tonal calculation as both arguments also fails.
            foreach (var c1Part in partsForCalculation1)
                foreach (var c2Part in partsForCalculation2)
                    if (!AreSubCalculationsCompatible(c1Part, c2Part))
                        return false;

            return true;
        }

        /// <summary>
        /// Two parts clash only when both belong to the same family. Different families, or no
        /// family at all, are always compatible.
        /// </summary>
        private static bool AreSubCalculationsCompatible(Calculation calculation1, Calculation calculation2)
        {
            if (calculation1.IsTonal && calculation2.IsTonal) return false;
            if (calculation1.IsResidual && calculation2.IsResidual) return false;
            if (calculation1.IsImpulsive && calculation2.IsImpulsive) return false;
            if (calculation1.IsBackground && calculation2.IsBackground) return false;
            return true;
        }
        #endregion fast calculations

    }
}
