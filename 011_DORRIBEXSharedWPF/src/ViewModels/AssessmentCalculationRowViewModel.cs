/*
 * Backs one row of an assessment calculation grid. The row is either a measurement row or, when no
 * Calculation is given, a synthetic total row whose values come from caller-supplied delegates.
 * Each column shows a computed value that the user can override. Overrides are stored as strings
 * in the Assessment under this row's RowKey and a column key. Getters read the override first and
 * fall back to the computed value. Setters clear the override when the entry matches the computed
 * value, and otherwise store it and call the dirty callback. Every edit or external change is
 * fanned out by NotifyColumnChanged, which also refreshes the LAr column because LAr sums the
 * effective LAeq and correction values.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Models.Settings;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class AssessmentCalculationRowViewModel : MvxNotifyPropertyChanged
    {
        /// <summary>
        /// Resolved from the MvvmCross IoC container on first access and cached in this field
        /// afterwards, so the container only has to be ready once text is first requested.
        /// </summary>
        private IMvxTextProvider _textProvider;
        private IMvxTextProvider TextProvider
        {
            get
            {
                if (_textProvider == null)
                    _textProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
                return _textProvider;
            }
        }
        /// <summary>
        /// Empty namespace and type names are passed, so every lookup here uses only the plain text
        /// key. The localized label properties below call this on each get and do not cache the
        /// result.
        /// </summary>
        private string GetText(string text) => TextProvider.GetText("", "", text);
        public string RevertManualInputText =>
            GetText("RevertManualInput");

        public string AddCalculationText =>
            GetText("AddCalculation");

        public string RemoveCalculationText =>
            GetText("RemoveCalculation");

        public string CopyTableText =>
            GetText("CopyTable");

        /// <summary>
        /// Null until AttachOwner sets the owner. AttachOwner raises a change for this property so
        /// that bindings read it again.
        /// </summary>
        public ICommand CopyTableCommand => _owner?.CopyTableCommand;

        #region Column keys

        /// <summary>
        /// These keys serve three purposes: the column part of every override stored in the
        /// Assessment, the parameter that RevertCommand expects, and the switch labels in
        /// NotifyColumnChanged. Changing a key's value changes which stored overrides this row
        /// finds.
        /// </summary>
        public const string CalculationColumnKey = "Calculation";
        public const string LAeqColumnKey = "LAeq";
        public const string DurationColumnKey = "Duration";
        public const string CorrDurationColumnKey = "CorrDuration";
        public const string CorrTonalityColumnKey = "CorrTonality";
        public const string CorrImpulsivityColumnKey = "CorrImpulsivity";
        public const string CorrManualColumnKey = "CorrManual";
        public const string LA90ColumnKey = "LA90";
        public const string LArColumnKey = "LAr";

        #endregion

        #region Formatting constants

        /// <summary>
        /// Each decimals value is used three ways: to format the cell, to compare an entry against
        /// the computed value in AreEqual, and to round a stored override in SetNumericText. For
        /// example, LAeq with 2 decimals treats entries within 0.005 of the computed value as
        /// equal.
        /// </summary>
        private const int LAeqDecimals = 2;
        private const int CorrectionDecimals = 0;
        private const int CorrDurationDecimals = 1;
        private const int RatingDecimals = 0;
        /// <summary>
        /// Covers the time of day only. FormatDuration adds a day prefix when Days is above zero.
        /// </summary>
        private const string DurationFormat = @"hh\:mm\:ss";

        #endregion

        /// <summary>
        /// Holds the override store. When it is null, no override can be read or written, and every
        /// setter leaves the displayed values at their computed results.
        /// </summary>
        private readonly Assessment _assessment;
        /// <summary>
        /// Invoked after every stored override, and after a clear only when something was actually
        /// removed.
        /// </summary>
        private readonly Action _markDirty;
        /// <summary>
        /// The optional delegates below are read only for the total row, and each one is checked
        /// independently. A null delegate makes that column fall back to the matching Computed
        /// field. The total-duration delegate is the exception: GetMeasurementTotalDuration also
        /// uses it for measurement rows.
        /// </summary>
        private readonly Func<TimeSpan> _getMeasurementTotalDuration;
        private readonly Func<double> _getMeasurementTotalLAeq;
        private readonly Func<double> _getMeasurementMaxTonality;
        private readonly Func<double> _getMeasurementMaxImpulsivity;
        private readonly Func<double> _getMeasurementMaxLA90;
        private readonly Func<string> _getMeasurementLA90StatusText;
        private readonly Func<StatusColor> _getMeasurementLA90Status;
        private readonly Func<double> _getMeasurementTotalManual;
        private ICommand _revertCommand;
        /// <summary>
        /// Stays null until AttachOwner runs. Without an owner, the add, remove and copy features
        /// are inactive.
        /// </summary>
        private AssessmentCalculationsViewModel _owner;
        private ICommand _addCalculationCommand;
        private ICommand _removeCalculationCommand;

        /// <summary>
        /// A null calculation makes this the total row, keyed "TOTAL". Otherwise the calculation's
        /// ID becomes the override key. The constructor subscribes to Assessment and settings
        /// change events so the cells stay current when overrides or reference settings change
        /// elsewhere.
        /// </summary>
        public AssessmentCalculationRowViewModel(
            Assessment assessment,
            Calculation calculation,
            string totalDisplayName,
            RowValues computed,
            Action markDirty,
            Func<TimeSpan> getMeasurementTotalDuration = null,
            Func<double> getMeasurementTotalLAeq = null,
            Func<double> getMeasurementMaxTonality = null,
            Func<double> getMeasurementMaxImpulsivity = null,
            Func<double> getMeasurementMaxLA90 = null,
            Func<string> getMeasurementLA90StatusText = null,
            Func<StatusColor> getMeasurementLA90Status = null,
            Func<double> getMeasurementTotalManual = null)
        {
            _assessment = assessment;
            Calculation = calculation;
            // A missing RowValues is replaced by an empty one, so getters never need null checks.
            // Its numbers are zero and its statuses are Gray.
            Computed = computed ?? new RowValues();
            // Because ?? binds tighter than ?:, this reads as calculation.Name, or else
            // totalDisplayName, or else the localized "Total" text.
            ComputedCalculationName = calculation != null ? calculation.Name : totalDisplayName ?? GetText("Total");
            _markDirty = markDirty;
            _getMeasurementTotalDuration = getMeasurementTotalDuration;
            _getMeasurementTotalLAeq = getMeasurementTotalLAeq;
            _getMeasurementMaxTonality = getMeasurementMaxTonality;
            _getMeasurementMaxImpulsivity = getMeasurementMaxImpulsivity;
            _getMeasurementTotalManual = getMeasurementTotalManual;
            _getMeasurementMaxLA90 = getMeasurementMaxLA90;
            _getMeasurementLA90StatusText = getMeasurementLA90StatusText;
            _getMeasurementLA90Status = getMeasurementLA90Status;
            IsTotalRow = calculation == null;
            RowKey = calculation != null ? calculation.ID : "TOTAL";

            if (_assessment != null)
            {
                // Lets the row react when overrides change outside this row, such as through
                // another view or a bulk revert.
                _assessment.PropertyChanged += OnAssessmentPropertyChanged;

                // The settings handler is attached only to the settings instance present at
                // construction; a null AssessmentSettings means reference changes are not
                // observed.
                if (_assessment.AssessmentSettings != null)
                    _assessment.AssessmentSettings.PropertyChanged += OnAssessmentSettingsPropertyChanged;
            }
        }

        private void OnAssessmentPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the ManualOverrides notification matters here. Any other Assessment property
            // change is ignored.
            if (e.PropertyName != "ManualOverrides")
                return;

            // Refresh all columns: the Duration override may have changed the
            // CorrDuration column, which depends on Duration.
            NotifyAllColumnsChanged();
        }

        /// <summary>
        /// The reference duration is the CorrDuration divisor whenever the measurement stays within
        /// it, so a change alters CorrDuration and therefore LAr.
        /// </summary>
        private void OnAssessmentSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ReferencePeriod" ||
                e.PropertyName == "ReferenceDuration")
            {
                NotifyColumnChanged(CorrDurationColumnKey);
                RaiseLArChanged();
            }
        }

        /// <summary>
        /// NotifyColumnChanged already cascades into LAr for most keys, so LAr is raised several
        /// times here. The notifications are harmless but repeated.
        /// </summary>
        private void NotifyAllColumnsChanged()
        {
            NotifyColumnChanged(CalculationColumnKey);
            NotifyColumnChanged(LAeqColumnKey);
            NotifyColumnChanged(DurationColumnKey);
            NotifyColumnChanged(CorrDurationColumnKey);
            NotifyColumnChanged(CorrTonalityColumnKey);
            NotifyColumnChanged(CorrImpulsivityColumnKey);
            NotifyColumnChanged(CorrManualColumnKey);
            NotifyColumnChanged(LA90ColumnKey);
            NotifyColumnChanged(LArColumnKey);
        }

        /// <summary>
        /// Called by the owner whenever a row appears or disappears from the
        /// residual-part logic: refreshes the Duration column AND the CorrDuration
        /// column, which both depend on the row's effective Duration.
        /// </summary>
        public void RefreshDurationDependentCells()
        {
            // The Duration case already re-raises the CorrDuration text and tooltip. The explicit
            // CorrDuration call adds its overridden flag.
            NotifyColumnChanged(DurationColumnKey);
            NotifyColumnChanged(CorrDurationColumnKey);
            RaiseLArChanged();
        }

        /// <summary>
        /// Called by the owner when a measurement is added/removed and the total
        /// LAeq (which feeds the LAeq - total column) becomes stale.
        /// </summary>
        public void RefreshLAeqDependentCells()
        {
            // Through NotifyColumnChanged this also re-raises LAr, because LAr includes the
            // effective LAeq.
            NotifyColumnChanged(LAeqColumnKey);
        }

        /// <summary>
        /// Called by the owner when a measurement is added/removed and the total
        /// correction columns (Tonality, Impulsivity, LA90) become stale. The
        /// CorrDuration column is handled separately through
        /// <see cref="RefreshDurationDependentCells"/>.
        /// </summary>
        public void RefreshCorrectionAggregateCells()
        {
            // Tonality and impulsivity also cascade into LAr. LA90 does not, because the LAr sum
            // leaves LA90 out.
            NotifyColumnChanged(CorrTonalityColumnKey);
            NotifyColumnChanged(CorrImpulsivityColumnKey);
            NotifyColumnChanged(LA90ColumnKey);
        }

        /// <summary>
        /// True for the synthetic "total" row aggregating every measurement.
        /// </summary>
        public bool IsTotalRow { get; }

        /// <summary>
        /// Key shared by the per-column overrides for this row. Equals
        /// "TOTAL" for the total row.
        /// </summary>
        public string RowKey { get; }

        /// <summary>
        /// Underlying measurement. Null only for the synthetic total row.
        /// </summary>
        public Calculation Calculation { get; }

        /// <summary>
        /// Computed values, before any manual override is applied.
        /// </summary>
        public RowValues Computed { get; }

        /// <summary>
        /// Computed (non-overridden) name of the underlying measurement.
        /// </summary>
        public string ComputedCalculationName { get; }

        /// <summary>
        /// One lazily created command serves every cell in the row, and the column key arrives as
        /// the command parameter.
        /// </summary>
        public ICommand RevertCommand => _revertCommand ?? (_revertCommand = new MvxCommand<string>(RevertOverride));

        /// <summary>
        /// A null or empty key does nothing. A key without a stored override raises no notification
        /// because ClearOverride returns false. A key unknown to the switch clears storage but
        /// refreshes no cell.
        /// </summary>
        private void RevertOverride(string columnKey)
        {
            if (string.IsNullOrEmpty(columnKey))
                return;

            if (ClearOverride(columnKey))
                NotifyColumnChanged(columnKey);
        }

        /// <summary>
        /// The owner-dependent properties were first evaluated while _owner was null. Raising them
        /// here makes bindings pick up the owner's list and commands.
        /// </summary>
        internal void AttachOwner(AssessmentCalculationsViewModel owner)
        {
            _owner = owner;
            RaisePropertyChanged(nameof(AvailableCalculationsToAdd));
            RaisePropertyChanged(nameof(CanRemoveCalculation));
            RaisePropertyChanged(nameof(CopyTableCommand));
        }

        /// <summary>
        /// Yields an empty sequence until an owner is attached, so a bound menu shows no entries.
        /// </summary>
        public IEnumerable<Calculation> AvailableCalculationsToAdd =>
            _owner?.AvailableCalculationsToAdd ?? Enumerable.Empty<Calculation>();

        /// <summary>
        /// The total row can never be removed. A measurement row becomes removable only after
        /// AttachOwner.
        /// </summary>
        public bool CanRemoveCalculation => !IsTotalRow && _owner != null;

        public ICommand AddCalculationCommand => _addCalculationCommand
            ?? (_addCalculationCommand = new MvxCommand<Calculation>(AddCalculation));

        /// <summary>
        /// A null selection or a missing owner is ignored. Otherwise this row's RowKey is passed to
        /// the owner's InsertCalculationBefore, which receives "TOTAL" when the action starts from
        /// the total row.
        /// </summary>
        private void AddCalculation(Calculation calculation)
        {
            if (calculation == null || _owner == null)
                return;

            _owner.InsertCalculationBefore(RowKey, calculation);
        }

        public ICommand RemoveCalculationCommand => _removeCalculationCommand
            ?? (_removeCalculationCommand = new MvxCommand(RemoveCalculation, () => CanRemoveCalculation));

        private void RemoveCalculation()
        {
            if (!CanRemoveCalculation)
                return;

            _owner.RemoveCalculationByRowKey(RowKey);
        }

        #region Calculation

        /// <summary>
        /// The override is returned verbatim with no parsing, unlike the numeric columns. In the
        /// setter, null becomes an empty string. Only an ordinal, case-sensitive match with the
        /// computed name clears the override: with a computed name of "Night", typing "night" is
        /// stored as an override. An empty entry is stored unless the computed name is empty too.
        /// </summary>
        public string CalculationName
        {
            get => GetOverrideOrDefault(CalculationColumnKey, ComputedCalculationName);
            set
            {
                var newValue = value ?? string.Empty;
                if (string.Equals(newValue, ComputedCalculationName, StringComparison.Ordinal))
                {
                    if (ClearOverride(CalculationColumnKey))
                        NotifyColumnChanged(CalculationColumnKey);
                }
                else
                {
                    SetOverride(CalculationColumnKey, newValue);
                    NotifyColumnChanged(CalculationColumnKey);
                }
            }
        }

        public bool IsCalculationOverridden => HasOverride(CalculationColumnKey);

        public string CalculationTooltip => BuildOverrideTooltip(CalculationColumnKey, ComputedCalculationName, null);

        #endregion

        #region LAeq

        /// <summary>
        /// The total row uses the aggregate delegate when one is supplied. Measurement rows, and a
        /// total row without a delegate, use Computed.LAeq.
        /// </summary>
        private double ComputedLAeq => (IsTotalRow && _getMeasurementTotalLAeq != null)
            ? _getMeasurementTotalLAeq()
            : Computed.LAeq;

        public string LAeqText
        {
            get => GetNumericText(LAeqColumnKey, ComputedLAeq, LAeqDecimals);
            set => SetNumericText(LAeqColumnKey, ComputedLAeq, LAeqDecimals, value);
        }

        public bool IsLAeqOverridden => HasOverride(LAeqColumnKey);

        /// <summary>
        /// An override always shows orange, whatever status the computed value had.
        /// </summary>
        public StatusColor LAeqStatusColor => IsLAeqOverridden ? StatusColor.Orange : Computed.LAeqStatus;

        /// <summary>
        /// When overridden, the tooltip shows the formatted computed value inside the localized
        /// ManualInputOverride text. Otherwise it shows the computed status text, which may be null
        /// and then shows no tooltip.
        /// </summary>
        public string LAeqTooltip => BuildOverrideTooltip(LAeqColumnKey, FormatNumber(ComputedLAeq, LAeqDecimals), Computed.LAeqStatusText);

        /// <summary>
        /// An override that does not parse as a number is ignored here, and the computed value is
        /// used instead.
        /// </summary>
        public double EffectiveLAeq => GetEffectiveDouble(LAeqColumnKey, ComputedLAeq);

        #endregion

        #region Duration

        /// <summary>
        /// Same delegate-or-Computed choice as LAeq. Note that the delegate is preferred only on
        /// the total row.
        /// </summary>
        private TimeSpan ComputedDuration => (IsTotalRow && _getMeasurementTotalDuration != null)
            ? _getMeasurementTotalDuration()
            : Computed.Duration;

        /// <summary>
        /// The Duration column is editable only on the synthetic total row or on
        /// the residual measurement row, i.e., when the effective Duration of
        /// this row could differ from its measured Duration.
        /// </summary>
        public bool IsDurationEditable => IsTotalRow || Computed.HasResidualPart;

        /// <summary>
        /// A non-editable row shows an empty cell, and its setter ignores input.
        /// </summary>
        public string DurationText
        {
            get => IsDurationEditable ? GetDurationText(DurationColumnKey, ComputedDuration) : string.Empty;
            set
            {
                if (!IsDurationEditable)
                    return;

                var newValue = value ?? string.Empty;
                // A parseable entry equal to the computed duration counts as a revert. If
                // TryParseDuration fails, parsed stays TimeSpan.Zero, so the coercion below stores
                // "00:00:00".
                if (TryParseDuration(newValue, out var parsed) && parsed == ComputedDuration)
                {
                    if (ClearOverride(DurationColumnKey))
                        NotifyColumnChanged(DurationColumnKey);
                    return;
                }

                // Invalid entries and out-of-range durations are coerced to a
                // sane value: the cell always displays a parseable result.
                if (parsed.Ticks < 0)
                    newValue = FormatDurationInvariant(TimeSpan.Zero);
                else if (parsed.TotalDays > 1)
                    newValue = FormatDurationInvariant(TimeSpan.FromDays(1));
                else if (parsed.Milliseconds > 0 || parsed.Microseconds > 0 || parsed.Nanoseconds > 0)
                    newValue = FormatDurationInvariant(new TimeSpan(parsed.Days, parsed.Hours, parsed.Minutes, parsed.Seconds));
                else
                    newValue = FormatDurationInvariant(parsed);

                // Coercion examples: "-00:10:00" is stored as "00:00:00". "1.12:00:00" (1.5 days)
                // is capped to "1.00:00:00". "00:10:00.5" loses its fraction and becomes
                // "00:10:00". The invariant form keeps the stored string parseable whatever the
                // current culture.
                SetOverride(DurationColumnKey, newValue);
                NotifyColumnChanged(DurationColumnKey);
            }
        }

        public bool IsDurationOverridden => HasOverride(DurationColumnKey);

        /// <summary>
        /// A non-editable row gets no tooltip at all.
        /// </summary>
        public string DurationTooltip => IsDurationEditable
            ? BuildOverrideTooltip(DurationColumnKey, FormatDuration(ComputedDuration), null)
            : null;

        public TimeSpan EffectiveDuration => GetEffectiveDuration();

        /// <summary>
        /// Effective Duration of this row: the manual override if present,
        /// otherwise the computed measured Duration.
        /// </summary>
        private TimeSpan GetEffectiveDuration()
        {
            // IsDurationEditable is not checked here, so any stored Duration override for this
            // RowKey takes effect. An override that fails to parse falls back to the computed
            // duration.
            if (_assessment != null &&
                _assessment.TryGetOverride(RowKey, DurationColumnKey, out var raw) &&
                TryParseDuration(raw, out var parsed))
            {
                return parsed;
            }
            return ComputedDuration;
        }

        /// <summary>
        /// Assessment reference period, falling back to 15 minutes when no
        /// Assessment / AssessmentSettings is attached or ReferenceDuration is unset.
        /// </summary>
        private TimeSpan GetReferenceDuration() =>
            _assessment?.AssessmentSettings?.ReferenceDuration
            ?? TimeSpan.FromMinutes(15);

        /// <summary>
        /// Generic "effective numeric value" helper for columns whose computed
        /// representation is a plain double (LAeq, tonality, impulsivity).
        /// Mirrors what <see cref="GetEffectiveDuration"/> does for Duration.
        /// </summary>
        private double GetEffectiveDouble(string columnKey, double fallback)
        {
            // Reading a number tries the current culture first, then the invariant culture, so
            // both typed values and invariant stored overrides are understood (see
            // TryParseDouble).
            if (_assessment != null &&
                _assessment.TryGetOverride(RowKey, columnKey, out var raw) &&
                TryParseDouble(raw, out var parsed))
            {
                return parsed;
            }
            return fallback;
        }

        /// <summary>
        /// Raw measurement total duration, falling back to this row's computed
        /// Duration when no total provider is attached.
        /// </summary>
        private TimeSpan GetMeasurementTotalDuration() =>
            _getMeasurementTotalDuration != null
                ? _getMeasurementTotalDuration()
                : Computed.Duration;

        /// <summary>
        /// True when the measurement total duration strictly exceeds the
        /// assessment's reference period. Applies to ANY measurement row
        /// (residual or not), not just the residual one.
        /// </summary>
        /// <remarks>
        /// Uses the raw measurement total duration rather than the editable
        /// Duration column, so this flag is unaffected by any manual Duration
        /// overrides.
        /// </remarks>
        public bool MeasurementExceedsReferencePeriod =>
            GetMeasurementTotalDuration() > GetReferenceDuration();

        /// <summary>
        /// Computed CorrDuration: 10·log10(effective duration / reference-or-total),
        /// where "total" is the raw measurement total duration. That divisor
        /// switches based on
        /// <see cref="MeasurementExceedsReferencePeriod"/>: exceeds → measurement
        /// total, within → reference period. Uses the raw measurement total
        /// duration, NOT the editable Duration column, so the divisor is
        /// unaffected by any manual Duration overrides.
        /// </summary>
        public double ComputedCorrDurationValue
        {
            get
            {
                // Worked example: effective 10 min (600 s), measurement total 12 min, reference 15
                // min. The total is not above the reference, so the divisor is 900 s, and
                // 10·log10(600/900) = -1.761, which rounds to -1.8. With a 30 min total the
                // divisor is 1800 s, giving -4.77, which rounds to -4.8. A zero duration on either
                // side yields NaN. The float cast leaves float noise in the double, such as
                // -1.79999995, so comparisons must use AreEqual rather than ==.
                var effective = GetEffectiveDuration().TotalSeconds;
                var total = MeasurementExceedsReferencePeriod
                    ? GetMeasurementTotalDuration().TotalSeconds
                    : GetReferenceDuration().TotalSeconds;

                if (effective <= 0 || total <= 0)
                    return double.NaN;

                // Rounded to one decimal, away from zero, in single precision.
                return (float)Math.Round((float)(10.0 * Math.Log10(effective / total)), 1, MidpointRounding.AwayFromZero);
            }
        }

        private string ComputedCorrDurationDisplay
        {
            get
            {
                // NaN becomes an empty cell rather than the "---" that FormatNumber would produce.
                var computed = ComputedCorrDurationValue;
                if (double.IsNaN(computed) || double.IsInfinity(computed))
                    return string.Empty;
                return FormatNumber(computed, CorrDurationDecimals);
            }
        }

        public string CorrDurationText
        {
            // Unlike the other numeric cells, an override is shown exactly as stored, without
            // parsing or reformatting.
            get => GetOverrideOrDefault(CorrDurationColumnKey, ComputedCorrDurationDisplay);
            set
            {
                var newValue = value ?? string.Empty;
                var computed = ComputedCorrDurationValue;
                // Numeric match within 0.05 reverts: if the computed value is -1.8, typing "-1.76"
                // clears the override, while "-1.7" is stored. This check is skipped when the
                // computed value is NaN.
                if (!double.IsNaN(computed) &&
                    TryParseDouble(newValue, out var parsed) &&
                    AreEqual(parsed, computed, CorrDurationDecimals))
                {
                    if (ClearOverride(CorrDurationColumnKey))
                        NotifyColumnChanged(CorrDurationColumnKey);
                    return;
                }

                // When the user retypes the exact computed display string (or an
                // empty value matching the empty display of a NaN result), treat
                // it as a revert rather than recording a no-op override.
                if (string.Equals(newValue, ComputedCorrDurationDisplay, StringComparison.Ordinal))
                {
                    if (ClearOverride(CorrDurationColumnKey))
                        NotifyColumnChanged(CorrDurationColumnKey);
                    return;
                }

                // The text is stored as typed, with no rounding and no absolute value. Non-numeric
                // text stays visible in the cell, but EffectiveCorrDuration ignores it and uses
                // the computed value.
                SetOverride(CorrDurationColumnKey, newValue);
                NotifyColumnChanged(CorrDurationColumnKey);
            }
        }

        public bool IsCorrDurationOverridden => HasOverride(CorrDurationColumnKey);

        /// <summary>
        /// Shown when the measurement total exceeds the reference period, which makes the total the
        /// divisor.
        /// </summary>
        private string CorrDurationTooltipExceeds =>
            GetText("CorrectionTermDurationExceedsReference");

        private string CorrDurationTooltipWithinReference =>
            GetText("CorrectionTermDurationWithinReference");

        /// <summary>
        /// Tooltip announcing which reference the CorrDuration cell uses,
        /// replaced by the standard override tooltip when a manual override
        /// is in place.
        /// </summary>
        public string CorrDurationTooltip
        {
            // An override takes precedence over the divisor explanation. Otherwise the tooltip
            // reports which divisor ComputedCorrDurationValue is using.
            get
            {
                if (HasOverride(CorrDurationColumnKey))
                    return BuildOverrideTooltip(CorrDurationColumnKey, ComputedCorrDurationDisplay, null);

                return MeasurementExceedsReferencePeriod
                    ? CorrDurationTooltipExceeds
                    : CorrDurationTooltipWithinReference;
            }
        }

        #endregion

        #region Correction terms

        /// <summary>
        /// For the total row this comes from the delegate when supplied; otherwise it uses the
        /// row's computed tonality.
        /// </summary>
        private double ComputedCorrTonality => (IsTotalRow && _getMeasurementMaxTonality != null)
            ? _getMeasurementMaxTonality()
            : Computed.CorrTonality;

        public string CorrTonalityText
        {
            get => GetNumericText(CorrTonalityColumnKey, ComputedCorrTonality, CorrectionDecimals);
            set => SetNumericText(CorrTonalityColumnKey, ComputedCorrTonality, CorrectionDecimals, value);
        }

        public bool IsCorrTonalityOverridden => HasOverride(CorrTonalityColumnKey);

        /// <summary>
        /// An override always shows orange, replacing the computed tonality status.
        /// </summary>
        public StatusColor CorrTonalityStatusColor => IsCorrTonalityOverridden ? StatusColor.Orange : Computed.CorrTonalityStatus;

        public string CorrTonalityTooltip => BuildOverrideTooltip(CorrTonalityColumnKey, FormatNumber(ComputedCorrTonality, CorrectionDecimals), Computed.CorrTonalityStatusText);

        public double EffectiveCorrTonality => GetEffectiveDouble(CorrTonalityColumnKey, ComputedCorrTonality);

        /// <summary>
        /// Same delegate-or-Computed choice as tonality, here for impulsivity.
        /// </summary>
        private double ComputedCorrImpulsivity => (IsTotalRow && _getMeasurementMaxImpulsivity != null)
            ? _getMeasurementMaxImpulsivity()
            : Computed.CorrImpulsivity;

        public string CorrImpulsivityText
        {
            get => GetNumericText(CorrImpulsivityColumnKey, ComputedCorrImpulsivity, CorrectionDecimals);
            set => SetNumericText(CorrImpulsivityColumnKey, ComputedCorrImpulsivity, CorrectionDecimals, value);
        }

        public bool IsCorrImpulsivityOverridden => HasOverride(CorrImpulsivityColumnKey);

        /// <summary>
        /// An override always shows orange, replacing the computed impulsivity status.
        /// </summary>
        public StatusColor CorrImpulsivityStatusColor => IsCorrImpulsivityOverridden ? StatusColor.Orange : Computed.CorrImpulsivityStatus;

        public string CorrImpulsivityTooltip => BuildOverrideTooltip(CorrImpulsivityColumnKey, FormatNumber(ComputedCorrImpulsivity, CorrectionDecimals), Computed.CorrImpulsivityStatusText);

        public double EffectiveCorrImpulsivity => GetEffectiveDouble(CorrImpulsivityColumnKey, ComputedCorrImpulsivity);

        /// <summary>
        /// The manual correction has no status colour or status text. Its tooltip appears only when
        /// the cell is overridden.
        /// </summary>
        private double ComputedCorrManual => (IsTotalRow && _getMeasurementTotalManual != null)
            ? _getMeasurementTotalManual()
            : Computed.CorrManual;

        public string CorrManualText
        {
            get => GetNumericText(CorrManualColumnKey, ComputedCorrManual, CorrectionDecimals);
            set => SetNumericText(CorrManualColumnKey, ComputedCorrManual, CorrectionDecimals, value);
        }

        public bool IsCorrManualOverridden => HasOverride(CorrManualColumnKey);

        public string CorrManualTooltip => BuildOverrideTooltip(CorrManualColumnKey, FormatNumber(ComputedCorrManual, CorrectionDecimals), null);

        public double EffectiveCorrManual => GetEffectiveDouble(CorrManualColumnKey, ComputedCorrManual);

        #endregion

        #region LA90

        /// <summary>
        /// The value, status text and status colour each fall back to Computed separately, so a
        /// total row may mix delegate results with Computed values.
        /// </summary>
        private double ComputedLA90 => (IsTotalRow && _getMeasurementMaxLA90 != null)
            ? _getMeasurementMaxLA90()
            : Computed.LA90;

        private string ComputedLA90StatusText => (IsTotalRow && _getMeasurementLA90StatusText != null)
            ? _getMeasurementLA90StatusText()
            : Computed.LA90StatusText;

        private StatusColor ComputedLA90Status => (IsTotalRow && _getMeasurementLA90Status != null)
            ? _getMeasurementLA90Status()
            : Computed.LA90Status;

        public string LA90Text
        {
            get => GetNumericText(LA90ColumnKey, ComputedLA90, RatingDecimals);
            set => SetNumericText(LA90ColumnKey, ComputedLA90, RatingDecimals, value);
        }

        public bool IsLA90Overridden => HasOverride(LA90ColumnKey);

        public StatusColor LA90StatusColor => IsLA90Overridden ? StatusColor.Orange : ComputedLA90Status;

        public string LA90Tooltip => BuildOverrideTooltip(LA90ColumnKey, FormatNumber(ComputedLA90, RatingDecimals), ComputedLA90StatusText);

        /// <summary>
        /// The LAr sum does not read LA90, so an LA90 override never changes LAr.
        /// </summary>
        public double EffectiveLA90 => GetEffectiveDouble(LA90ColumnKey, ComputedLA90);

        #endregion

        #region LAr

        /// <summary>
        /// Effective CorrDuration: manual override if present, otherwise the
        /// computed, residual-aware CorrDuration. Use this instead of the raw
        /// <see cref="ComputedCorrDurationValue"/> input so the CorrDuration
        /// override (if any) propagates into LAr.
        /// </summary>
        public double EffectiveCorrDuration
        {
            // A NaN CorrDuration, for example from a zero duration, counts as 0 here so LAr stays
            // numeric. A parseable CorrDuration override still takes precedence.
            get
            {
                var computed = ComputedCorrDurationValue;
                if (double.IsNaN(computed) || double.IsInfinity(computed))
                    computed = 0.0;
                return GetEffectiveDouble(CorrDurationColumnKey, computed);
            }
        }

        /// <summary>
        /// Formula: effective LAeq + effective CorrDuration + effective
        /// manual + effective tonality + effective impulsivity. Each effective
        /// value respects the corresponding column's manual override (if
        /// present), falling back to the computed value otherwise. Does NOT
        /// consult the LAr override (if any).
        /// </summary>
        public double ComputedLArValue
        {
            // Worked example: LAeq 55.25, CorrDuration -1.8, manual 0, tonality 3 and impulsivity
            // 0 sum to 56.45, which rounds to 56. A sum of exactly 56.5 would round to 57.
            get
            {
                var lAeq = GetEffectiveDouble(LAeqColumnKey, ComputedLAeq);
                var corrDuration = EffectiveCorrDuration;
                var corrManual = GetEffectiveDouble(CorrManualColumnKey, ComputedCorrManual);
                var corrTonality = GetEffectiveDouble(CorrTonalityColumnKey, ComputedCorrTonality);
                var corrImpulsivity = GetEffectiveDouble(CorrImpulsivityColumnKey, ComputedCorrImpulsivity);
                // Rounded to whole decibels, away from zero, in single precision.
                var value = lAeq + corrDuration + corrManual + corrTonality + corrImpulsivity;
                // The float cast happens before rounding, so a double sum that sits just below a
                // .5 boundary can move onto it and round up.
                return (float)Math.Round((float)value, RatingDecimals, MidpointRounding.AwayFromZero);
            }
        }

        public string LArText
        {
            // The LAr column is compared with a tolerance of 0.5. Typing 56.4 when the computed
            // value is 56 clears any LAr override instead of storing one.
            get => GetNumericText(LArColumnKey, ComputedLArValue, RatingDecimals);
            set => SetNumericText(LArColumnKey, ComputedLArValue, RatingDecimals, value);
        }

        public bool IsLArOverridden => HasOverride(LArColumnKey);

        public string LArTooltip => BuildOverrideTooltip(LArColumnKey, FormatNumber(ComputedLArValue, RatingDecimals), null);

        #endregion

        #region Override helpers

        /// <summary>
        /// A parseable override is reformatted to the column's decimals. An unparseable override
        /// shows the computed value, although HasOverride stays true and the cell still shows
        /// orange.
        /// </summary>
        private string GetNumericText(string columnKey, double computed, int decimals)
        {
            if (_assessment != null &&
                _assessment.TryGetOverride(RowKey, columnKey, out var raw) &&
                TryParseDouble(raw, out var parsed))
            {
                return FormatNumber(parsed, decimals);
            }
            return FormatNumber(computed, decimals);
        }

        private void SetNumericText(string columnKey, double computed, int decimals, string value)
        {
            var newValue = value ?? string.Empty;
            // Unparseable text is not stored. The notification still fires so the binding reads
            // the old value back and the cell drops the rejected text.
            if (!TryParseDouble(newValue, out var parsed))
            {
                NotifyColumnChanged(columnKey);
                return;
            }
            // Entries within half a unit of the last shown decimal revert. For LAeq with computed
            // 55.25, typing "55.254" clears the override.
            if (AreEqual(parsed, computed, decimals))
            {
                if (ClearOverride(columnKey))
                    NotifyColumnChanged(columnKey);
                return;
            }

            // Store the absolute value, rounding to the same number of
            // decimals displayed for this cell.
            newValue = Math.Abs(Math.Round(parsed, decimals)).ToString(CultureInfo.InvariantCulture);
            // The stored override is the absolute value, so typing "-3" for tonality stores "3".
            // Math.Round uses its default to-even midpoint rule here, so 2.5 with 0 decimals
            // stores "2", whereas the computed values round away from zero.
            SetOverride(columnKey, newValue);
            NotifyColumnChanged(columnKey);
        }

        private string GetOverrideOrDefault(string columnKey, string fallback)
        {
            // Returns the raw stored string, whether or not it parses.
            if (_assessment != null && _assessment.TryGetOverride(RowKey, columnKey, out var raw))
                return raw;
            return fallback;
        }

        private bool HasOverride(string columnKey)
        {
            return _assessment != null && _assessment.TryGetOverride(RowKey, columnKey, out _);
        }

        /// <summary>
        /// Stores the value and marks the data dirty even when it equals the existing override.
        /// Does nothing when there is no Assessment.
        /// </summary>
        private void SetOverride(string columnKey, string value)
        {
            if (_assessment == null)
                return;
            _assessment.SetOverride(RowKey, columnKey, value);
            _markDirty?.Invoke();
        }

        /// <summary>
        /// The result tells callers whether an override existed, so they can skip both the dirty
        /// mark and the cell refresh when there was nothing to clear.
        /// </summary>
        private bool ClearOverride(string columnKey)
        {
            if (_assessment == null)
                return false;
            var removed = _assessment.ClearOverride(RowKey, columnKey);
            if (removed)
                _markDirty?.Invoke();
            return removed;
        }

        private string BuildOverrideTooltip(string columnKey, string computedDisplay, string statusText)
        {
            // The localized text is used as a composite format string with the computed display as
            // its only argument. A null display is passed as an empty string.
            return HasOverride(columnKey)
                ? string.Format(CultureInfo.CurrentCulture, GetText("ManualInputOverride"), computedDisplay ?? string.Empty)
                : statusText;
        }

        #endregion

        #region Column refresh

        private void NotifyColumnChanged(string columnKey)
        {
            // Each case raises the bound properties of one column. Columns that feed LAr also
            // refresh LAr. Duration also refreshes the CorrDuration text and tooltip because
            // CorrDuration is derived from the effective duration. Keys with no case are ignored.
            switch (columnKey)
            {
                case CalculationColumnKey:
                    RaisePropertyChanged(nameof(CalculationName));
                    RaisePropertyChanged(nameof(IsCalculationOverridden));
                    RaisePropertyChanged(nameof(CalculationTooltip));
                    break;
                case LAeqColumnKey:
                    RaisePropertyChanged(nameof(LAeqText));
                    RaisePropertyChanged(nameof(IsLAeqOverridden));
                    RaisePropertyChanged(nameof(LAeqStatusColor));
                    RaisePropertyChanged(nameof(LAeqTooltip));
                    RaiseLArChanged();
                    break;
                case DurationColumnKey:
                    RaisePropertyChanged(nameof(DurationText));
                    RaisePropertyChanged(nameof(IsDurationOverridden));
                    RaisePropertyChanged(nameof(DurationTooltip));
                    RaisePropertyChanged(nameof(CorrDurationText));
                    RaisePropertyChanged(nameof(CorrDurationTooltip));
                    RaiseLArChanged();
                    break;
                case CorrDurationColumnKey:
                    RaisePropertyChanged(nameof(CorrDurationText));
                    RaisePropertyChanged(nameof(IsCorrDurationOverridden));
                    RaisePropertyChanged(nameof(CorrDurationTooltip));
                    RaiseLArChanged();
                    break;
                case CorrTonalityColumnKey:
                    RaisePropertyChanged(nameof(CorrTonalityText));
                    RaisePropertyChanged(nameof(IsCorrTonalityOverridden));
                    RaisePropertyChanged(nameof(CorrTonalityStatusColor));
                    RaisePropertyChanged(nameof(CorrTonalityTooltip));
                    RaiseLArChanged();
                    break;
                case CorrImpulsivityColumnKey:
                    RaisePropertyChanged(nameof(CorrImpulsivityText));
                    RaisePropertyChanged(nameof(IsCorrImpulsivityOverridden));
                    RaisePropertyChanged(nameof(CorrImpulsivityStatusColor));
                    RaisePropertyChanged(nameof(CorrImpulsivityTooltip));
                    RaiseLArChanged();
                    break;
                case CorrManualColumnKey:
                    RaisePropertyChanged(nameof(CorrManualText));
                    RaisePropertyChanged(nameof(IsCorrManualOverridden));
                    RaisePropertyChanged(nameof(CorrManualTooltip));
                    RaiseLArChanged();
                    break;
                case LA90ColumnKey:
                    RaisePropertyChanged(nameof(LA90Text));
                    RaisePropertyChanged(nameof(IsLA90Overridden));
                    RaisePropertyChanged(nameof(LA90Tooltip));
                    RaisePropertyChanged(nameof(LA90StatusColor));
                    break;
                case LArColumnKey:
                    RaiseLArChanged();
                    break;
            }
        }

        /// <summary>
        /// Raised whenever any LAr input changes. LArText has no stored value, so bindings
        /// recompute ComputedLArValue on each read.
        /// </summary>
        private void RaiseLArChanged()
        {
            RaisePropertyChanged(nameof(LArText));
            RaisePropertyChanged(nameof(IsLArOverridden));
            RaisePropertyChanged(nameof(LArTooltip));
        }

        #endregion

        #region Formatting

        private string GetDurationText(string columnKey, TimeSpan computed)
        {
            // Parses and reformats the override for display. An unparseable override falls back to
            // the computed duration.
            if (_assessment != null &&
                _assessment.TryGetOverride(RowKey, columnKey, out var raw) &&
                TryParseDuration(raw, out var parsed))
            {
                return FormatDuration(parsed);
            }
            return FormatDuration(computed);
        }

        private static string FormatNumber(double value, int decimals)
        {
            // NaN shows as "---". Other values use the current culture, so 55.25 with 2 decimals
            // shows as "55,25" under a culture whose decimal separator is a comma.
            if (double.IsNaN(value))
                return "---";
            return value.ToString("F" + decimals, CultureInfo.CurrentCulture);
        }

        private static string FormatDuration(TimeSpan value)
        {
            var format = DurationFormat;
            // The hh specifier shows only the hours component from 0 to 23, so a full day needs
            // the day prefix. For example, 26 hours shows as "1.02:00:00".
            if (value.Days > 0)
                format = @"d\." + format;
            return value.ToString(format, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// These mirror the two shapes that FormatDuration and FormatDurationInvariant produce, so
        /// stored and displayed text parse back exactly.
        /// </summary>
        private static readonly string[] DurationParseFormats = { @"hh\:mm\:ss", @"d\.hh\:mm\:ss" };

        private static string FormatDurationInvariant(TimeSpan value)
        {
            // Same shape as FormatDuration but culture-independent. It is used only for values
            // written to the override store.
            var format = value.Days > 0 ? @"d\.hh\:mm\:ss" : DurationFormat;
            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        private static bool TryParseDouble(string text, out double value)
        {
            // With Float styles, group separators are not accepted. Under a culture whose decimal
            // separator is a comma, "62.5" fails the current-culture attempt and then parses as
            // 62.5 in the invariant culture. "62,5" fails both attempts under a culture that uses
            // a point.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
                return true;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static bool TryParseDuration(string text, out TimeSpan value)
        {
            // Prefer exact parsing with the formats this column itself emits,
            // so a valid "1.00:00:00" round-trips instead of being misread.
            if (TimeSpan.TryParseExact(text, DurationParseFormats, CultureInfo.CurrentCulture, out value))
                return true;
            if (TimeSpan.TryParseExact(text, DurationParseFormats, CultureInfo.InvariantCulture, out value))
                return true;
            // The general fallbacks accept looser forms: "10:00" parses as ten hours, and a bare
            // "5" parses as five days, which the DurationText setter then caps at one day.
            if (TimeSpan.TryParse(text, CultureInfo.CurrentCulture, out value))
                return true;
            return TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out value);
        }

        private static bool AreEqual(double a, double b, int decimals)
        {
            // The tolerance is half a unit of the last decimal: 0.5 for 0 decimals, 0.05 for 1 and
            // 0.005 for 2. The comparison is strict, so a difference of exactly that amount is not
            // equal. Any NaN operand gives false.
            return Math.Abs(a - b) < Math.Pow(10, -decimals) / 2.0;
        }

        #endregion

        /// <summary>
        /// Plain holder for the values the assessment VM computed for a row
        /// (before any manual override is applied).
        /// </summary>
        public sealed class RowValues
        {
            /// <summary>
            /// Init-only values are fixed once the row is built. Each status defaults to Gray when
            /// not supplied. HasResidualPart decides whether a measurement row's Duration cell is
            /// editable.
            /// </summary>
            public double LAeq { get; init; }
            public StatusColor LAeqStatus { get; init; } = StatusColor.Gray;
            public string LAeqStatusText { get; init; }
            public TimeSpan Duration { get; init; }
            public double CorrTonality { get; init; }
            public StatusColor CorrTonalityStatus { get; init; } = StatusColor.Gray;
            public string CorrTonalityStatusText { get; init; }
            public double CorrImpulsivity { get; init; }
            public StatusColor CorrImpulsivityStatus { get; init; } = StatusColor.Gray;
            public string CorrImpulsivityStatusText { get; init; }
            public double CorrManual { get; init; }
            public double LA90 { get; init; }
            public StatusColor LA90Status { get; init; } = StatusColor.Gray;
            public string LA90StatusText { get; init; }
            public double LAr { get; init; }
            public bool HasResidualPart { get; init; }
        }
    }
}
