using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.Core.Models.Settings;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    /// A single row of the assessment Summary view. Computed rows carry a read-only Value cell;
    /// editable rows persist their Value cell as a manual override. Every row carries an
    /// editable Commentary cell.
    /// </summary>
    public class AssessmentSummaryRowViewModel : MvxNotifyPropertyChanged
    {
        /// <summary>Column key of the editable commentary cell.</summary>
        public const string CommentaryColumnKey = "Commentary";

        /// <summary>Column key of the editable value cell (editable rows only).</summary>
        public const string ValueColumnKey = "Value";

        /// <summary>
        /// Shared with every other row; all manual cells of the grid live on this one assessment,
        /// keyed by row key and column key.
        /// </summary>
        private readonly Assessment _assessment;
        private readonly Action _markDirty;
        private string _valueTooltip;

        /// <summary>Computed (non-editable) value text — used by computed rows only.</summary>
        private string _computedValueText = string.Empty;

        /// <summary>Computed value traffic-light band.</summary>
        private StatusColor _valueStatusColor = StatusColor.Green;

        /// <summary>
        /// Initializes a new instance of <see cref="AssessmentSummaryRowViewModel"/>.
        /// </summary>
        /// <param name="assessment">Shared assessment used for manual-cell overrides.</param>
        /// <param name="rowKey">Stable key naming the result row.</param>
        /// <param name="resultText">Localized Result cell text.</param>
        /// <param name="isValueEditable">True for the editable rows; false renders
        /// the Value cell read-only.</param>
        /// <param name="markDirty">Callback that marks the owning project dirty.</param>
        public AssessmentSummaryRowViewModel(Assessment assessment, string rowKey, string resultText,
            bool isValueEditable, Action markDirty)
        {
            _assessment = assessment;
            RowKey = rowKey;
            ResultText = resultText;
            IsValueEditable = isValueEditable;
            _markDirty = markDirty;
        }

        /// <summary>Stable key naming the result row.</summary>
        public string RowKey { get; }

        /// <summary>Localized, non-editable Result cell text.</summary>
        public string ResultText { get; }

        /// <summary>True for the editable rows; false for computed rows.</summary>
        public bool IsValueEditable { get; }

        /// <summary>
        /// Sets the computed (non-editable) value, its traffic-light band and optional tooltip,
        /// for a computed row. No-op on the editable rows.
        /// </summary>
        /// <param name="text">Formatted value text; null is stored as empty.</param>
        /// <param name="statusColor">Traffic-light band colour.</param>
        /// <param name="tooltip">Hover tooltip text; null for none.</param>
        public void SetComputedValue(string text, StatusColor statusColor, string tooltip)
        {
            // Editable rows take their value from the override store, so computed values pushed to
            // them are ignored rather than mixed in.
            if (IsValueEditable)
                return;

            _computedValueText = text ?? string.Empty;
            _valueStatusColor = statusColor;
            _valueTooltip = tooltip;
            RaisePropertyChanged(nameof(ValueText));
            RaisePropertyChanged(nameof(ValueStatusColor));
            RaisePropertyChanged(nameof(ValueTooltip));
        }

        /// <summary>
        /// Gets or sets the Value cell text. On the editable rows this persists as a manual override;
        /// on computed rows the setter is a no-op.
        /// </summary>
        public string ValueText
        {
            // Editable rows read the persisted override; computed rows read the last text pushed
            // by SetComputedValue.
            get => IsValueEditable ? GetOverride(ValueColumnKey) : _computedValueText;
            set
            {
                // Computed rows drop user edits silently, so a two-way binding on a read-only cell
                // cannot create an override.
                if (!IsValueEditable)
                    return;

                SetOverride(ValueColumnKey, value);
                RaisePropertyChanged(nameof(ValueText));
            }
        }

        /// <summary>Hover tooltip text for the Value cell; null for editable rows and computed rows without one.</summary>
        public string ValueTooltip => IsValueEditable ? null : _valueTooltip;

        /// <summary>Traffic-light band for the Value cell; always green on editable rows.</summary>
        public StatusColor ValueStatusColor => IsValueEditable ? StatusColor.Green : _valueStatusColor;

        /// <summary>Gets or sets the Commentary cell text; persists as a manual override.</summary>
        public string CommentaryText
        {
            get => GetOverride(CommentaryColumnKey);
            set
            {
                SetOverride(CommentaryColumnKey, value);
                RaisePropertyChanged(nameof(CommentaryText));
            }
        }

        /// <summary>Returns the manual override text for a cell, or empty when none exists.</summary>
        private string GetOverride(string columnKey)
        {
            // Without an assessment, and for cells never set, the cell reads as empty.
            return _assessment != null && _assessment.TryGetOverride(RowKey, columnKey, out var text)
                ? text
                : string.Empty;
        }

        /// <summary>Persists or clears the manual override for a cell and marks the project dirty.</summary>
        private void SetOverride(string columnKey, string value)
        {
            if (_assessment == null)
                return;

            // Null and empty are treated alike: clearing a cell removes its override instead of
            // storing an empty string.
            var text = value ?? string.Empty;

            if (string.IsNullOrEmpty(text))
                _assessment.ClearOverride(RowKey, columnKey);
            else
                _assessment.SetOverride(RowKey, columnKey, text);

            // Called even when the text did not change, so any write through a setter dirties the
            // project.
            _markDirty?.Invoke();
        }
    }

    /// <summary>
    /// ViewModel for the assessment Summary view: Result, Value and Commentary columns with
    /// localized headers, computed values taken from the Total row of the assessment
    /// calculations, and editable commentary cells.
    /// </summary>
    public class AssessmentSummaryViewModel : MvxNotifyPropertyChanged
    {
        /// <summary>Stable key for the Background sound level row.</summary>
        private const string BackgroundRowKey = "SUMMARY_BACKGROUND";

        /// <summary>Stable key for the Specific sound level row.</summary>
        private const string SpecificRowKey = "SUMMARY_SPECIFIC";

        /// <summary>Stable key for the Acoustic feature correction row.</summary>
        private const string FeatureRowKey = "SUMMARY_FEATURE";

        /// <summary>Stable key for the Manual correction row.</summary>
        private const string ManualRowKey = "SUMMARY_MANUAL";

        /// <summary>Stable key for the Rating level row.</summary>
        private const string RatingRowKey = "SUMMARY_RATING";

        /// <summary>Stable key for the Excess computed row.</summary>
        private const string ExcessRowKey = "SUMMARY_EXCESS";

        /// <summary>Stable key for the Adverse impact computed row.</summary>
        private const string AdverseRowKey = "SUMMARY_ADVERSE";

        /// <summary>Stable key for the Uncertainty row (user input).</summary>
        private const string UncertaintyRowKey = "SUMMARY_UNCERTAINTY";

        /// <summary>Stable key for the Context row (user input).</summary>
        private const string ContextRowKey = "SUMMARY_CONTEXT";

        /// <summary>
        /// Fixed display precision of the Summary Value column.
        /// </summary>
        private const int ValueDecimals = 0;

        /// <summary>Project service, used to mark the open project dirty on cell edits.</summary>
        private readonly IProjectService _projectService;

        /// <summary>Localization provider, resolved lazily.</summary>
        private IMvxTextProvider _textProvider;

        /// <summary>Assessment calculations view model driving the Value column.</summary>
        private AssessmentCalculationsViewModel _source;

        /// <summary>The Total row of <see cref="_source"/>, if any.</summary>
        private AssessmentCalculationRowViewModel _totalRow;

        /// <summary>Localized header of the Result column.</summary>
        private string _resultColumnHeader;

        /// <summary>Localized header of the Value column.</summary>
        private string _valueColumnHeader;

        /// <summary>Localized header of the Commentary column.</summary>
        private string _commentaryColumnHeader;

        /// <summary>Assessment whose rows the Summary and its manual cells live on.</summary>
        private Assessment _assessment;

        /// <summary>Text shown for cells whose value is NaN.</summary>
        private const string NaNText = "---";

        /// <summary>
        /// Localization provider, resolved from the MvvmCross IoC container on first use.
        /// </summary>
        private IMvxTextProvider TextProvider =>
            _textProvider ??= Mvx.IoCProvider.Resolve<IMvxTextProvider>();

        /// <summary>Resolves a localized text by its text key.</summary>
        private string GetText(string text) => TextProvider.GetText(string.Empty, string.Empty, text);

        /// <summary>
        /// Always null.
        /// </summary>
        public string LocalizableString => null;

        /// <summary>Localized header text of the Result column.</summary>
        public string ResultColumnHeader
        {
            get => _resultColumnHeader;
            private set => this.SetProperty(ref _resultColumnHeader, value);
        }

        /// <summary>Localized header text of the Value column.</summary>
        public string ValueColumnHeader
        {
            get => _valueColumnHeader;
            private set => this.SetProperty(ref _valueColumnHeader, value);
        }

        /// <summary>Localized header text of the Commentary column.</summary>
        public string CommentaryColumnHeader
        {
            get => _commentaryColumnHeader;
            private set => this.SetProperty(ref _commentaryColumnHeader, value);
        }

        /// <summary>Localized caption of the Copy table control.</summary>
        public string CopyTableText => GetText("CopyTable");

        /// <summary>
        /// Command that copies the displayed table (headers + rows) to the clipboard as CSV.
        /// </summary>
        public ICommand CopyTableCommand { get; }

        /// <summary>Summary rows — Background to Context, each with Result / Value / Commentary.</summary>
        public MvxObservableCollection<AssessmentSummaryRowViewModel> Rows { get; } =
            new MvxObservableCollection<AssessmentSummaryRowViewModel>();

        /// <summary>
        /// Initializes a new instance of <see cref="AssessmentSummaryViewModel"/>.
        /// </summary>
        /// <param name="projectService">Project service, which holds the open project.</param>
        public AssessmentSummaryViewModel(IProjectService projectService)
        {
            _projectService = projectService;
            // Headers must exist before any binding reads them; RebuildRows is not called yet
            // because there is no assessment.
            Localize();

            CopyTableCommand = new MvxCommand(CopyTable);

            // The headers and row labels are re-resolved when the program language changes.
            var programSettings = Mvx.IoCProvider.Resolve<IProgramSettings>();
            // The lambda cannot be removed later, so this view model stays subscribed for the
            // lifetime of the program settings.
            programSettings.LanguageChanged += (_, _) =>
            {
                Localize();
                // Row Result texts are resolved once at construction, so a language switch has to
                // recreate the rows to relabel them.
                RebuildRows();
            };
        }

        /// <summary>Resolves the localized headers.</summary>
        private void Localize()
        {
            ResultColumnHeader = GetText("AssessmentSummaryResultColumn");
            ValueColumnHeader = GetText("AssessmentSummaryValueColumn");
            CommentaryColumnHeader = GetText("AssessmentSummaryCommentaryColumn");
        }

        /// <summary>
        /// Gets or sets the Assessment calculations view model the Value column is driven by.
        /// Subscribing to its Rows re-reads the Total row on every row change.
        /// </summary>
        public AssessmentCalculationsViewModel Source
        {
            get => _source;
            set
            {
                // Without this guard, reassigning the same source would detach and reattach its
                // handlers and rebuild every row needlessly.
                if (ReferenceEquals(_source, value))
                    return;

                // Old handlers are removed first so a replaced source can no longer push values
                // into this grid.
                DetachSource(_source);
                _source = value;
                AttachSource(_source);
                RebuildRows();
            }
        }

        /// <summary>
        /// Gets or sets the Assessment whose rows and manual cell overrides the grid
        /// is built on. Rebuilding recreates every row.
        /// </summary>
        public Assessment Assessment
        {
            get => _assessment;
            set
            {
                if (this.SetProperty(ref _assessment, value))
                    RebuildRows();
            }
        }

        /// <summary>True when an Assessment is wired up.</summary>
        public bool HasAssessment => _assessment != null;

        /// <summary>Acquires the Total row of the Source and watches its changes.</summary>
        private void AttachSource(AssessmentCalculationsViewModel source)
        {
            if (source == null)
                return;

            // The Total row can be added, replaced or removed after attachment, so the collection
            // is watched, not just the row found now.
            source.Rows.CollectionChanged += OnSourceRowsChanged;
            AcquireTotalRow();
        }

        /// <summary>Releases the Source's Total row and event subscriptions.</summary>
        private void DetachSource(AssessmentCalculationsViewModel source)
        {
            if (source == null)
                return;

            source.Rows.CollectionChanged -= OnSourceRowsChanged;
            DetachTotalRow();
        }

        /// <summary>Re-reads the Total row and the values.</summary>
        private void OnSourceRowsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            AcquireTotalRow();
            RefreshValues();
        }

        /// <summary>Binds the Value column to the Source's Total row.</summary>
        private void AcquireTotalRow()
        {
            var totalRow = _source?.Rows.FirstOrDefault(r => r.IsTotalRow);

            // Keeps one subscription per row; resubscribing the same row would make RefreshValues
            // run twice per change.
            if (ReferenceEquals(totalRow, _totalRow))
                return;

            DetachTotalRow();
            _totalRow = totalRow;

            if (_totalRow != null)
                _totalRow.PropertyChanged += OnTotalRowPropertyChanged;
        }

        /// <summary>Releases the current Total row subscription.</summary>
        private void DetachTotalRow()
        {
            if (_totalRow != null)
                _totalRow.PropertyChanged -= OnTotalRowPropertyChanged;

            _totalRow = null;
        }

        /// <summary>Recomputes the Value column when a Total row value changes.</summary>
        private void OnTotalRowPropertyChanged(object sender, PropertyChangedEventArgs e) => RefreshValues();

        /// <summary>
        /// Rebuilds the rows for the current Assessment and refreshes the computed Value cells,
        /// or empties the grid when no Assessment is wired up.
        /// </summary>
        private void RebuildRows()
        {
            // Rows are recreated rather than updated, because each row captures the assessment and
            // its localized label at construction.
            Rows.Clear();

            if (_assessment == null)
            {
                RaisePropertyChanged(nameof(HasAssessment));
                return;
            }

            Rows.Add(NewRow(BackgroundRowKey, "AssessmentSummaryBackgroundSoundLevel", false));
            Rows.Add(NewRow(SpecificRowKey, "AssessmentSummarySpecificSoundLevel", false));
            Rows.Add(NewRow(FeatureRowKey, "AssessmentSummaryAcousticFeatureCorrection", false));
            Rows.Add(NewRow(ManualRowKey, "AssessmentSummaryManualCorrection", false));
            Rows.Add(NewRow(RatingRowKey, "AssessmentSummaryRatingLevel", false));
            Rows.Add(NewRow(ExcessRowKey, "AssessmentSummaryExcess", false));
            Rows.Add(NewRow(AdverseRowKey, "AssessmentSummaryAdverseImpact", false));
            // Only Uncertainty and Context are editable; their Value cell is stored as an
            // override, every other row takes its Value from the Total row.
            Rows.Add(NewRow(UncertaintyRowKey, "AssessmentSummaryUncertainty", true));
            Rows.Add(NewRow(ContextRowKey, "AssessmentSummaryContext", true));

            // Fills the new computed cells at once; with no Total row yet they stay empty until
            // one appears.
            RefreshValues();
            RaisePropertyChanged(nameof(HasAssessment));
        }

        /// <summary>Creates one Summary row bound to the shared Assessment's manual overrides.</summary>
        private AssessmentSummaryRowViewModel NewRow(string rowKey, string resultTextKey,
            bool isValueEditable = false) =>
            new AssessmentSummaryRowViewModel(_assessment, rowKey, GetText(resultTextKey),
                isValueEditable, MarkProjectDirty);

        /// <summary>
        /// Fills the computed Value cells from the Source's Total row: background level,
        /// specific level, feature and manual corrections, rating level, excess and
        /// adverse impact. Nothing is written until a Total row exists.
        /// </summary>
        private void RefreshValues()
        {
            // With no rows there is nothing to write to, which happens while no assessment is set.
            if (_totalRow == null || Rows.Count == 0)
                return;

            double sumC = _totalRow.EffectiveLA90;
            // The specific level shown includes the duration correction, e.g. LAeq 48.2 plus
            // correction 3 shows as 51.
            double sumD = _totalRow.EffectiveLAeq
                          + _totalRow.EffectiveCorrDuration;
            // Tonality and impulsivity corrections are summed into one feature correction; the
            // manual correction is shown on its own row.
            double correction = _totalRow.EffectiveCorrTonality
                                + _totalRow.EffectiveCorrImpulsivity;
            double manualContribution = _totalRow.EffectiveCorrManual;
            // Rating level (LAr) as computed on the Total row.
            double ratingLevel = _totalRow.ComputedLArValue;

            SetComputed(BackgroundRowKey, sumC);
            SetComputed(SpecificRowKey,   sumD);
            SetComputed(FeatureRowKey,    correction);
            SetComputed(ManualRowKey,     manualContribution);
            SetComputed(RatingRowKey,     ratingLevel);

            // Excess = rating level − background level, each rounded first.
            bool hasExcess = !double.IsNaN(sumC) && !double.IsNaN(ratingLevel);
            // Rounding each operand first keeps the excess equal to the difference of the two
            // displayed numbers: 52.5 and 44.4 show 53 and 44, excess 9, whereas 8.1 unrounded
            // would show 8.
            double excess = Round(ratingLevel) - Round(sumC);
            SetComputedRaw(ExcessRowKey, hasExcess ? FormatNumber(excess) : NaNText,
                StatusColor.Green, null);

            SetAdverseImpact(hasExcess, excess);
        }

        /// <summary>
        /// Adverse impact row: excess of 0 or less is "no", below 5 dB "not likely",
        /// below 10 dB "likely" (yellow), and 10 dB or above "significant" (red).
        /// </summary>
        private void SetAdverseImpact(bool hasExcess, double excess)
        {
            string text;
            string tooltip = null;
            StatusColor color = StatusColor.Green;

            // Bands use the rounded excess, so with whole-number precision the boundaries fall
            // exactly at 0, 5 and 10; e.g. 5 is "likely", 4 is "not likely".
            if (!hasExcess)
            {
                text = NaNText;
            }
            else if (excess <= 0)
            {
                text = GetText("AssessmentSummaryAdverseNo");
                tooltip = GetText("AssessmentSummaryAdverseNoTooltip");
            }
            else if (excess < 5)
            {
                text = GetText("AssessmentSummaryAdverseNoNotLikely");
                tooltip = GetText("AssessmentSummaryAdverseNoNotLikelyTooltip");
            }
            else if (excess < 10)
            {
                text = GetText("AssessmentSummaryAdverseYesLikely");
                tooltip = GetText("AssessmentSummaryAdverseYesLikelyTooltip");
                color = StatusColor.Yellow;
            }
            else
            {
                text = GetText("AssessmentSummaryAdverseYesSignificant");
                tooltip = GetText("AssessmentSummaryAdverseYesSignificantTooltip");
                color = StatusColor.Red;
            }

            SetComputedRaw(AdverseRowKey, text, color, tooltip);
        }

        /// <summary>Writes a double-valued computed cell with the fixed display precision.</summary>
        private void SetComputed(string rowKey, double value) =>
            SetComputedRaw(rowKey, FormatNumber(value), StatusColor.Green, null);

        /// <summary>Writes a pre-formatted computed cell (text, traffic-light band, tooltip).</summary>
        private void SetComputedRaw(string rowKey, string text,
            StatusColor color, string tooltip)
        {
            // Ordinal match on the stable key, so localized labels never affect which row is
            // written; an unknown key writes nothing.
            var row = Rows.FirstOrDefault(r => string.Equals(r.RowKey, rowKey, StringComparison.Ordinal));

            row?.SetComputedValue(text, color, tooltip);
        }

        /// <summary>Marks the open project dirty after a Summary cell edit.</summary>
        private void MarkProjectDirty()
        {
            if (_projectService?.CurrentProject != null)
                _projectService.CurrentProject.IsDirty = true;
        }

        /// <summary>Rounds with away-from-zero halves; NaN is returned unchanged.</summary>
        private static double Round(double value) =>
            double.IsNaN(value)
                ? value
                : Math.Round(value, ValueDecimals, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Formats a computed value with the fixed <see cref="ValueDecimals"/> precision
        /// using the current culture's number formatting.
        /// </summary>
        private static string FormatNumber(double value) =>
            double.IsNaN(value)
                ? NaNText
                : Round(value).ToString($"F{ValueDecimals}", System.Globalization.CultureInfo.CurrentCulture);

        /// <summary>
        /// Copies the displayed Summary table (headers + rows) to the clipboard as CSV.
        /// </summary>
        private void CopyTable()
        {
            // The clipboard is cleared first so no earlier formats remain alongside the new text.
            Clipboard.Clear();
            Clipboard.SetText(GetTable());
        }

        /// <summary>
        /// Returns the Summary table (headers + rows) as CSV text, the same content the
        /// Copy table control puts on the clipboard.
        /// </summary>
        public string GetTable()
        {
            var builder = new StringBuilder();

            string[] headers =
            {
                ResultColumnHeader ?? "Result",
                ValueColumnHeader ?? "Value",
                CommentaryColumnHeader ?? "Commentary"
            };

            // Rows end with CRLF, the line ending CSV conventionally uses.
            builder.Append(string.Join(",", headers.Select(CsvField))).Append("\r\n");

            foreach (var row in Rows)
            {
                // Cells are read through the same properties the grid binds to, so the copy
                // matches what is displayed, including "---" for NaN.
                string[] cells = { row.ResultText, row.ValueText, row.CommentaryText };
                builder.Append(string.Join(",", cells.Select(CsvField))).Append("\r\n");
            }

            return builder.ToString();
        }

        /// <summary>Quotes a CSV field when it needs quoting.</summary>
        private static string CsvField(string value)
        {
            // Null and empty both become an empty field, so a missing tooltip-free cell never
            // prints as a literal word.
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            // A field is quoted only when it contains a comma, quote or line break; inner quotes
            // are doubled, e.g. a"b becomes "a""b".
            return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0
                ? value
                : "\"" + value.Replace("\"", "\"\"") + "\"";
        }
}
}
