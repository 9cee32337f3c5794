/*
 * Builds a rating table for one Assessment: a leading total row, then one row per ID in the
 * assessment's CalculationParts, resolved against the current project's calculations. Setting
 * Assessment moves the event subscriptions to the new instance and rebuilds the rows. A changed or
 * replaced parts list also rebuilds, while a change to manual overrides only refreshes cells in
 * the existing rows. The total row gets delegates that read the other rows' effective values when
 * they are called: summed duration, energy-averaged LAeq and manual correction, and the maxima of
 * tonality, impulsivity and LA90. Inserting or removing a calculation edits the assessment and
 * marks the project dirty, and GetTable renders Rows as CSV for the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Models.Settings;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    /// Keeps Rows in step with the assigned Assessment and supplies the aggregate callbacks the
    /// total row uses.
    /// </summary>
    public class AssessmentCalculationsViewModel : MvxNotifyPropertyChanged
    {
        /// <summary>
        /// Supplies CurrentProject, which is used to resolve calculation IDs and to set IsDirty;
        /// every use tolerates a null service or project.
        /// </summary>
        private readonly IProjectService _projectService;
        /// <summary>
        /// Cache for the text provider, filled on first access by TextProvider.
        /// </summary>
        private IMvxTextProvider _textProvider;
        private string _specificSoundHeader;
        private string _correctionsHeader;
        private string _ratingLevelHeader;
        private string _calculationColumnHeader;
        private string _durationColumnHeader;
        private string _tonalityColumnHeader;
        private string _impulsivityColumnHeader;
        private string _manualColumnHeader;
        private Assessment _assessment;
        /// <summary>
        /// The parts collection that currently holds the CollectionChanged subscription. It is
        /// tracked separately because Assessment.CalculationParts can be replaced, and the old list
        /// must still be unsubscribed.
        /// </summary>
        private INotifyCollectionChanged _attachedParts;

        private IMvxTextProvider TextProvider
        {
            get
            {
                // Resolved from the MvvmCross IoC container on first use and then reused.
                return _textProvider ?? (_textProvider = MvvmCross.Mvx.IoCProvider.Resolve<IMvxTextProvider>());
            }
        }

        private string GetText(string text)
        {
            // Passes empty namespace and type names, so the text key alone selects the localized
            // string.
            return TextProvider.GetText("", "", text);
        }

        public string LocalizableString
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// The header properties are written only by Localize. SetProperty raises PropertyChanged,
        /// so bound column headers update when the language changes.
        /// </summary>
        public string SpecificSoundHeader
        {
            get
            {
                return _specificSoundHeader;
            }

            private set
            {
                SetProperty(ref _specificSoundHeader, value);
            }
        }

        public string CorrectionsHeader
        {
            get
            {
                return _correctionsHeader;
            }

            private set
            {
                SetProperty(ref _correctionsHeader, value);
            }
        }

        public string RatingLevelHeader
        {
            get
            {
                return _ratingLevelHeader;
            }

            private set
            {
                SetProperty(ref _ratingLevelHeader, value);
            }
        }

        public string CalculationColumnHeader
        {
            get
            {
                return _calculationColumnHeader;
            }

            private set
            {
                SetProperty(ref _calculationColumnHeader, value);
            }
        }

        public string DurationColumnHeader
        {
            get
            {
                return _durationColumnHeader;
            }

            private set
            {
                SetProperty(ref _durationColumnHeader, value);
            }
        }

        public string TonalityColumnHeader
        {
            get
            {
                return _tonalityColumnHeader;
            }

            private set
            {
                SetProperty(ref _tonalityColumnHeader, value);
            }
        }

        public string ImpulsivityColumnHeader
        {
            get
            {
                return _impulsivityColumnHeader;
            }

            private set
            {
                SetProperty(ref _impulsivityColumnHeader, value);
            }
        }

        public string ManualColumnHeader
        {
            get
            {
                return _manualColumnHeader;
            }

            private set
            {
                SetProperty(ref _manualColumnHeader, value);
            }
        }


        /// <summary>
        /// Assigned from outside; while it is null, highlighting does nothing.
        /// </summary>
        public AssessmentProfileViewModel ProfileViewModel { get; set; }

        public void HighlightCalculationInProfile(string rowKey)
        {
            ProfileViewModel?.HighlightCalculation(rowKey);
        }

        public string CopyTableText
        {
            // Looked up on every read, not cached like the header fields.
            get { return GetText("CopyTable"); }
        }

        public ICommand CopyTableCommand { get; }

        /// <summary>
        /// After a rebuild with an assessment, index 0 holds the total row and the calculation rows
        /// follow in CalculationParts order; with no assessment the collection is empty.
        /// </summary>
        public MvxObservableCollection<AssessmentCalculationRowViewModel> Rows { get; } = new MvxObservableCollection<AssessmentCalculationRowViewModel>();

        public AssessmentCalculationsViewModel(IProjectService projectService)
        {
            _projectService = projectService;
            // Headers are filled before any binding reads them, and are filled again on every
            // LanguageChanged event.
            Localize();
            CopyTableCommand = new MvxCommand(CopyTable);

            var programSettings = MvvmCross.Mvx.IoCProvider.Resolve<Services.IProgramSettings>();
            programSettings.LanguageChanged += (sender, args) => Localize();
        }

        private void Localize()
        {
            SpecificSoundHeader = GetText("AssessmentSpecificSound");
            CorrectionsHeader = GetText("AssessmentCorrections");
            RatingLevelHeader = GetText("AssessmentRatingLevel");
            CalculationColumnHeader = GetText("Calculation");
            DurationColumnHeader = GetText("Duration");
            TonalityColumnHeader = GetText("Tonality");
            ImpulsivityColumnHeader = GetText("Impulsivity");
            ManualColumnHeader = GetText("Manual");
        }

        /// <summary>
        /// The previous instance is captured before SetProperty overwrites the field, so its
        /// handlers can still be detached. Assigning the same instance returns false from
        /// SetProperty and changes nothing.
        /// </summary>
        public Assessment Assessment
        {
            get
            {
                return _assessment;
            }

            set
            {
                var previous = _assessment;
                if (SetProperty(ref _assessment, value))
                {
                    DetachAssessment(previous);
                    AttachAssessment(value);
                    RebuildRows();
                }
            }
        }

        /// <summary>
        /// The Assessment setter does not raise this itself; RebuildRows raises it after every
        /// rebuild.
        /// </summary>
        public bool HasAssessment
        {
            get
            {
                return _assessment != null;
            }
        }

        /// <summary>
        /// Rebuilds every row from current project data, for changes that none of the observed
        /// PropertyChanged or CollectionChanged events reports.
        /// </summary>
        public void Refresh()
        {
            RebuildRows();
        }

        private void AttachAssessment(Assessment assessment)
        {
            if (assessment == null)
            {
                return;
            }
            assessment.PropertyChanged += OnAssessmentPropertyChanged;
            // Only a parts list that implements INotifyCollectionChanged gives live updates. A
            // plain list causes a rebuild only when the CalculationParts property itself is
            // raised.
            if (assessment.CalculationParts is INotifyCollectionChanged incc)
            {
                incc.CollectionChanged += OnCalculationPartsChanged;
                _attachedParts = incc;
            }
        }

        /// <summary>
        /// Unsubscribes whatever list _attachedParts holds, which may be newer than the list
        /// present when this assessment was attached.
        /// </summary>
        private void DetachAssessment(Assessment assessment)
        {
            if (assessment == null)
            {
                return;
            }
            assessment.PropertyChanged -= OnAssessmentPropertyChanged;
            if (_attachedParts != null)
            {
                _attachedParts.CollectionChanged -= OnCalculationPartsChanged;
                _attachedParts = null;
            }
        }

        private void OnAssessmentPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The parts list was replaced: move the collection subscription from the old list to
            // the new one, then rebuild, since the row set may differ completely.
            if (e.PropertyName == nameof(Assessment.CalculationParts))
            {
                if (_attachedParts != null)
                {
                    _attachedParts.CollectionChanged -= OnCalculationPartsChanged;
                }
                // Reads from the field, not the sender. Only the current _assessment is
                // subscribed, so both refer to the same object.
                _attachedParts = _assessment?.CalculationParts as INotifyCollectionChanged;
                if (_attachedParts != null)
                {
                    _attachedParts.CollectionChanged += OnCalculationPartsChanged;
                }
                RebuildRows();
            }
            else if (e.PropertyName == nameof(Assessment.ManualOverrides))
            {
                // Manual overrides do not change which rows exist, so rows are kept. The per-row
                // cells refresh first, then the total row's LAeq and correction aggregates,
                // because the total-row delegates read the per-row effective values.
                RefreshDurationDependentCells();
                RefreshTotalLAeq();
                RefreshTotalCorrectionAggregates();
            }
        }

        private void RefreshDurationDependentCells()
        {
            foreach (var row in Rows)
            {
                row.RefreshDurationDependentCells();
            }
        }

        /// <summary>
        /// Only the total row carries values derived from the other rows' LAeq, so only that row is
        /// refreshed.
        /// </summary>
        private void RefreshTotalLAeq()
        {
            foreach (var row in Rows)
            {
                if (row.IsTotalRow)
                {
                    row.RefreshLAeqDependentCells();
                }
            }
        }

        private void RefreshTotalCorrectionAggregates()
        {
            foreach (var row in Rows)
            {
                if (row.IsTotalRow)
                {
                    row.RefreshCorrectionAggregateCells();
                }
            }
        }

        private void OnCalculationPartsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RebuildRows();
        }

        /// <summary>
        /// Lazily enumerated, so each enumeration re-reads the project and the parts list. It
        /// yields project calculations that are not null, not marked IsPartOfAnotherCalculation,
        /// and whose ID is not already in the assessment; it is empty without a project or an
        /// assessment.
        /// </summary>
        public IEnumerable<Calculation> AvailableCalculationsToAdd
        {
            get
            {
                var project = _projectService?.CurrentProject;
                if (project == null || _assessment == null)
                {
                    yield break;
                }
                // A null parts list counts as empty, so every eligible calculation is offered.
                var added = _assessment.CalculationParts ?? new List<string>();
                foreach (var calculation in project.Calculations)
                {
                    if (calculation == null || calculation.IsPartOfAnotherCalculation || added.Contains(calculation.ID))
                    {
                        continue;
                    }
                    yield return calculation;
                }
            }
        }

        /// <summary>
        /// Inserts before the row keyed by referenceRowKey. A calculation whose ID is already
        /// present is ignored, so no ID is added twice. Rows are not rebuilt here; they change only
        /// through the events raised by Assessment.Insert.
        /// </summary>
        public void InsertCalculationBefore(string referenceRowKey, Calculation calculation)
        {
            if (_assessment == null || calculation == null)
            {
                return;
            }

            if (_assessment.CalculationParts != null && _assessment.CalculationParts.Contains(calculation.ID))
            {
                return;
            }

            int insertIndex = ResolveInsertIndex(referenceRowKey);
            // MarkProjectDirty and the availability notification follow the insert so that the add
            // list drops the new entry.
            _assessment.Insert(insertIndex, calculation);
            MarkProjectDirty();
            RaisePropertyChanged(nameof(AvailableCalculationsToAdd));
        }

        public void RemoveCalculationByRowKey(string rowKey)
        {
            if (_assessment == null || string.IsNullOrEmpty(rowKey))
            {
                return;
            }

            // "TOTAL" is the key of the aggregate row, which is never removed.
            if (string.Equals(rowKey, "TOTAL", StringComparison.Ordinal))
            {
                return;
            }

            // The project is marked dirty and availability re-announced only when Remove reports
            // that a part was actually removed.
            if (_assessment.Remove(rowKey))
            {
                MarkProjectDirty();
                RaisePropertyChanged(nameof(AvailableCalculationsToAdd));
            }
        }

        /// <summary>
        /// Maps a row key to a CalculationParts index. For parts [A, B, C]: "B" gives 1, so the new
        /// calculation goes before B; "TOTAL", an empty key or an unknown key gives 3, so it is
        /// appended. Null parts give 0.
        /// </summary>
        private int ResolveInsertIndex(string referenceRowKey)
        {
            IList<string> parts = _assessment?.CalculationParts;
            if (parts == null)
            {
                return 0;
            }

            if (string.IsNullOrEmpty(referenceRowKey) || string.Equals(referenceRowKey, "TOTAL", StringComparison.Ordinal))
            {
                return parts.Count;
            }

            int index = parts.IndexOf(referenceRowKey);
            return index < 0 ? parts.Count : index;
        }

        /// <summary>
        /// Clears first, so a rebuild never leaves rows from the previous assessment behind.
        /// </summary>
        private void RebuildRows()
        {
            Rows.Clear();

            if (_assessment == null)
            {
                RaisePropertyChanged(nameof(HasAssessment));
                return;
            }

            // Unknown IDs are dropped here, so they add neither a row nor duration.
            var calculations = ResolveCalculations();

            // Plain sum over the resolved calculations: parts of 10 min and 20 min give 30 min.
            // This build-time value is separate from the delegates, which use EffectiveDuration.
            var totalDuration = calculations.Aggregate(TimeSpan.Zero, (acc, c) => acc + c.Duration);

            // The total row has no calculation. Its aggregates come from the delegates, which run
            // later over Rows and therefore see the calculation rows added below.
            Rows.Add(new AssessmentCalculationRowViewModel(
                _assessment,
                calculation: null,
                totalDisplayName: null,
                new AssessmentCalculationRowViewModel.RowValues
                {
                    Duration = totalDuration,
                },
                markDirty: MarkProjectDirty,
                getMeasurementTotalDuration: GetMeasurementTotalDuration,
                getMeasurementTotalLAeq: GetMeasurementTotalLAeq,
                getMeasurementMaxTonality: GetMeasurementMaxTonality,
                getMeasurementMaxImpulsivity: GetMeasurementMaxImpulsivity,
                getMeasurementMaxLA90: GetMeasurementMaxLA90,
                getMeasurementLA90StatusText: GetMeasurementMaxLA90StatusText,
                getMeasurementLA90Status: GetMeasurementMaxLA90Status,
                getMeasurementTotalManual: GetMeasurementTotalManual));

            // Each row takes its tonal, impulsive, residual and background values from the
            // calculation itself if it carries that flag, otherwise from the first matching part.
            foreach (var calculation in calculations)
            {
                var tonalCalculation = ResolveSubCalculation(calculation, c => c.IsTonal);
                var impulsiveCalculation = ResolveSubCalculation(calculation, c => c.IsImpulsive);
                var residualCalculation = ResolveSubCalculation(calculation, c => c.IsResidual);
                var backgroundCalculation = ResolveSubCalculation(calculation, c => c.IsBackground);

                // LAeq uses the residual part's SpecificLevel when one exists, otherwise the
                // calculation's own. Status texts join StatusText and AnalysisResult with a
                // newline only when both are non-empty: "x" and "y" give "x\ny", while "" and "y"
                // give "y". A missing background part leaves LA90 as NaN, which the LA90
                // aggregates skip.
                Rows.Add(new AssessmentCalculationRowViewModel(
                    _assessment,
                    calculation: calculation,
                    totalDisplayName: null,
                    new AssessmentCalculationRowViewModel.RowValues
                    {
                        LAeq = residualCalculation != null ? residualCalculation.SpecificLevel : calculation.SpecificLevel,
                        LAeqStatus = residualCalculation != null ? residualCalculation.StatusColor : StatusColor.Normal,
                        LAeqStatusText = residualCalculation?.StatusText,
                        HasResidualPart = residualCalculation != null,
                        Duration = calculation.Duration,
                        CorrTonality = tonalCalculation != null ? tonalCalculation.Penalty : 0.0,
                        CorrTonalityStatus = tonalCalculation != null ? tonalCalculation.StatusColor : StatusColor.Normal,
                        CorrTonalityStatusText = (tonalCalculation?.StatusText ?? "")
                            + (string.IsNullOrEmpty(tonalCalculation?.StatusText) || string.IsNullOrEmpty(tonalCalculation?.AnalysisResult) ? "" : "\n")
                            + (tonalCalculation?.AnalysisResult ?? ""),
                        CorrImpulsivity = impulsiveCalculation != null ? impulsiveCalculation.Penalty : 0.0,
                        CorrImpulsivityStatus = impulsiveCalculation != null ? impulsiveCalculation.StatusColor : StatusColor.Normal,
                        CorrImpulsivityStatusText = (impulsiveCalculation?.StatusText ?? "")
                            + (string.IsNullOrEmpty(impulsiveCalculation?.StatusText) || string.IsNullOrEmpty(impulsiveCalculation?.AnalysisResult) ? "" : "\n")
                            + (impulsiveCalculation?.AnalysisResult ?? ""),
                        LA90 = backgroundCalculation != null ? backgroundCalculation.BackgroundLevel : double.NaN,
                        LA90Status = backgroundCalculation != null ? backgroundCalculation.StatusColor : StatusColor.Normal,
                        LA90StatusText = backgroundCalculation?.StatusText,
                    },
                    markDirty: MarkProjectDirty,
                    getMeasurementTotalDuration: GetMeasurementTotalDuration));
            }

            // Owners are attached only after all rows exist, so the total row can reach its
            // siblings through the owner.
            foreach (var row in Rows)
            {
                row.AttachOwner(this);
            }

            RaisePropertyChanged(nameof(HasAssessment));
            // Rebuilding follows part changes, so the add list is re-announced as well.
            RaisePropertyChanged(nameof(AvailableCalculationsToAdd));
        }

        /// <summary>
        /// Searches one level only. The calculation itself wins if it matches; otherwise the first
        /// matching part in CalculationParts order is returned, and part IDs not found in the
        /// project are skipped. Returns null if nothing matches.
        /// </summary>
        private Calculation ResolveSubCalculation(Calculation calculation, Func<Calculation, bool> matches)
        {
            if (calculation == null)
            {
                return null;
            }
            if (matches(calculation))
            {
                return calculation;
            }

            var project = _projectService?.CurrentProject;
            if (project == null || calculation.CalculationParts == null)
            {
                return null;
            }

            foreach (var partId in calculation.CalculationParts)
            {
                var part = project.Calculations.FirstOrDefault(c => c.ID == partId);
                if (part != null && matches(part))
                {
                    return part;
                }
            }
            return null;
        }

        /// <summary>
        /// Keeps CalculationParts order and silently drops IDs with no calculation in the project.
        /// An ID listed twice yields the same calculation twice.
        /// </summary>
        private List<Calculation> ResolveCalculations()
        {
            var result = new List<Calculation>();
            var project = _projectService?.CurrentProject;
            if (project == null || _assessment?.CalculationParts == null)
            {
                return result;
            }

            foreach (var id in _assessment.CalculationParts)
            {
                var calculation = project.Calculations.FirstOrDefault(c => c.ID == id);
                if (calculation != null)
                {
                    result.Add(calculation);
                }
            }
            return result;
        }

        /// <summary>
        /// No-op when there is no service or no current project.
        /// </summary>
        private void MarkProjectDirty()
        {
            if (_projectService?.CurrentProject != null)
            {
                _projectService.CurrentProject.IsDirty = true;
            }
        }

        /// <summary>
        /// Sums EffectiveDuration of the calculation rows, skipping the total row, so duration
        /// overrides are included.
        /// </summary>
        private TimeSpan GetMeasurementTotalDuration()
        {
            var total = TimeSpan.Zero;
            foreach (var row in Rows)
            {
                if (row.IsTotalRow)
                {
                    continue;
                }
                total += row.EffectiveDuration;
            }
            return total;
        }

        /// <summary>
        /// Duration-weighted energy average. 60 dB for 1 s and 70 dB for 1 s give energies 1e6 and
        /// 1e7; (1.1e7) / 2 = 5.5e6, and 10·log10 of that is about 67.4 dB. Rows with NaN LAeq are
        /// skipped along with their seconds. With no counted duration the result is 0.
        /// </summary>
        private double GetMeasurementTotalLAeq()
        {
            double sumEnergy = 0.0;
            double sumSeconds = 0.0;
            foreach (var row in Rows)
            {
                if (row.IsTotalRow)
                {
                    continue;
                }
                if (double.IsNaN(row.EffectiveLAeq))
                {
                    continue;
                }
                double lAeq = row.EffectiveLAeq;
                double seconds = row.EffectiveDuration.TotalSeconds;
                sumEnergy += Math.Pow(10.0, 0.1 * lAeq) * seconds;
                sumSeconds += seconds;
            }
            // Guards Log10 against a zero divisor or a non-positive argument.
            if (sumSeconds == 0.0 || sumEnergy <= 0.0)
            {
                return 0.0;
            }
            return 10.0 * Math.Log10(sumEnergy / sumSeconds);
        }

        /// <summary>
        /// Returns the localized mixed-methods text at the first row whose background sum method
        /// differs from the first counted row. With fewer than two LA90 rows, or all methods equal,
        /// it returns null. The initial Log value is never compared, because seen gates it.
        /// </summary>
        private string GetMeasurementMaxLA90StatusText()
        {
            SumMethods first = SumMethods.Log;
            bool seen = false;
            foreach (var row in Rows)
            {
                if (row.IsTotalRow)
                {
                    continue;
                }
                if (double.IsNaN(row.EffectiveLA90))
                {
                    continue;
                }
                var method = GetRowBackgroundSumMethod(row);
                if (!seen)
                {
                    first = method;
                    seen = true;
                    continue;
                }
                if (method != first)
                {
                    return GetText("MixedLA90SumMethods");
                }
            }
            return null;
        }

        /// <summary>
        /// Same scan as the status text, giving Important on the first mismatch and Normal
        /// otherwise.
        /// </summary>
        private StatusColor GetMeasurementMaxLA90Status()
        {
            SumMethods first = SumMethods.Log;
            bool seen = false;
            foreach (var row in Rows)
            {
                if (row.IsTotalRow)
                {
                    continue;
                }
                if (double.IsNaN(row.EffectiveLA90))
                {
                    continue;
                }
                var method = GetRowBackgroundSumMethod(row);
                if (!seen)
                {
                    first = method;
                    seen = true;
                    continue;
                }
                if (method != first)
                {
                    return StatusColor.Important;
                }
            }
            return StatusColor.Normal;
        }

        /// <summary>
        /// Uses the background part's method when one exists, otherwise the row's own calculation.
        /// It is called only for non-total rows, whose Calculation is set.
        /// </summary>
        private SumMethods GetRowBackgroundSumMethod(AssessmentCalculationRowViewModel row)
        {
            var backgroundCalculation = ResolveSubCalculation(row.Calculation, c => c.IsBackground);
            return (backgroundCalculation ?? row.Calculation).BackgroundSumMethod;
        }

        /// <summary>
        /// Largest LA90 among rows with a value, or NaN when no row has one, so a missing
        /// background stays distinct from 0 dB.
        /// </summary>
        private double GetMeasurementMaxLA90()
        {
            double maxValue = 0.0;
            bool hasValue = false;
            foreach (var row in Rows)
            {
                if (row.IsTotalRow)
                {
                    continue;
                }
                double la90 = row.EffectiveLA90;
                if (double.IsNaN(la90))
                {
                    continue;
                }
                if (!hasValue || la90 > maxValue)
                {
                    maxValue = la90;
                }
                hasValue = true;
            }
            return hasValue ? maxValue : double.NaN;
        }

        /// <summary>
        /// No NaN filter here. The first row seeds the maximum even when negative, so -1 and -3
        /// give -1; with no calculation rows the result is 0.
        /// </summary>
        private double GetMeasurementMaxTonality()
        {
            double maxValue = 0.0;
            bool hasValue = false;
            foreach (var row in Rows)
            {
                if (row.IsTotalRow)
                {
                    continue;
                }
                double tonality = row.EffectiveCorrTonality;
                if (!hasValue || tonality > maxValue)
                {
                    maxValue = tonality;
                }
                hasValue = true;
            }
            return hasValue ? maxValue : 0.0;
        }

        /// <summary>
        /// Same maximum scan as tonality, applied to the impulsivity correction.
        /// </summary>
        private double GetMeasurementMaxImpulsivity()
        {
            double maxValue = 0.0;
            bool hasValue = false;
            foreach (var row in Rows)
            {
                if (row.IsTotalRow)
                {
                    continue;
                }
                double impulsivity = row.EffectiveCorrImpulsivity;
                if (!hasValue || impulsivity > maxValue)
                {
                    maxValue = impulsivity;
                }
                hasValue = true;
            }
            return hasValue ? maxValue : 0.0;
        }

        /// <summary>
        /// Energy average like the LAeq one, but over every calculation row. 3 dB for 1 s and 0 dB
        /// for 3 s give (1.995 + 3) / 4 ≈ 1.249, or about 0.97 dB. If every correction is 0 dB, the
        /// result is 0 dB.
        /// </summary>
        private double GetMeasurementTotalManual()
        {
            double sumEnergy = 0.0;
            double sumSeconds = 0.0;
            foreach (var row in Rows)
            {
                if (row.IsTotalRow)
                {
                    continue;
                }
                double manual = row.EffectiveCorrManual;
                double seconds = row.EffectiveDuration.TotalSeconds;
                sumEnergy += Math.Pow(10.0, 0.1 * manual) * seconds;
                sumSeconds += seconds;
            }
            if (sumSeconds == 0.0 || sumEnergy <= 0.0)
            {
                return 0.0;
            }
            return 10.0 * Math.Log10(sumEnergy / sumSeconds);
        }

        private void CopyTable()
        {
            // The clipboard is cleared before the new text is set.
            Clipboard.Clear();
            Clipboard.SetText(GetTable());
        }

        /// <summary>
        /// Renders the rating table as a CSV string with a header line and one line per row.
        /// </summary>
        public string GetTable()
        {
            var csv = new StringBuilder();

            // Only the calculation header has a fallback. A null header in the other columns
            // concatenates as empty, which leaves for example " [dB]".
            var headers = new[]
            {
                CalculationColumnHeader ?? "Calculation",
                "LAeq [dB]",
                DurationColumnHeader + " [hh:mm:ss]",
                DurationColumnHeader + " [dB]",
                TonalityColumnHeader + " [dB]",
                ImpulsivityColumnHeader + " [dB]",
                ManualColumnHeader + " [dB]",
                "LA90 [dB]",
                "LAr [dB]",
            };

            // Lines end with CRLF, and each header cell passes through CsvField.
            csv.Append(string.Join(",", headers.Select(CsvField))).Append("\r\n");

            // The total row is included, as the first data line, in the same column order as the
            // headers.
            foreach (var row in Rows)
            {
                var fields = new[]
                {
                    row.CalculationName,
                    row.LAeqText,
                    row.DurationText,
                    row.CorrDurationText,
                    row.CorrTonalityText,
                    row.CorrImpulsivityText,
                    row.CorrManualText,
                    row.LA90Text,
                    row.LArText,
                };

                csv.Append(string.Join(",", fields.Select(CsvField))).Append("\r\n");
            }

            return csv.ToString();
        }

        /// <summary>
        /// CSV escaping of one field: null or empty becomes an empty field. A value containing a
        /// comma, quote, CR or LF is wrapped in quotes with its inner quotes doubled, so a"b
        /// becomes "a""b"; anything else is returned unchanged.
        /// </summary>
        private static string CsvField(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            bool needsQuoting = value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0;
            if (!needsQuoting)
            {
                return value;
            }

            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
