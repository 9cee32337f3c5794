/*
 * Detects tonal components in an FFT spectrum and fills ToneDataTable and FFTTones with one table
 * row and one FFTToneData per tone, using whichever of five assessment standards the program
 * settings select. OnSpectrumInvalidated clears the last result and shows a placeholder row.
 * DoToneAnalysisAsync holds ToneDataLock for its whole run: it writes the headers, copies the
 * spectrum into a 1-based object grid and runs AuswertenMPS, Auswerten_Mai2006,
 * Auswerten_2015_04_engl or an FFTToneISO/FFTToneDS engine. It then reads tones back from fixed
 * grid rows and columns, puts a copy of the most audible tone on top and appends a warnings row.
 * The routines that write the grid and the loop that reads it must agree on those positions.
 */
using System;
using System.Data;
using System.Linq;
using DevExpress.Mvvm.Native;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using Cheesebaron.MvxPlugins.Settings;
using MvvmCross.Localization;
using MvvmCross;
using System.Threading;

namespace DORRIBEX.Shared.Core.Services
{
    /// <summary>
    /// Adds the tone table to FFTService. ToneDataTable, FFTTones and ToneAnalysisStatus are
    /// rebuilt on each analysis, and every change to them here happens while ToneDataLock is held,
    /// so the placeholder written on invalidation and the full result never interleave.
    /// </summary>
    public class FFTServiceWithTones : FFTService
    {
        #region variables and properties

        private readonly IMvxTextProvider _textProvider;
        /// <summary>
        /// Program settings resolved from the MvvmCross container. They are read on every access to
        /// ToneAssessmentStandardFFT, so the standard is not cached between analyses.
        /// </summary>
        private readonly ISettings _programSettings;

        /// <summary>
        /// The standard selects the header set, the evaluation routine and how result rows are
        /// parsed. It is read from the settings under FFTTonalityKey on every access and defaults
        /// to ISOFFT. Being virtual, a derived service can override it.
        /// </summary>
        protected virtual ToneAssesmentStandards ToneAssessmentStandardFFT { get => _programSettings.GetValue(FFTTonalityKey, ToneAssesmentStandards.ISOFFT); }

        /// <summary>
        /// Only the FFTToneISO/FFTToneDS engines receive this threshold, multiplied by 100 like the
        /// levels passed to them. The three grid routines apply their own fixed +6 criteria
        /// instead.
        /// </summary>
        protected virtual Double ToneSeekCriterion { get => 1; }

        #endregion

        #region constructor

        /// <summary>
        /// isFromToneAnalysis sets both IsFromToneAnalysis and IsEnabled after the base constructor
        /// has run. A service built for tone analysis therefore starts enabled, and any other
        /// starts disabled.
        /// </summary>
        public FFTServiceWithTones(IAppDetails appDetails, IMvxTextProvider textProvider, IProjectService projectService, bool isFromToneAnalysis = false)
            : base(appDetails, projectService)
        {
            // ISettings comes from the IoC container, not from a constructor parameter, so it must
            // be registered before this service is created.
            _programSettings = Mvx.IoCProvider.Resolve<ISettings>();
            _textProvider = textProvider;
            IsFromToneAnalysis = IsEnabled = isFromToneAnalysis;
        }

        #endregion

        #region private methods
        /// <summary>
        /// Looks up a localized text by key, passing empty namespace and type names to the
        /// provider.
        /// </summary>
        private string GetText(string name)
            => _textProvider.GetText("", "", name);
        /// <summary>
        /// Resets all tone output. FFTTones is emptied, ToneDataTable is replaced by a new
        /// DataTable, so its columns go as well as its rows, and the status text is emptied. Both
        /// callers hold ToneDataLock while they call it.
        /// </summary>
        private void ClearToneAnalysis()
        {
            FFTTones.Clear();
            ToneDataTable = new DataTable();
            ToneAnalysisStatus = string.Empty;
        }

        #endregion

        /// <summary>
        /// Runs when the spectrum becomes stale. If no analysis holds ToneDataLock, it clears the
        /// old tones. When AnalyzeTones is set, busy is true and no cancellation is requested, it
        /// also leaves a one-column table with a single "calculating" row until DoToneAnalysisAsync
        /// replaces it. The base handler is called in every case.
        /// </summary>
        protected override void OnSpectrumInvalidated(bool busy = true)
        {
            // TryEnter is used instead of lock so that a running analysis is never waited for. If
            // the analysis holds the lock, the reset is skipped, and the analysis clears the table
            // itself when it starts.
            if (Monitor.TryEnter(ToneDataLock))
            {
                try
                {
                    ClearToneAnalysis();

                    if (AnalyzeTones && busy && !_cancelFFTCancelationToken.IsCancellationRequested)
                    {
                        try
                        {
                            if (ToneDataTable.Columns.Count == 0) // add some headers in advance as result of thread fetching might slower. better set before
                            {
                                ToneDataTable.Columns.Add(GetText("Name") ?? "");

                                // The table has exactly one column at this point, so rowInfo has
                                // one element. Math.Max keeps the array non-empty even for a table
                                // without columns.
                                object[] rowInfo = new object[Math.Max(1, ToneDataTable.Columns.Count)];
                                rowInfo[0] = GetText("TonesCalculating");
                                ToneDataTable.Rows.Add(rowInfo);
                            }
                        }
                        catch { }
                    }
                }
                finally
                {
                    Monitor.Exit(ToneDataLock);
                }
            }

            // This runs outside the lock and also when TryEnter failed, so base invalidation never
            // depends on the tone table being free.
            base.OnSpectrumInvalidated(busy);
        }

        /// <summary>
        /// Parses a grid cell that is either a boxed double (frequencies and band edges) or text
        /// produced by Strings.Format (levels). Both ',' and '.' are replaced by the current
        /// culture's decimal separator before parsing, so "12,34" and "12.34" both give 12.34 under
        /// any culture. Text with a thousands separator would not survive this, but the "###0.00"
        /// format used by the grid routines never adds one. Any other boxed type, such as a float,
        /// is not a string and ends in an exception.
        /// </summary>
        private Double ConvertStringToDouble(object text)
        {
            if (text is Double)
                return (Double)(text);
            else
                return Double.Parse((text as string).Replace(",", System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator)
                                                                           .Replace(".", System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator));
        }
        /// <summary>
        /// Runs a full tone analysis for one spectrum while holding ToneDataLock. It picks the
        /// headers for the chosen standard, copies the spectrum into a grid and evaluates it. It
        /// then reads the tone rows back into ToneDataTable and FFTTones, adds the prominent-tone
        /// summary and appends a warnings row. An exception after the headers are set becomes an
        /// error row. Each cancellation check returns at once and leaves the table as it is at that
        /// point.
        /// </summary>
        protected override void DoToneAnalysisAsync(FFTSpectrum spectrum, CancellationToken cancellationToken)
        {
            lock (ToneDataLock)
            {
                // This check runs before anything is cleared. A run cancelled while it waited for
                // the lock therefore leaves the previous result or the placeholder untouched.
                if (cancellationToken.IsCancellationRequested) return;

                ClearToneAnalysis();

                // Engineering units apply only to vibration spectra with UseEngineeringUnit set.
                // In every other case the levels stay in the dB form the evaluation produced, and
                // the column captions show "dB".
                bool engineeringUnits = UseEngineeringUnit && IsVibration;

                var unit = engineeringUnits ? UnitHelper.UnitVibration : "dB";

                // Each branch fixes the column order that the matching read-back branch below
                // fills by index. Adding, removing or reordering a header here means shifting the
                // rowInfo indexes there too. DINFFT has 14 columns (0–13): name, frequency,
                // adjustment, audibility, tone level, three masking values, critical bandwidth,
                // band start and end, and finally adjustment, audibility and level for combined
                // tones.
                if (ToneAssessmentStandardFFT == ToneAssesmentStandards.DINFFT)
                {
                    ToneDataTable.Columns.Add(GetText("Name") ?? "");
                    ToneDataTable.Columns.Add(GetText("ToneFrequencyDIN") + "\r[Hz]");
                    ToneDataTable.Columns.Add(GetText("ToneAdjustmentDIN") + "\r[" + unit + "]");
                    ToneDataTable.Columns.Add(GetText("ToneAudibilityDIN") + "\r[" + unit + "]");
                    ToneDataTable.Columns.Add(GetText("ToneLevelDIN") + "\r[" + unit + "]");
                    ToneDataTable.Columns.Add(GetText("MaskingNoiseLevelCBDIN") + "\r[" + unit + "]");
                    ToneDataTable.Columns.Add(GetText("MaskingNoiseLevelDIN") + "\r[" + unit + "]");
                    ToneDataTable.Columns.Add(GetText("MaskingIndexDIN") + "\r[" + unit + "]");
                    ToneDataTable.Columns.Add(GetText("CriticalBandwidthDIN") + "\r[Hz]");
                    ToneDataTable.Columns.Add(GetText("CBStartFrequencyDIN") + "\r[Hz]");
                    ToneDataTable.Columns.Add(GetText("CBEndFrequencyDIN") + "\r[Hz]");
                    ToneDataTable.Columns.Add(GetText("ToneAdjustmentDIN") + " " + GetText("MultiToneSuffixDIN") + "\r[" + unit + "]");
                    ToneDataTable.Columns.Add(GetText("ToneAudibilityDIN") + " " + GetText("MultiToneSuffixDIN") + "\r[" + unit + "]");
                    ToneDataTable.Columns.Add(GetText("ToneLevelDIN") + " " + GetText("MultiToneSuffixDIN") + "\r[" + unit + "]");
                }
                else if (ToneAssessmentStandardFFT == ToneAssesmentStandards.DINB2FFT)
                {
                    // DINB2FFT has 11 columns. Index 2 holds the adjustment. The per-tone rows
                    // leave it empty because their values start one column later, and only the
                    // prominent-tone row fills it, with the overall class.
                    ToneDataTable.Columns.Add(GetText("Name") ?? "");
                    ToneDataTable.Columns.Add(GetText("ToneFrequencyDIN") + "\r[Hz]");
                    ToneDataTable.Columns.Add(GetText("ToneAdjustmentDIN") + "\r[" + unit + "]");
                    ToneDataTable.Columns.Add(GetText("ToneAudibilityDIN") + "\r[" + unit + "]");
                    ToneDataTable.Columns.Add(GetText("ToneLevelDIN") + "\r[" + unit + "]");
                    ToneDataTable.Columns.Add(GetText("MaskingNoiseLevelCBDIN") + "\r[" + unit + "]");
                    ToneDataTable.Columns.Add(GetText("MaskingNoiseLevelDIN") + "\r[" + unit + "]");
                    ToneDataTable.Columns.Add(GetText("MaskingIndexDIN") + "\r[" + unit + "]");
                    ToneDataTable.Columns.Add(GetText("CBStartFrequencyDIN") + "\r[Hz]");
                    ToneDataTable.Columns.Add(GetText("CBEndFrequencyDIN") + "\r[Hz]");
                    ToneDataTable.Columns.Add(GetText("UncertaintyISO") + "\r[" + unit + "]");
                }
                else if (ToneAssessmentStandardFFT == ToneAssesmentStandards.ISOFFT)
                {
                    // ISOFFT has 11 columns with the adjustment last (index 10). That value is
                    // derived per tone from the audibility by PenaltyFromAudibilityISO1996, and
                    // there is no critical bandwidth column.
                    ToneDataTable.Columns.Add(GetText("Name") ?? "");
                    ToneDataTable.Columns.Add(GetText("ToneFrequencyDIN") + "\r[Hz]");
                    ToneDataTable.Columns.Add(GetText("ToneAudibilityDIN") + "\r[" + unit + "]");
                    ToneDataTable.Columns.Add(GetText("ToneLevelDIN") + "\r[" + unit + "]");
                    ToneDataTable.Columns.Add(GetText("MaskingNoiseLevelCBDIN") + "\r[" + unit + "]");
                    ToneDataTable.Columns.Add(GetText("MaskingNoiseLevelDIN") + "\r[" + unit + "]");
                    ToneDataTable.Columns.Add(GetText("MaskingIndexDIN") + "\r[" + unit + "]");
                    ToneDataTable.Columns.Add(GetText("CBStartFrequencyDIN") + "\r[Hz]");
                    ToneDataTable.Columns.Add(GetText("CBEndFrequencyDIN") + "\r[Hz]");
                    ToneDataTable.Columns.Add(GetText("UncertaintyISO") + "\r[" + unit + "]");
                    ToneDataTable.Columns.Add(GetText("ToneAdjustmentISO") + "\r[" + unit + "]");
                }
                else if (ToneAssessmentStandardFFT == ToneAssesmentStandards.ISO1996FFT)
                {
                    // ISO1996FFT has 9 columns filled from the FFTToneISO engine's results.
                    // DenmarkFFT below has the same first nine columns plus two DeltaLts columns.
                    ToneDataTable.Columns.Add(GetText("Name") ?? "");
                    ToneDataTable.Columns.Add(GetText("ToneFrequencyDIN") + "\r[Hz]");
                    ToneDataTable.Columns.Add(GetText("ToneAdjustmentDIN") + "\r[" + unit + "]");
                    ToneDataTable.Columns.Add(GetText("ToneAudibilityDIN") + "\r[" + unit + "]");
                    ToneDataTable.Columns.Add(GetText("ToneLevelDIN") + "\r[" + unit + "]");
                    ToneDataTable.Columns.Add(GetText("MaskingNoiseLevelISO1996") + "\r[" + unit + "]");
                    ToneDataTable.Columns.Add(GetText("CriticalBandwidthDIN") + "\r[Hz]");
                    ToneDataTable.Columns.Add(GetText("CBStartFrequencyDIN") + "\r[Hz]");
                    ToneDataTable.Columns.Add(GetText("CBEndFrequencyDIN") + "\r[Hz]");
                }
                else if (ToneAssessmentStandardFFT == ToneAssesmentStandards.DenmarkFFT)
                {
                    ToneDataTable.Columns.Add(GetText("Name") ?? "");
                    ToneDataTable.Columns.Add(GetText("ToneFrequencyDIN") + "\r[Hz]");
                    ToneDataTable.Columns.Add(GetText("ToneAdjustmentDIN") + "\r[ " + unit + " ]");
                    ToneDataTable.Columns.Add(GetText("ToneAudibilityDIN") + "\r[" + unit + "]");
                    ToneDataTable.Columns.Add(GetText("ToneLevelDIN") + "\r[" + unit + "]");
                    ToneDataTable.Columns.Add(GetText("MaskingNoiseLevelISO1996") + "\r[" + unit + "]");
                    ToneDataTable.Columns.Add(GetText("CriticalBandwidthDIN") + "\r[Hz]");
                    ToneDataTable.Columns.Add(GetText("CBStartFrequencyDIN") + "\r[Hz]");
                    ToneDataTable.Columns.Add(GetText("CBEndFrequencyDIN") + "\r[Hz]");
                    ToneDataTable.Columns.Add(GetText("DeltaLts") + "\r[" + unit + "]");
                    ToneDataTable.Columns.Add(GetText("DeltaLtsCriteria") + "\r[" + unit + "]");
                }

                if (cancellationToken.IsCancellationRequested) return;

                try
                {
                    if (cancellationToken.IsCancellationRequested) return;

                    // numOfColumns is the number of spectrum lines (one per magnitude), not a
                    // table column count. It sizes both the grid and the engine input.
                    int numOfColumns = spectrum.Magnitude.Length;
                    // Row i + 1 of the grid holds spectrum line i: frequency in column 1, level in
                    // column 2. Row 0 and the last row stay empty, and the grid routines take the
                    // line count as the row count minus 2. The 100 columns leave room for the
                    // results AuswertenMPS writes into this same grid.
                    object[,] Cells = new object[numOfColumns + 2, 100];
                    for (short i = 0; i < numOfColumns; i++)
                    {
                        // The float cast is required because the grid routines unbox column 1 with
                        // (float), and unboxing a boxed double as float throws.
                        Cells[i + 1, 1] = (float)spectrum.Frequencies[i];
                        Cells[i + 1, 2] = spectrum.Magnitude[i];
                    }

                    if (cancellationToken.IsCancellationRequested) return;

                    if (cancellationToken.IsCancellationRequested) return;
                    // smBPA stays null for the three grid standards. The read-back loop uses it
                    // only in the ISO1996/Denmark branch and for the ISO1996 status text.
                    FFTTone smBPA = null;
                    switch (ToneAssessmentStandardFFT)
                    {
                        case ToneAssesmentStandards.DINFFT:
                            // AuswertenMPS returns nothing and writes its results into this same
                            // grid: labels in rows 1–8 and one tone per row from row 9. The two
                            // routines below instead return a new grid whose tone rows start at
                            // row 40.
                            AuswertenMPS(Cells);
                            break;
                        case ToneAssesmentStandards.DINB2FFT:
                            Cells = Auswerten_Mai2006(Cells);
                            break;
                        case ToneAssesmentStandards.ISOFFT:
                            Cells = Auswerten_2015_04_engl(Cells);
                            break;
                        case ToneAssesmentStandards.ISO1996FFT:
                        case ToneAssesmentStandards.DenmarkFFT:
                        {
                            // Both engines share the setup below and differ only in the class
                            // created: FFTToneISO for ISO1996FFT, FFTToneDS for DenmarkFFT.
                            smBPA = ToneAssessmentStandardFFT == ToneAssesmentStandards.ISO1996FFT ? new FFTToneISO() : (FFTTone)new FFTToneDS();

                            // The engine receives levels multiplied by 100 (see BPA below), so the
                            // criterion is scaled the same way; with the default of 1 it receives
                            // 100. The read-back loop divides the level results by 100 again.
                            smBPA.ToneSeekCriterion = (100 * ToneSeekCriterion);
                            // The engine places line i at LowestFrequency + i * FrequencySpan /
                            // NumberOfFFTLines, so the span is the one the lines cover: the Span
                            // setting only when a line falls exactly on it (not when it lies above
                            // the Nyquist frequency, as 25600 Hz does at 48 kHz).
                            smBPA.FrequencySpan = (spectrum.Frequencies[^1] - spectrum.Frequencies[0]);
                            // The engine is told the spectrum is Hann-windowed; this flag is set
                            // unconditionally.
                            smBPA.IsWindowHanning = true;
                            smBPA.LowestFrequency = (spectrum.Frequencies[0]);
                            // Lines are counted as intervals: n magnitudes span n − 1 spacings
                            // from LowestFrequency to the top of FrequencySpan. For example, 1601
                            // lines from 0 to 2500 Hz give 1600 spacings of 1.5625 Hz, and the
                            // last line falls exactly on 2500 Hz.
                            smBPA.NumberOfFFTLines = (numOfColumns - 1);
                            double[] BPA = new double[numOfColumns];
                            // Levels are scaled by 100 for the engine. An infinite level, positive
                            // or negative, becomes 0 so that it cannot dominate the engine's
                            // energy sums.
                            for (int i = 0; i < BPA.Length; i++)
                                BPA[i] = (double.IsInfinity(spectrum.Magnitude[i] ) ? 0 : spectrum.Magnitude[i] * 100);

                            // The results land in smBPA.ToneObject.ToneResultData and
                            // smBPA.StatusCode. The loop below and CalculateStatusIndication read
                            // them afterwards.
                            smBPA.DoToneAssessment(BPA, false);
                        }
                        break;
                    }


                    if (cancellationToken.IsCancellationRequested) return;

                    // maxAdjustment is the largest DIN adjustment class seen, counting single
                    // tones and combined tones alike. It is used only for the DINFFT
                    // prominent-tone row.
                    double maxAdjustment = 0;
                    // i2 counts tones. It is the row offset into the grids, the list index into
                    // the engine results, and after the loop the number of tones read.
                    short i2 = 0;
                    while (true)
                    {
                        // DIN tone rows start at grid row 9, as AuswertenMPS writes them. The
                        // ISOFFT/DINB2FFT branch overrides this with rows counted from 40.
                        var currentRow = (9 + i2);
                        object currentCell = null;
                        // if there is not a single tone in it, leave the column empty
                        object[] rowInfo = new object[Math.Max(1, ToneDataTable.Columns.Count)];
                        // rowInfo has length 1 only when the table has no columns, that is, when
                        // no header branch above matched the standard. The loop then ends before
                        // reading any tone.
                        if (rowInfo.Count() == 1) // if we are ready, leave
                        {
                            break;
                        }
                        // In the grid branches this object is filled field by field. The
                        // ISO1996/Denmark branch replaces it with the engine's own FFTToneData
                        // instance and adjusts that instance.
                        FFTToneData toneData = new FFTToneData();
                        if (ToneAssessmentStandardFFT == ToneAssesmentStandards.DINFFT)
                        {
                            // fill info table with data only for tone locations, terminate when we have enough
                            currentCell = Cells[currentRow, 4];
                            // The first row without a frequency ends the list. AuswertenMPS writes
                            // tone rows contiguously from row 9, and the cell holds a boxed float,
                            // hence the Single cast.
                            if (currentCell == null || ((Single)currentCell == 0))
                            {
                                break;
                            }
                            else
                            {
                                // if ok, do the work...
                                rowInfo[0] = $"{_textProvider.GetText("", "", "ToneDIN")} {i2 + 1}";

                                // Tonfrequenz
                                {
                                    // The frequency is shown with no decimals, so 1000.4 Hz
                                    // appears as "1000".
                                    var ts = (Single)currentCell;
                                    rowInfo[1] = ts.ToString("f0");
                                    toneData.ToneFrequency = (ts);
                                    // BandLevel is the spectrum level at the line index found by
                                    // dividing the tone frequency by the spacing of the first two
                                    // lines and truncating. With 1.5625 Hz spacing, a tone at 1000
                                    // Hz reads index 640. This index equals the line number when
                                    // the spectrum starts at 0 Hz.
                                    toneData.BandLevel = spectrum.Magnitude[(int)(ts / (spectrum.Frequencies[1] - spectrum.Frequencies[0]))];
                                }

                                // Zuschlag
                                currentCell = Cells[currentRow, 13];
                                // Column 13 holds the boxed int adjustment class, 0 to 6. With
                                // engineering units only the displayed text is converted;
                                // maxAdjustment and toneData.Adjustment keep the unconverted
                                // class.
                                if (engineeringUnits)
                                {
                                    double ts = (Int32)currentCell;
                                    rowInfo[2] = Conversion.ConvertToString(ts.ToEngineeringUnit(), $"f{NoOfDecimals}", true, true, true);
                                    maxAdjustment = Math.Max(maxAdjustment, ts);
                                    toneData.Adjustment = (ts);
                                }
                                else
                                {
                                    var ts = (Int32)currentCell;
                                    rowInfo[2] = ts.ToString();
                                    maxAdjustment = Math.Max(maxAdjustment, ts);
                                    toneData.Adjustment = (ts);
                                }

                                // Hrschwelle
                                currentCell = Cells[currentRow, 12];
                                // Column 12 holds dL, the tone level minus the band masking level
                                // minus LG, which is used as the audibility. Unlike the
                                // adjustment, it is stored converted when engineering units apply.
                                var tr = ((engineeringUnits) ? ((double)currentCell).ToEngineeringUnit() : (double)currentCell);
                                rowInfo[3] = ((engineeringUnits) ? Conversion.ConvertToString(tr, $"f{NoOfDecimals}", true, true, true) : tr.ToString($"f{NoOfDecimals}"));
                                toneData.Audibility = tr;
                                toneData.AudibilityName = _textProvider.GetText("", "", "ToneAudibilityNameDIN");
                                toneData.AudibilityTooltip = _textProvider.GetText("", "", "ToneAudibilityDIN");

                                // Tonpegel
                                currentCell = Cells[currentRow, 9];
                                
                                // Column 9 holds Ls, the tone level summed over all lines of the
                                // tone.
                                tr = ((engineeringUnits) ? ((double)currentCell).ToEngineeringUnit() : (double)currentCell);

                                rowInfo[4] = ((engineeringUnits) ? Conversion.ConvertToString(tr, $"f{NoOfDecimals}", true, true, true) : tr.ToString($"f{NoOfDecimals}"));
                                toneData.PureToneLevel = (tr);
                                toneData.TonelevelTooltip = _textProvider.GetText("", "", "ToneLevelDIN");

                                // MS L1
                                currentCell = Cells[currentRow, 10];
                                // Column 10 holds LT, the masking level over the whole critical
                                // band. It becomes MaskingNoiseLevel here, and LG is added to it a
                                // few steps below.
                                tr = ((engineeringUnits) ? ((double)currentCell).ToEngineeringUnit() : (double)currentCell);
                                rowInfo[5] = ((engineeringUnits) ? Conversion.ConvertToString(tr, $"f{NoOfDecimals}", true, true, true) : tr.ToString($"f{NoOfDecimals}"));
                                toneData.MaskingNoiseLevel = tr;

                                // MS fTE
                                currentCell = Cells[currentRow, 8];
                                // Column 8 holds Li, the masking level per line. It is only
                                // displayed and not stored in toneData.
                                tr = ((engineeringUnits) ? ((double)currentCell).ToEngineeringUnit() : (double)currentCell);
                                rowInfo[6] = ((engineeringUnits) ? Conversion.ConvertToString(tr, $"f{NoOfDecimals}", true, true, true) : tr.ToString($"f{NoOfDecimals}"));

                                // MS dL1
                                currentCell = Cells[currentRow, 11];
                                // Column 11 holds LG. Adding it to LT makes MaskingNoiseLevel the
                                // threshold dL is measured against, since dL = Ls − (LT + LG).
                                // With engineering units, both terms are converted before they are
                                // added.
                                tr = ((engineeringUnits) ? ((double)currentCell).ToEngineeringUnit() : (double)currentCell);
                                rowInfo[7] = ((engineeringUnits) ? Conversion.ConvertToString(tr, $"f{NoOfDecimals}", true, true, true) : tr.ToString($"f{NoOfDecimals}"));
                                toneData.MaskingNoiseLevel = (tr + toneData.MaskingNoiseLevel);
                                toneData.MaskLevelTooltip = _textProvider.GetText("", "", "MaskingNoiseLevelTooltipDIN");

                                // Krtbr fc1
                                currentCell = Cells[currentRow, 5];
                                {
                                    // Column 5 holds the critical bandwidth Krbr, which is only
                                    // displayed. With engineering units it is formatted through
                                    // ConvertToString but left unconverted.
                                    var ts = (double)currentCell;
                                    rowInfo[8] = (engineeringUnits) ? Conversion.ConvertToString(ts, $"f{NoOfDecimals}", true, true, true) : ts.ToString($"f{NoOfDecimals}");
                                }

                                // Krtbr fc2
                                currentCell = Cells[currentRow, 6];
                                {
                                    // Columns 6 and 7 hold the band edges, which AuswertenMPS
                                    // places symmetrically around the tone: at 1000 Hz with a
                                    // 162.2 Hz band they are about 918.9 and 1081.1 Hz.
                                    var ts = (double)currentCell;
                                    rowInfo[9] = ts.ToString($"f{NoOfDecimals}");
                                    toneData.CriticalBandStartFrequency = (ts);
                                }

                                // Krtbr fc3
                                currentCell = Cells[currentRow, 7];
                                {
                                    var ts = (double)currentCell;
                                    rowInfo[10] = ts.ToString($"f{NoOfDecimals}");
                                    toneData.CriticalBandEndFrequency = (ts);
                                }

                                // The tooltip always shows the tone frequency with no decimals and
                                // the band edges with NoOfDecimals.
                                toneData.ToneFrequencyTooltip = $"{_textProvider.GetText("", "", "ToneFrequencyDIN")}={toneData.ToneFrequency.ToString($"f{0}")} \n{_textProvider.GetText("", "", "CriticalBandwidthDIN")} = {toneData.CriticalBandStartFrequency.ToString($"f{NoOfDecimals}")} - {toneData.CriticalBandEndFrequency.ToString($"f{NoOfDecimals}")} Hz";

                                // Multiton Zuschlag
                                currentCell = Cells[currentRow, 16];
                                // AuswertenMPS fills columns 14–16 only for tones that share their
                                // critical band with other tones. For a lone tone these cells are
                                // null and its combined-tone columns stay empty. A combined class,
                                // when present, also counts toward maxAdjustment.
                                if (currentCell != null)
                                {
                                    if (engineeringUnits)
                                    {
                                        double ts = (Int32)currentCell;
                                        rowInfo[11] = Conversion.ConvertToString(ts.ToEngineeringUnit(), $"f{NoOfDecimals}", true, true, true);
                                        maxAdjustment = Math.Max(maxAdjustment, ts);
                                    }
                                    else
                                    {
                                        var ts = (Int32)currentCell;
                                        rowInfo[11] = ts.ToString();
                                        maxAdjustment = Math.Max(maxAdjustment, ts);
                                    }
                                }

                                // Multiton Hrschwelle
                                currentCell = Cells[currentRow, 15];
                                if (currentCell != null)
                                {
                                    var ts = (engineeringUnits) ? ((double)currentCell).ToEngineeringUnit() : (double)currentCell;
                                    rowInfo[12] = ((engineeringUnits) ? Conversion.ConvertToString(ts, $"f{NoOfDecimals}", true, true, true) : ts.ToString($"f{NoOfDecimals}"));
                                }

                                // Multiton Tonpegel
                                currentCell = Cells[currentRow, 14];
                                if (currentCell != null)
                                {
                                    var ts = (engineeringUnits) ? ((double)currentCell).ToEngineeringUnit() : (double)currentCell;
                                    rowInfo[13] = ((engineeringUnits) ? Conversion.ConvertToString(ts, $"f{NoOfDecimals}", true, true, true) : ts.ToString($"f{NoOfDecimals}"));
                                }
                            }
                        }
                        else if (ToneAssessmentStandardFFT == ToneAssesmentStandards.ISOFFT || ToneAssessmentStandardFFT == ToneAssesmentStandards.DINB2FFT)
                        {
                            // The Auswerten_* grids put captions at row 38 and the strongest
                            // result at row 39, so tone rows start at row 40. Single tones come
                            // first, then rows for combined critical bands.
                            currentRow = (40 + i2);
                            currentCell = Cells[currentRow, 2];
                            // Column 2 holds the frequency as a boxed double in every written row,
                            // so the first null cell ends the list.
                            if (currentCell == null || (double)(currentCell) == 0)
                            {
                                break;
                            }

                            object currentCell2 = null;
                            currentCell2 = Cells[currentRow, 4];

                            // Column 4 is "CB" for a combined critical-band row and null for a
                            // single tone. A non-empty value adds the multi-tone suffix to the
                            // name and sets IsMultitone.
                            rowInfo[0] = string.IsNullOrEmpty(currentCell2 as string) ? $"{_textProvider.GetText("", "", "ToneDIN")} {i2 + 1}" : $"{_textProvider.GetText("", "", "ToneDIN")} {i2 + 1} ({_textProvider.GetText("", "", "MultiToneSuffixDIN")})";
                            toneData.IsMultitone = !string.IsNullOrEmpty(currentCell2 as string);

                            // Tonfrequenz
                            {
                                // Frequency cells hold boxed doubles and level cells hold
                                // "###0.00" text; ConvertStringToDouble accepts both. The format
                                // "f{0}" interpolates to "f0", so whole hertz are shown.
                                var ts = ConvertStringToDouble(currentCell);
                                rowInfo[1] = ts.ToString($"f{0}");
                                toneData.ToneFrequency = (ts);
                                toneData.BandLevel = spectrum.Magnitude[(int)(ts / (spectrum.Frequencies[1] - spectrum.Frequencies[0]))];
                            }

                            // Hörschwelle
                            int col = ToneAssessmentStandardFFT == ToneAssesmentStandards.DINB2FFT ? 1 : 0;
                            // col shifts every value one column to the right for DINB2FFT, which
                            // frees index 2 for the adjustment that only the prominent-tone row
                            // fills. Grid column 3 holds dL, which is stored as the audibility.
                            currentCell = Cells[currentRow, 3];
                            var cc3 = (engineeringUnits) ?
                                ConvertStringToDouble(currentCell).ToEngineeringUnit() : ConvertStringToDouble(currentCell);
                            rowInfo[2 + col] = ((engineeringUnits) ? Conversion.ConvertToString(cc3, $"f{NoOfDecimals}", true, true, true) : cc3.ToString($"f{NoOfDecimals}"));
                            toneData.Audibility = cc3;
                            toneData.AudibilityName = _textProvider.GetText("", "", "ToneAudibilityNameDIN");
                            toneData.AudibilityTooltip = _textProvider.GetText("", "", "ToneAudibilityDIN");

                            // Tonpegel
                            currentCell = Cells[currentRow, 8];
                            // Column 8 holds the level: Sum1 for a single tone, or for a CB row
                            // the SumCB of the band that produced the combined value.
                            cc3 = (engineeringUnits) ? ConvertStringToDouble(currentCell).ToEngineeringUnit() : ConvertStringToDouble(currentCell);
                            rowInfo[3 + col] = ((engineeringUnits) ? Conversion.ConvertToString(cc3, $"f{NoOfDecimals}", true, true, true) : cc3.ToString($"f{NoOfDecimals}"));
                            toneData.PureToneLevel = (cc3);
                            toneData.TonelevelTooltip = _textProvider.GetText("", "", "ToneLevelDIN");

                            // MS L1
                            currentCell = Cells[currentRow, 9];
                            // Column 9 holds Li, the masking level scaled to the critical band. It
                            // starts MaskingNoiseLevel, and LG from column 10 is added below.
                            cc3 = (engineeringUnits) ? ConvertStringToDouble(currentCell).ToEngineeringUnit() : ConvertStringToDouble(currentCell);
                            rowInfo[4 + col] = ((engineeringUnits) ? Conversion.ConvertToString(cc3, $"f{NoOfDecimals}", true, true, true) : cc3.ToString($"f{NoOfDecimals}"));
                            toneData.MaskingNoiseLevel = (cc3);

                            // MS fTE
                            currentCell = Cells[currentRow, 7];
                            // Column 7 holds MERRA, the masking level per line; it is only
                            // displayed.
                            cc3 = (engineeringUnits) ? ConvertStringToDouble(currentCell).ToEngineeringUnit() : ConvertStringToDouble(currentCell);
                            rowInfo[5 + col] = ((engineeringUnits) ? Conversion.ConvertToString(cc3, $"f{NoOfDecimals}", true, true, true) : cc3.ToString($"f{NoOfDecimals}"));

                            // MS dL1
                            currentCell = Cells[currentRow, 10];
                            // Column 10 holds LG. The stored MaskingNoiseLevel becomes Li + LG,
                            // the level that dL is measured against.
                            cc3 = (engineeringUnits) ? ConvertStringToDouble(currentCell).ToEngineeringUnit() : ConvertStringToDouble(currentCell);
                            rowInfo[6 + col] = ((engineeringUnits) ? Conversion.ConvertToString(cc3, $"f{NoOfDecimals}", true, true, true) : cc3.ToString($"f{NoOfDecimals}"));
                            toneData.MaskingNoiseLevel = (cc3 + toneData.MaskingNoiseLevel);
                            toneData.MaskLevelTooltip = _textProvider.GetText("", "", "MaskingNoiseLevelTooltipDIN");

                            // Krtbr fc1
                            currentCell = Cells[currentRow, 5];
                            {
                                // Columns 5 and 6 hold the frequencies of the first and last lines
                                // of the critical band. For a CB row this is the band of the tone
                                // that produced the combined value.
                                var ts = ConvertStringToDouble(currentCell);
                                rowInfo[7 + col] = ts.ToString($"f{NoOfDecimals}");
                                toneData.CriticalBandStartFrequency = ts;
                            }

                            // Krtbr fc2
                            currentCell = Cells[currentRow, 6];
                            {
                                var ts = ConvertStringToDouble(currentCell);
                                rowInfo[8 + col] = ts.ToString($"f{NoOfDecimals}");
                                toneData.CriticalBandEndFrequency = ts;
                            }

                            toneData.ToneFrequencyTooltip = $"{_textProvider.GetText("", "", "ToneFrequencyDIN")}={toneData.ToneFrequency.ToString($"f{0}")} \n{_textProvider.GetText("", "", "CriticalBandwidthDIN")} = {toneData.CriticalBandStartFrequency.ToString($"f{NoOfDecimals}")} - {toneData.CriticalBandEndFrequency.ToString($"f{NoOfDecimals}")} Hz";

                            // Tonband-Genauigkeit
                            currentCell = Cells[currentRow, 11];

                            // Column 11 holds the uncertainty, already multiplied by 1.645 by the
                            // grid routine.
                            cc3 = (engineeringUnits) ? ConvertStringToDouble(currentCell).ToEngineeringUnit() : ConvertStringToDouble(currentCell);
                            rowInfo[9 + col] = ((engineeringUnits) ? Conversion.ConvertToString(cc3, $"f{NoOfDecimals}", true, true, true) : cc3.ToString($"f{NoOfDecimals}"));
                            toneData.Uncertainty = cc3;

                            // For ISOFFT the adjustment is derived here from the audibility. With
                            // engineering units the audibility is converted back first, so the
                            // penalty table is applied to the unconverted value; an audibility of
                            // 5.3, for example, gives 3.
                            if (ToneAssessmentStandardFFT == ToneAssesmentStandards.ISOFFT)
                            {
                                toneData.Adjustment = (PenaltyFromAudibilityISO1996(engineeringUnits ? toneData.Audibility.FromEngineeringUnit() : toneData.Audibility));
                                rowInfo[10 + col] = ((engineeringUnits) ? Conversion.ConvertToString(toneData.Adjustment.ToEngineeringUnit(), $"f{NoOfDecimals}", true, true, true) : toneData.Adjustment.ToString($"f{NoOfDecimals}"));
                            }
                        }
                        else // ISO and DENMARK table
                        {
                            if ((smBPA != null))
                            {
                                // Engine results are read by index, and the loop ends once i2
                                // reaches their count.
                                if (smBPA.ToneObject.ToneResultData.Count > i2)
                                {
                                    // This is the engine's own result object, so the scaling below
                                    // changes the data held by smBPA too. Each index is visited
                                    // once, so each value is divided by 100 exactly once.
                                    toneData = smBPA.ToneObject.ToneResultData[i2] as FFTToneData;

                                    rowInfo[0] = $"{_textProvider.GetText("", "", "ToneDIN")} {i2 + 1}"; //Name

                                    var ts = (float)toneData.ToneFrequency;
                                    rowInfo[1] = ts.ToString($"f{0}");
                                    toneData.ToneFrequency = (ts);
                                    toneData.BandLevel = spectrum.Magnitude[(int)(ts / (spectrum.Frequencies[1] - spectrum.Frequencies[0]))];


                                    // Zuschlag
                                    double temp = (toneData.Adjustment / 100);

                                    // Level results come back scaled by 100 like the engine input,
                                    // so an adjustment of 300 becomes 3.00.
                                    if (engineeringUnits)
                                        temp = temp.ToEngineeringUnit();
                                    rowInfo[2] = ((engineeringUnits) ? Conversion.ConvertToString(temp, $"f{NoOfDecimals}", true, true, true) : temp.ToString($"f{NoOfDecimals}"));
                                    toneData.Adjustment = temp;

                                    // Hrschwelle
                                    temp = (toneData.Audibility / 100);
                                    if (engineeringUnits)
                                        temp = temp.ToEngineeringUnit();
                                    rowInfo[3] = ((engineeringUnits) ? Conversion.ConvertToString(temp, $"f{NoOfDecimals}", true, true, true) : temp.ToString($"f{NoOfDecimals}"));
                                    toneData.Audibility = temp;
                                    toneData.AudibilityName = _textProvider.GetText("", "", "ToneAudibilityNameDIN");
                                    toneData.AudibilityTooltip = _textProvider.GetText("", "", "ToneAudibilityDIN");

                                    // Tonpegel
                                    temp = (toneData.PureToneLevel / 100);
                                    if (engineeringUnits)
                                        temp = temp.ToEngineeringUnit();
                                    rowInfo[4] = ((engineeringUnits) ? Conversion.ConvertToString(temp, $"f{NoOfDecimals}", true, true, true) : temp.ToString($"f{NoOfDecimals}"));
                                    toneData.PureToneLevel = temp;
                                    toneData.TonelevelTooltip = _textProvider.GetText("", "", "ToneLevelDIN");

                                    // MS
                                    temp = (toneData.MaskingNoiseLevel / 100);
                                    if (engineeringUnits)
                                        temp = temp.ToEngineeringUnit();
                                    // Unlike the columns above, the masking level is formatted
                                    // with plain ToString even when engineering units apply.
                                    rowInfo[5] = temp.ToString( $"f{NoOfDecimals}");
                                    toneData.MaskingNoiseLevel = temp;

                                    // Krtbr
                                    temp = toneData.CriticalBandWidth;
                                    // Bandwidth and band edges are frequencies and are used as
                                    // they come, without the division by 100 applied to levels.
                                    rowInfo[6] = temp.ToString($"f{NoOfDecimals}");


                                    // Krtbr fc1
                                    temp = toneData.CriticalBandStartFrequency;
                                    rowInfo[7] = temp.ToString($"f{NoOfDecimals}");
                                    toneData.CriticalBandStartFrequency = temp;

                                    // Krtbr fc2
                                    temp = toneData.CriticalBandEndFrequency;
                                    rowInfo[8] = temp.ToString($"f{NoOfDecimals}");
                                    toneData.CriticalBandEndFrequency = temp;

                                    toneData.ToneFrequencyTooltip = $"{_textProvider.GetText("", "", "ToneFrequencyDIN")}={toneData.ToneFrequency.ToString($"f{0}")} \n{_textProvider.GetText("", "", "CriticalBandwidthDIN")} = {toneData.CriticalBandStartFrequency.ToString($"f{NoOfDecimals}")} - {toneData.CriticalBandEndFrequency.ToString($"f{NoOfDecimals}")} Hz";

                                    // DeltaLtn and its criterion fill the two extra Denmark
                                    // columns, and they are scaled down by 100 like the levels.
                                    if (ToneAssessmentStandardFFT == ToneAssesmentStandards.DenmarkFFT)
                                    {
                                        temp = toneData.DeltaLtn / 100;
                                        if (engineeringUnits)
                                            temp = temp.ToEngineeringUnit();
                                        rowInfo[9] = temp.ToString($"f{NoOfDecimals}");
                                        toneData.DeltaLtn = temp;

                                        temp = toneData.DeltaLtnCriteria / 100;
                                        if (engineeringUnits)
                                            temp = temp.ToEngineeringUnit();
                                        rowInfo[10] = temp.ToString($"f{NoOfDecimals}");
                                        toneData.DeltaLtnCriteria = temp;
                                    }

                                }
                                else
                                {
                                    break;
                                }
                            }
                        }

                        // Every accepted tone adds one FFTToneData and one table row in the same
                        // order. FFTTones index i therefore matches table row i until the summary
                        // rows are inserted.
                        FFTTones.Add(toneData);
                        ToneDataTable.Rows.Add(rowInfo);

                        i2++;
                    }

                    // When at least one tone was found, the table ends up in this order:
                    // prominent-tone copy, blank row, tone rows, warnings row.
                    if (i2 > 0) // more than 0 tones found
                    {
                        // The most prominent tone is the first one with the highest audibility; on
                        // a tie, the lower index wins.
                        var prominentTone = FFTTones.FirstOrDefault(p => p.Audibility == FFTTones.Max(t => t.Audibility));
                        prominentTone.IsMostProminentTone = true;
                        // IndexOf with a predicate gives the position of the tone just flagged.
                        var indexMostProminentTone = FFTTones.IndexOf(p => p.IsMostProminentTone);

                        // Inserting a blank row at the top first moves tone i to row i + 1, which
                        // is why the copy below reads indexMostProminentTone + 1. With three tones
                        // and the second loudest, the copy comes from row 2.
                        DataRow rowInfo = ToneDataTable.NewRow();

                        ToneDataTable.Rows.InsertAt(rowInfo, 0);

                        rowInfo = ToneDataTable.NewRow();
                        // Assigning ItemArray copies the values into the new row, so renaming it
                        // and changing its adjustment leaves the copied tone row intact.
                        rowInfo.ItemArray = ToneDataTable.Rows[indexMostProminentTone + 1].ItemArray;
                        rowInfo.SetField(0, _textProvider.GetText("", "", "ProminentToneDIN"));

                        // For DINB2FFT the summary adjustment is the class Auswerten_Mai2006 wrote
                        // at row 8, column 4 (a boxed int from 0 to 6 derived from the averaged
                        // dL). It also overrides the prominent tone's Adjustment.
                        if (ToneAssessmentStandardFFT == ToneAssesmentStandards.DINB2FFT)
                        {
                            var temp = Cells[8, 4];
                            if (engineeringUnits)
                            {
                                double ts = (Int32)temp;
                                rowInfo.SetField(2, Conversion.ConvertToString(ts.ToEngineeringUnit(), $"f{NoOfDecimals}", true, true, true));
                                prominentTone.Adjustment = (ts);
                            }
                            else
                            {
                                var ts = (Int32)temp;
                                rowInfo.SetField(2, ts.ToString());
                                prominentTone.Adjustment = (ts);
                            }
                        }
                        else if (ToneAssessmentStandardFFT == ToneAssesmentStandards.DINFFT)
                        {
                            // For DINFFT the summary shows maxAdjustment, the largest single or
                            // combined class: classes 2 and 3 with a combined class 4 give 4. ISO,
                            // ISO1996 and Denmark keep the copied tone's own adjustment.
                            if (engineeringUnits)
                                rowInfo.SetField(2, Conversion.ConvertToString(maxAdjustment.ToEngineeringUnit(), $"f{NoOfDecimals}", true, true, true));
                            else
                                rowInfo.SetField(2, maxAdjustment.ToString("0"));
                            prominentTone.Adjustment = (maxAdjustment);
                        }

                        // Inserted at index 0 after the blank row, so the summary comes first and
                        // the blank row second.
                        ToneDataTable.Rows.InsertAt(rowInfo, 0);

                        // Only ISO1996FFT adds the engine's status flags. Each message added to
                        // ToneAnalysisStatus is separated from earlier text by a newline.
                        if (ToneAssessmentStandardFFT == ToneAssesmentStandards.ISO1996FFT)
                            ToneAnalysisStatus = $"{ToneAnalysisStatus}{(string.IsNullOrEmpty(ToneAnalysisStatus) ? string.Empty : "\n")}{CalculateStatusIndication(smBPA)}";
                        // Vibration takes precedence, so at most one of the vibration and
                        // weighting messages is added. A post weighting other than Z gets a
                        // Denmark-specific text for DenmarkFFT and the general text otherwise.
                        if (IsVibration)
                        {
                            ToneAnalysisStatus = $"{ToneAnalysisStatus}{(string.IsNullOrEmpty(ToneAnalysisStatus) ? string.Empty : "\n")}{_textProvider.GetText("", "", "ToneWarningVibration")}";
                        }
                        else if (ToneAssessmentStandardFFT != ToneAssesmentStandards.DenmarkFFT && PostWeight != FFTPostWeights.Z)
                        {
                            ToneAnalysisStatus = $"{ToneAnalysisStatus}{(string.IsNullOrEmpty(ToneAnalysisStatus) ? string.Empty : "\n")}{_textProvider.GetText("", "", "ToneWarningWeightDIN")}";
                        }
                        else if (ToneAssessmentStandardFFT == ToneAssesmentStandards.DenmarkFFT && PostWeight != FFTPostWeights.Z)
                        {
                            ToneAnalysisStatus = $"{ToneAnalysisStatus}{(string.IsNullOrEmpty(ToneAnalysisStatus) ? string.Empty : "\n")}{_textProvider.GetText("", "", "ToneWarningWeightDenmark")}";
                        }
                        // A Bandwidth below 1.9 or above 4 adds a warning for every standard.
                        if (Bandwidth < 1.9 || Bandwidth > 4)
                            ToneAnalysisStatus = $"{ToneAnalysisStatus}{(string.IsNullOrEmpty(ToneAnalysisStatus) ? string.Empty : "\n")}{_textProvider.GetText("", "", "ToneWarningBandwidthDIN")}";
                        // The minimum AverageTime depends on the standard: a value below 3 warns
                        // for DINFFT, DINB2FFT and ISOFFT, and a value below 60 warns for
                        // ISO1996FFT and DenmarkFFT.
                        if (AverageTime < 3 && ((ToneAssessmentStandardFFT == ToneAssesmentStandards.DINFFT) || (ToneAssessmentStandardFFT == ToneAssesmentStandards.DINB2FFT) || ToneAssessmentStandardFFT == ToneAssesmentStandards.ISOFFT))
                            ToneAnalysisStatus = $"{ToneAnalysisStatus}{(string.IsNullOrEmpty(ToneAnalysisStatus) ? string.Empty : "\n")}{_textProvider.GetText("", "", "ToneWarningAverageTimeDIN")}";
                        else if (AverageTime < 60 && (ToneAssessmentStandardFFT == ToneAssesmentStandards.ISO1996FFT || ToneAssessmentStandardFFT == ToneAssesmentStandards.DenmarkFFT))
                            ToneAnalysisStatus = $"{ToneAnalysisStatus}{(string.IsNullOrEmpty(ToneAnalysisStatus) ? string.Empty : "\n")}{_textProvider.GetText("", "", "ToneWarningAverageTimeISO1996")}";

                        // The status text goes into the name column of a final row. The table
                        // therefore ends with the warnings, which may be an empty string.
                        object[] rowInfo2 = new object[Math.Max(1, ToneDataTable.Columns.Count)];
                        rowInfo2[0] = ToneAnalysisStatus;
                        ToneDataTable.Rows.Add(rowInfo2);
                    }
                    else
                    {
                        // When no tone was found, a single "no tones" row follows the headers.
                        object[] rowInfo = new object[Math.Max(1, ToneDataTable.Columns.Count)];
                        rowInfo[0] = _textProvider.GetText("", "", "NoTones");
                        ToneDataTable.Rows.Add(rowInfo);
                    }
                }
                catch (Exception er)
                {
                    // An exception from evaluation or read-back, such as a cell of an unexpected
                    // type, appends an error row after any rows already added. The status is then
                    // replaced by a fixed marker string.
                    object[] rowInfo = new object[Math.Max(1, ToneDataTable.Columns.Count)];
                    rowInfo[0] = "Unexpected exception - tone analysis failed: " + er.Message;
                    ToneDataTable.Rows.Add(rowInfo);
                    ToneAnalysisStatus = "@@@@@";
                }
            }
        }

        /// <summary>
        /// Determines adjustment from audibility in dB, using the ISO1996 rule
        /// </summary>
        /// <param name="audibility"></param>
        /// <returns></returns>
        public double PenaltyFromAudibilityISO1996(double audibility)
        {
            // Maps audibility ranges to a penalty: up to 0 → 0, (0,2] → 1, (2,4] → 2, (4,6] → 3,
            // (6,9] → 4, (9,12] → 5, above 12 → 6. Each range includes its upper bound, so 2 gives
            // 1 and 2.01 gives 2. The DIN classes in AuswertenMPS use the same bounds with strict
            // comparisons, which gives identical results.
            double result = 0;
            if (audibility <= 0)
                result = 0;
            else if (audibility <= 2)
                result = 1;
            else if (audibility <= 4)
                result = 2;
            else if (audibility <= 6)
                result = 3;
            else if (audibility <= 9)
                result = 4;
            else if (audibility <= 12)
                result = 5;
            else
                result = 6;
            return result;
        }

        /// <summary>
        /// Runs the DIN tone analysis and writes the results into the grid it receives. Lines come
        /// from rows 1 to rows−2, with float frequencies in column 1 and double levels in column 2.
        /// Each tone at or above 100 Hz whose level is at least 6 above its masking level gets a dL
        /// and a class from 0 to 6. The analysis then repeats for tones that share a critical band.
        /// Results go to labels in rows 1–8, one row per tone from row 9 in columns 4–16, and the
        /// maximum class at row 5, column 6.
        /// </summary>
        public void AuswertenMPS(object[,] Cells) // old, DIN 1999
        {
            //'Variablendefinition
            int j, i, k, m, UnterIdx, OberIdx, Unter, Ober, H, uob, emerk, orth;
            double lz1, Prot, l, maxPegel;
            bool OOB;

            // Working arrays are indexed by line number, and their 12900 entries bound the number
            // of lines. The zero entries past the copied data mark the end of the spectrum for the
            // scan below.
            float[] Frequenz = new float[12900];

            double[] Pegel = new double[Frequenz.Length];

            double[] Krbr = new double[Frequenz.Length];

            double[] Unterfc = new double[Frequenz.Length];

            double[] Oberfc = new double[Frequenz.Length];

            int[] Untergr = new int[Frequenz.Length];

            int[] Obergr = new int[Frequenz.Length];

            double[] Li = new double[Frequenz.Length];

            string[] Merker = new string[Frequenz.Length];

            int[] anz = new int[Frequenz.Length];

            double[] anz_unten = new double[Frequenz.Length];

            double[] anz_oben = new double[Frequenz.Length];

            double[] Ls = new double[Frequenz.Length];

            double[] LT = new double[Frequenz.Length];

            double[] LG = new double[Frequenz.Length];

            double[] dL = new double[Frequenz.Length];

            int[] dL_Kor = new int[Frequenz.Length];

            double[] Lis = new double[Frequenz.Length];

            double[] dL2 = new double[Frequenz.Length];

            int[] dL2_Kor = new int[Frequenz.Length];

            //'Tonanalyse
            m = Cells.GetLength(0) - 2;

            for (j = 1; j <= m; j++)
            {
                // Grid row j goes to index j − 1, so index 0 is the first spectrum line. The
                // unboxing casts require float frequencies and double levels.
                Frequenz[j - 1] = (float)Cells[j, 1];
                Pegel[j - 1] = (double)Cells[j, 2];
            }

            Unter = 1;
            if (Frequenz[j] == 0)
                Unter = 2;

            // Ober starts at Unter and advances once for each scanned line below 100 Hz, so it
            // ends on the first line at or above 100 Hz. j runs on to the first zero frequency,
            // which makes H the last spectrum line.
            Ober = Unter;
            j = Unter;
            while (Frequenz[j] > 0)
            {
                if (Frequenz[j] < 100)
                    Ober = Ober + 1;
                j = j + 1;
            }
            H = j - 1;
            // German labels in rows 1–3, columns 4–7, describe the range and line width. They do
            // not overlap the data in columns 1 and 2, and the caller reads only tone rows.
            Cells[1, 4] = "Untersuchungsbereich von:";
            Cells[1, 6] = (object)Frequenz[Ober];
            Cells[1, 7] = " Hz";
            Cells[2, 4] = "Untersuchungsbereich bis:";
            Cells[2, 6] = (object)Frequenz[H];
            Cells[2, 7] = " Hz";

            // lz1, the spacing between the second and third lines, serves as the line width for
            // every line.
            lz1 = Frequenz[2] - Frequenz[1];
            Cells[3, 4] = "Linienbreite:";

            Cells[3, 6] = (object)lz1;
            Cells[3, 7] = " Hz";
            OOB = false;

            // The band-edge scans carry their start index from one line to the next. Frequencies
            // ascend, so the edges only move up, and the whole pass stays linear.
            UnterIdx = 2;
            OberIdx = 2;

            for (j = Ober; j <= H; j++)
            {
                // Krbr is the critical bandwidth around the line: 25 + 75·(1 +
                // 1.4·(f/1000)²)^0.69. At 1000 Hz, 2.4^0.69 ≈ 1.83, which gives about 162.2 Hz. In
                // this routine the band is centred on the line, so it runs from about 918.9 to
                // 1081.1 Hz.
                Krbr[j] = 25 + 75 * Math.Pow(1 + 1.4 * Math.Pow(Frequenz[j] / 1000.0, 2), 0.69);
                Unterfc[j] = Frequenz[j] - (0.5 * Krbr[j]);
                Oberfc[j] = Frequenz[j] + (0.5 * Krbr[j]);
                // Untergr becomes the first line at or above the lower edge, capped at H, and
                // Obergr the last line below the upper edge.
                for (i = UnterIdx; Frequenz[i] < Unterfc[j] && i < H; i = i + 1) ;
                Untergr[j] = i;
                UnterIdx = i;
                for (i = OberIdx; Frequenz[i] < Oberfc[j] && i <= H; i = i + 1) ;
                Obergr[j] = i - 1;
                OberIdx = i;
            }

            // The masking level Li of each line is found by iteration. Each pass averages the
            // energy of the band's unmarked lines, converts the average back to a level minus
            // 1.76, then marks every line more than 6 above that estimate and repeats. The first
            // pass uses an estimate of 1000, so nothing is excluded except the centre line itself,
            // which is pre-marked "m".
            for (j = Ober; j <= H; j++)
            {
                Merker[j] = "m";
                l = 1000;
                Prot = 0;
                Li[j] = 1000;
                do
                {
                    for (i = Untergr[j]; i <= Obergr[j]; i++)
                    {
                        if (Pegel[i] > Li[j] + 6)
                            Merker[i] = ("z");
                    }
                    // Prot keeps the previous estimate. Iteration stops when fewer than 10 lines
                    // remain unmarked or the estimate no longer changes.
                    Prot = Li[j];
                    Li[j] = 0;
                    l = 0;
                    for (k = Untergr[j]; k <= Obergr[j]; k++)
                    {
                        if (string.IsNullOrEmpty(Merker[k]))
                        {
                            // Averaging is done on energies, 10^(L/10), not on levels. Dividing by
                            // Math.Log10(10), which is 1, leaves the result unchanged.
                            Li[j] = Li[j] + Math.Pow(10, Pegel[k] / 10);
                            l = l + 1;
                        }
                    }
                    if (l > 0)
                        Li[j] = (10 * Math.Log10(Li[j] / l) / Math.Log10(10)) - 1.76;

                } while (l > 9 && Prot != Li[j]);
                // If the last pass used fewer than 10 lines, its estimate is dropped in favour of
                // the previous one. On the first pass that previous value is 1000, which means
                // such a line can never count as a tone.
                if (l < 10)
                    Li[j] = Prot;
                // Markers are cleared across the whole band so that the next centre line starts
                // clean. The centre line lies inside its own band, so its "m" is cleared too.
                for (i = Untergr[j]; i <= Obergr[j]; i++)
                    Merker[i] = "";
            }

            // Tone search. j first climbs to the local maximum. If that peak is at least 6 above
            // its masking level, the run of lines above their own thresholds is scanned for its
            // highest line, which becomes the tone.
            for (j = Ober; j <= H; j++)
            {
                while (Pegel[j + 1] > Pegel[j])
                    j = j + 1;

                if (Pegel[j] >= Li[j] + 6)
                {
                    emerk = j;
                    maxPegel = Pegel[j];

                    // uob ends on the first line after the run, the first line that is less than 6
                    // above its own masking level.
                    for (uob = j + 1; Pegel[uob] >= Li[uob] + 6; uob++)
                    {
                        if (Pegel[uob] > maxPegel)
                        {
                            maxPegel = Pegel[uob];
                            emerk = uob;
                        }
                    }

                    // The tone energy Ls starts with the peak line. On each side, neighbours that
                    // are within 10 below the peak and above the peak's threshold are added and
                    // counted in anz. Merker "a" records that at least one neighbour was added.
                    j = emerk;
                    Ls[j] = Math.Pow(10, Pegel[j] / 10);
                    Merker[j] = "";
                    anz[j] = 1;

                    for (i = j - 1; Pegel[i] >= Li[j] + 6 && Pegel[i] >= Pegel[j] - 10 && i >= Ober; i--)
                    {
                        Ls[j] = Ls[j] + Math.Pow(10, Pegel[i] / 10);
                        Merker[j] = ("a");
                        anz[j] = anz[j] + 1;
                    }

                    // anz_unten measures how steeply the low flank falls: the level drop to the
                    // first excluded line times f, divided by √2 and by the frequency distance. It
                    // is 100 when the tone has no neighbour on that side. A drop of 20 over 2 Hz
                    // at 1000 Hz gives about 7071.
                    if (i < (j - 1))
                        anz_unten[j] = ((Pegel[j] - Pegel[i]) * Frequenz[j]) / Math.Sqrt(2) / (Frequenz[j] - Frequenz[i]);
                    else
                        anz_unten[j] = 100;

                    for (i = j + 1; Pegel[i] >= Li[j] + 6 && Pegel[i] >= Pegel[j] - 10; i++)
                    {
                        Ls[j] = Ls[j] + Math.Pow(10, Pegel[i] / 10);
                        Merker[j] = ("a");
                        anz[j] = anz[j] + 1;
                    }

                    if (i > (j + 1))
                        anz_oben[j] = ((Pegel[j] - Pegel[i]) * Frequenz[j]) / Math.Sqrt(2) / (Frequenz[i] - Frequenz[j]);
                    else
                        anz_oben[j] = 100;

                    // The summed energy is turned back into a level, and 1.76 is subtracted only
                    // for tones spread over more than one line.
                    Ls[j] = 10 * Math.Log10(Ls[j]) / Math.Log10(10);

                    if (Merker[j] == "a")
                        Ls[j] = Ls[j] - 1.76;

                    // LT scales the per-line masking level to the whole critical band: Li +
                    // 10·log10(Krbr/lz1). A 162.2 Hz band with 1.5625 Hz lines adds about 20.2.
                    LT[j] = Li[j] + 10 * Math.Log10(Krbr[j] / lz1) / Math.Log10(10);
                    // LG depends only on frequency: −2 − log10(1 + (f/502)^2.5). At 1000 Hz,
                    // (f/502)^2.5 ≈ 5.6, so LG ≈ −2.82.
                    LG[j] = -2 - Math.Log10(1 + Math.Pow(Frequenz[j] / 502.0, 2.5)) / Math.Log10(10);
                    // dL = Ls − LT − LG, and only a positive dL counts as a tone.
                    dL[j] = Ls[j] - LT[j] - LG[j];

                    // A tone is dropped (dL set to 0) if its width anz·lz1 exceeds 26·(1 +
                    // 0.001·f) Hz or either flank measure is below 24. OOB is false here, so the
                    // check always applies. At 1000 Hz with 1.5625 Hz lines the limit is 52 Hz, so
                    // 33 lines pass and 34 lines do not.
                    if ((anz[j] * lz1 > 26 * (1 + 0.001 * Frequenz[j])
                                            || anz_unten[j] < 24 || anz_oben[j] < 24) && (OOB == false))
                        dL[j] = 0;

                    // The class follows from dL by thresholds: above 0 → 1, above 2 → 2, above 4 →
                    // 3, above 6 → 4, above 9 → 5, above 12 → 6. A dL of 5 gives 3, and a dL of
                    // exactly 2 gives 1.
                    dL_Kor[j] = 0;
                    if (dL[j] > 0)
                        dL_Kor[j] = 1;
                    if (dL[j] > 2)
                        dL_Kor[j] = 2;
                    if (dL[j] > 4)
                        dL_Kor[j] = 3;
                    if (dL[j] > 6)
                        dL_Kor[j] = 4;
                    if (dL[j] > 9)
                        dL_Kor[j] = 5;
                    if (dL[j] > 12)
                        dL_Kor[j] = 6;

                    //'Verschmutzung
                    for (i = Untergr[j]; i <= Obergr[j]; i++)
                        Merker[i] = "";

                    // Setting j to uob − 1 lets the loop's j++ resume right after the run, so one
                    // run yields at most one tone.
                    j = uob - 1;
                }
            }

            // Combined tones, processed from the top line down. For each tone, the energies of all
            // other tones inside its critical band are added to its own. If any were added (Merker
            // "f"), the sum is rated like a single tone against the same LT and LG.
            for (j = H; j >= Ober; j += -1)
            {
                if (dL[j] > 0)
                {
                    Lis[j] = Math.Pow(10, Ls[j] / 10);
                    for (i = j - 1; i >= Untergr[j]; i += -1)
                    {
                        if (dL[i] > 0)
                        {
                            Lis[j] = Lis[j] + Math.Pow(10, Ls[i] / 10);
                            Merker[j] = "f";
                        }
                    }

                    for (i = j + 1; i <= Obergr[j]; i++)
                    {
                        if (dL[i] > 0)
                        {
                            Lis[j] = Lis[j] + Math.Pow(10, Ls[i] / 10);
                            Merker[j] = "f";
                        }
                    }

                    // Only tones that share their band get Lis, dL2 and dL2_Kor. A lone tone keeps
                    // Lis = 0, and the output skips its combined-tone columns.
                    if (Merker[j] == "f")
                    {
                        Lis[j] = 10 * Math.Log10(Lis[j]) / Math.Log10(10);
                        dL2[j] = Lis[j] - LT[j] - LG[j];

                        dL2_Kor[j] = 0;
                        if (dL2[j] > 0)
                            dL2_Kor[j] = 1;
                        if (dL2[j] > 2)
                            dL2_Kor[j] = 2;
                        if (dL2[j] > 4)
                            dL2_Kor[j] = 3;
                        if (dL2[j] > 6)
                            dL2_Kor[j] = 4;
                        if (dL2[j] > 9)
                            dL2_Kor[j] = 5;
                        if (dL2[j] > 12)
                            dL2_Kor[j] = 6;
                    }
                    else
                        Lis[j] = 0;
                }
            }

            // Row 8 gets captions only. The caller starts reading at row 9, in columns 4–16.
            Cells[8, 4] = "Frequenz";
            Cells[8, 5] = "delta_fc";
            Cells[8, 6] = "f1";
            Cells[8, 7] = "f2";
            Cells[8, 8] = "LS";
            Cells[8, 9] = "LT";
            Cells[8, 10] = "LG";
            Cells[8, 11] = "av";
            Cells[8, 12] = "delta_L";
            Cells[8, 13] = "Tonzuschlag";
            Cells[8, 14] = "LT FG";
            Cells[8, 15] = "delta_L FG";
            Cells[8, 16] = "Tonzuschlag FG";
            orth = 0;
            // Tone rows start at row 9, one per line with dL > 0, in ascending frequency and
            // without gaps. The caller stops at the first empty frequency.
            k = 9;
            for (j = Ober; j <= H; j++)
            {
                if (dL[j] > 0)
                {
                    Cells[k, 4] = (object)Frequenz[j];
                    Cells[k, 5] = (object)Krbr[j];
                    Cells[k, 6] = (object)Unterfc[j];
                    Cells[k, 7] = (object)Oberfc[j];
                    Cells[k, 8] = (object)Li[j];
                    Cells[k, 9] = (object)Ls[j];
                    Cells[k, 10] = (object)LT[j];
                    Cells[k, 11] = (object)LG[j];
                    Cells[k, 12] = (object)dL[j];
                    Cells[k, 13] = (object)dL_Kor[j];
                    // Combined-tone columns 14–16 are written only for tones marked "f" above.
                    if (Merker[j] == "f")
                    {
                        Cells[k, 14] = (object)Lis[j];
                        Cells[k, 15] = (object)dL2[j];
                        Cells[k, 16] = (object)dL2_Kor[j];
                    }
                    // orth ends up as the largest single or combined class and is written to row 5
                    // as the overall result.
                    if (dL_Kor[j] > orth)
                        orth = dL_Kor[j];
                    if (dL2_Kor[j] > orth)
                        orth = dL2_Kor[j];
                    k = k + 1;
                }
            }

            Cells[5, 4] = "Maximaler Zuschlag:";
            Cells[5, 6] = (object)orth;

            return;
        }

        /// <summary>
        /// Evaluates the spectrum in Cells (rows 1 to rows−2, float frequencies in column 1, double
        /// levels in column 2) and returns a new 1000×100 grid; Cells itself is only read. Line
        /// spacing and range go to rows 2–3, and average dL and uncertainty to rows 4–5 when a tone
        /// exists. Captions sit at row 38 and the strongest result at row 39. From row 40 there is
        /// one row per single tone, then one per combined critical band. Lines below 50 Hz are
        /// skipped.
        /// </summary>
        public object[,] Auswerten_2015_04_engl(object[,] Cells) // based on VBA from ISO/CD 7779
        {
            //'Variablendefinition
            string label;
            int j, k, i, m, cnt, idx, pos, fak;
            int T1KOR, T2KOR, results;
            int Ober, H, emerk, uob, emerkCB, toneCount, IPtr;
            bool hoeher, Delkor;
            double EFFT, Unterfc, Oberfc, Mod, xxx, yyy;
            double cs2, sumcrit, savedUncertainty;
            double pp = 0;
            double FK = 0;
            double W6 = 0;
            double stdDev;

            // Working arrays are indexed by line number, and their 12900 entries bound the number
            // of lines. The zeros past the data end the scan that finds H.
            double[] Frequenz = new double[12900];
            double[] Ra = new double[Frequenz.Length];
            double[] LG = new double[Frequenz.Length];
            double[] Ls = new double[Frequenz.Length];
            double[] LsLin = new double[Frequenz.Length];
            double[] MERRA = new double[Frequenz.Length];
            int[] Untergr = new int[Frequenz.Length];
            int[] Obergr = new int[Frequenz.Length];
            double[] Sum1 = new double[Frequenz.Length];
            double[] Li = new double[Frequenz.Length];
            double[] SumCB = new double[Frequenz.Length];
            double[] markz1 = new double[501];
            double[] dL = new double[Frequenz.Length];
            double[] dLCB = new double[Frequenz.Length];
            bool[] mark = new bool[Frequenz.Length];
            double[] Maxergb = new double[151];
            int[] Maxfr = new int[151];
            string[] over = new string[151];
            int[] Lbr = new int[151];
            int[] markz1kor = new int[Frequenz.Length];
            double[] MaskSum = new double[Frequenz.Length];
            double[] MaskSumSq = new double[Frequenz.Length];
            double[] ToneSum = new double[Frequenz.Length];
            double[] ToneSumSq = new double[Frequenz.Length];
            double[] ToneUncertainty = new double[Frequenz.Length];
            double[] CBSum = new double[Frequenz.Length];
            double[] CBSumSq = new double[Frequenz.Length];
            double[] CBUncertainty = new double[Frequenz.Length];
            double[] MaxUncertaintyTone = new double[150];
            double[] MaxUncertaintyCB = new double[150];
            object[,] dev;

            //'Tonanalyse
            m = Cells.GetLength(0) - 2;

            // EFFT is the mean line spacing over the whole spectrum: (last − first)/(lines − 1).
            // 1601 lines from 0 to 2500 Hz give 1.5625 Hz.
            EFFT = ((float)Cells[m, 1] - (float)Cells[1, 1]) / (m - 1);

            for (j = 1; j <= m; j++)
            {
                Frequenz[j - 1] = (float)Cells[j, 1];
                // LG per line is −2 − log10(1 + (f/502)^2.5), about −2.82 at 1000 Hz. dL subtracts
                // it, so a negative LG raises dL.
                LG[j - 1] = -2 - Math.Log10(1 + Math.Pow(Frequenz[j - 1] / 502, 2.5)) / Math.Log10(10);
            }

            j = 1;
            if (Frequenz[j] == 0)
                j = 2;

            // Ober ends on the first line at or above 50 Hz, and H on the last line with a
            // non-zero frequency.
            Ober = j;
            while (Frequenz[j] > 0)
            {
                if (Frequenz[j] < 50)
                    Ober++;
                j++;
            }

            H = j - 1;

            for (j = Ober; j <= H; j++)
            {
                // Ra is the critical bandwidth, about 162.2 Hz at 1000 Hz. Unlike in AuswertenMPS,
                // the band is placed geometrically: its lower edge x solves x·(x + Ra) = f², so at
                // 1000 Hz it runs from about 922.2 to 1084.4 Hz.
                Ra[j] = 25 + 75 * Math.Pow(1 + 1.4 * Math.Pow(Frequenz[j] / 1000, 2), 0.69);
                Unterfc = (Math.Sqrt(Math.Pow(Ra[j], 2) + (4 * Math.Pow(Frequenz[j], 2))) - Ra[j]) / 2;
                Oberfc = Unterfc + Ra[j];
                // Each band scan restarts at index 2. Untergr is the last line below the lower
                // edge, one step outside the band; Obergr is the last line below the upper edge.
                i = 2;
                while (Frequenz[i] < Unterfc && i < H)
                    i++;
                Untergr[j] = i - 1;
                while (Frequenz[i] < Oberfc && i <= H)
                    i++;
                Obergr[j] = i - 1;
                // The first line whose band reaches the last or second-to-last line becomes the
                // new upper limit H. The loop runs only up to H, so it stops there, and lines
                // above it are never analysed.
                if (Obergr[j] >= H - 1)
                    H = j;
            }

            // Only one result column is evaluated: k = 1, with levels in grid column 2.
            results = 1;
            dev = new object[1000, 100];

            // dev is the grid returned to the caller. Only cells written below are non-null, and
            // the caller reads tone rows from row 40 on.
            dev[2, 1] = "Line distance:";
            dev[2, 4] = Math.Round(EFFT, 2).ToString() + " Hz";

            dev[3, 1] = "Frequency range:";
            dev[3, 4] = Math.Round(Frequenz[Ober], 1).ToString() + " bis" + Math.Round(Frequenz[H], 1).ToString() + " Hz";

            IPtr = 38; // here we start rows in the table

            for (k = 1; k <= results; k++)
            {
                toneCount = 0;
                // Accumulators for this result are reset before it is evaluated.
                for (j = 1; j <= m; j++)
                {
                    Sum1[j] = 0;
                    SumCB[j] = 0;
                    Li[j] = 0;
                    dL[j] = 0;
                    dLCB[j] = 0;
                    MaskSum[j] = 0;
                    MaskSumSq[j] = 0;
                    ToneSum[j] = 0;
                    ToneSumSq[j] = 0;
                    ToneUncertainty[j] = 0;
                    CBUncertainty[j] = 0;
                }
                for (j = 1; j <= m; j++)
                {
                    // Levels are read from column k + 1 and kept twice: as levels in Ls and as
                    // energies in LsLin.
                    Ls[j - 1] = (double)Cells[j, k + 1];
                    LsLin[j - 1] = Math.Pow(10, 0.1 * Ls[j - 1]);
                }

                for (j = Ober; j <= H; j++)
                {
                    // MERRA, the masking level per line, is found as in AuswertenMPS with three
                    // differences. A line is used when its level is at most Mod + 6, where Mod is
                    // the previous estimate. The centre line is always excluded. Lines below and
                    // above the centre are counted separately, and iteration continues only while
                    // both sides have at least 5 lines and the estimate still changes.
                    MERRA[j] = 1000;
                    do
                    {
                        T2KOR = 0;
                        T1KOR = 0;
                        Mod = MERRA[j];
                        MERRA[j] = 0;
                        for (i = Untergr[j]; i <= Obergr[j]; i++)
                        {
                            if (i != j && Ls[i] <= Mod + 6)
                            {
                                MERRA[j] = MERRA[j] + Math.Pow(10, Ls[i] / 10);
                                if (i < j)
                                    T1KOR++;
                                if (i > j)
                                    T2KOR++;
                            }
                        }

                        if (T1KOR + T2KOR > 0)
                            MERRA[j] = (10 * Math.Log10(MERRA[j] / (T1KOR + T2KOR)) / Math.Log10(10)) - 1.76;
                    } while (T2KOR > 4 && T1KOR > 4 && Mod != MERRA[j]);

                    // With fewer than 5 usable lines on either side, the previous estimate is
                    // kept. On the first pass that is 1000, which rules out any tone at that line.
                    if (T2KOR < 5 || T1KOR < 5)
                        MERRA[j] = Mod;

                    // MaskSum and MaskSumSq sum the energies and squared energies of the masking
                    // lines selected with the final Mod. They feed the uncertainty estimates
                    // below.
                    for (i = Untergr[j]; i <= Obergr[j]; i++)
                    {
                        if (i != j && Ls[i] <= Mod + 6)
                        {
                            MaskSum[j] = MaskSum[j] + Math.Pow(10, Ls[i] / 10);
                            MaskSumSq[j] = MaskSumSq[j] + Math.Pow(10, Ls[i] / 5);
                        }
                    }
                }

                for (j = Ober; j <= H; j++)
                {
                    // j moves forward while either neighbour is higher, stopping at H, so it rests
                    // on a local maximum.
                    while ((Ls[j + 1] > Ls[j] || Ls[j - 1] > Ls[j]) && j < H)
                        j++;

                    emerk = j;
                    hoeher = false;
                    // This walks left through the run above the peak's threshold plus 6. If any
                    // line there is higher than the peak (hoeher), the peak is not the run's
                    // maximum and is skipped.
                    while (Ls[j] > MERRA[emerk] + 6 && j >= Ober)
                    {
                        j--;
                        if (Ls[j] > Ls[emerk])
                            hoeher = true;
                    }

                    j = emerk;
                    if (!hoeher)
                    {
                        // This walks right to the end of the run, keeping the highest line in
                        // emerk. uob ends as the run's last line.
                        while (Ls[j] > MERRA[emerk] + 6 && j <= H)
                        {
                            if (Ls[j] > Ls[emerk])
                                emerk = j;
                            j++;
                        }

                        uob = j - 1;
                        j = emerk;
                        // The tone test uses the chosen line's own masking level: only lines more
                        // than 6 above it qualify.
                        if (Ls[j] > MERRA[j] + 6)
                        {
                            cnt = 1;
                            Sum1[j] = Math.Pow(10, Ls[j] / 10);
                            ToneSum[j] = Math.Pow(10, Ls[j] / 10);
                            ToneSumSq[j] = Math.Pow(10, Ls[j] / 5);
                            xxx = 100;
                            // On both sides, neighbours within 10 below the peak, above its
                            // threshold and inside its band are added: energies to Sum1 and
                            // ToneSum, squared energies to ToneSumSq. cnt counts the lines.
                            for (i = j - 1; Ls[i] > MERRA[j] + 6 && Ls[i] > Ls[j] - 10 && i >= Untergr[j]; i += -1)
                            {
                                Sum1[j] = Sum1[j] + Math.Pow(10, Ls[i] / 10);
                                ToneSum[j] = ToneSum[j] + Math.Pow(10, Ls[i] / 10);
                                ToneSumSq[j] = ToneSumSq[j] + Math.Pow(10, Ls[i] / 5);
                                // xxx and yyy measure the steepness of the low and high flanks,
                                // taken at the line just beyond the last neighbour. Each stays 100
                                // when that side has no neighbour. Here the low-side value is
                                // halved and the high-side value is not divided, whereas
                                // Auswerten_Mai2006 divides both by √2.
                                xxx = ((Ls[j] - Ls[i - 1]) * Frequenz[j]) / 2 / (Frequenz[j] - Frequenz[i - 1]);
                                cnt++;
                            }

                            yyy = 100;
                            for (i = j + 1; Ls[i] > MERRA[j] + 6 && Ls[i] > Ls[j] - 10 && i <= Obergr[j]; i++)
                            {
                                Sum1[j] = Sum1[j] + Math.Pow(10, Ls[i] / 10);
                                ToneSum[j] = ToneSum[j] + Math.Pow(10, Ls[i] / 10);
                                ToneSumSq[j] = ToneSumSq[j] + Math.Pow(10, Ls[i] / 5);
                                yyy = ((Ls[j] - Ls[i + 1]) * Frequenz[j]) / (Frequenz[i + 1] - Frequenz[j]);
                                cnt++;
                            }

                            // The tone is kept only if its width cnt·EFFT is at most 26·(1 +
                            // 0.001·f) Hz and both flank measures are at least 24. At 1000 Hz with
                            // 1.5625 Hz lines this allows at most 33 lines.
                            if (cnt * EFFT <= 26 * (1 + 0.001 * Frequenz[j]) && xxx >= 24 && yyy >= 24)
                            {
                                // 1.76 is subtracted only when the tone spans more than one line.
                                if (cnt == 1)
                                    Sum1[j] = 10 * Math.Log10(Sum1[j]) / Math.Log10(10);
                                else
                                    Sum1[j] = (10 * Math.Log10(Sum1[j]) / Math.Log10(10)) - 1.76;

                                // Li scales MERRA to the critical band by adding
                                // 10·log10(Ra/EFFT), about 20.2 for a 162.2 Hz band and 1.5625 Hz
                                // lines. dL is then Sum1 − Li − LG.
                                Li[j] = MERRA[j] + 10 * Math.Log10(Ra[j] / EFFT) / Math.Log10(10);
                                dL[j] = Sum1[j] - Li[j] - LG[j];
                                if (dL[j] > 0)
                                    toneCount++;
                                // Maxergb[k] and Maxfr[k] track the strongest result, and over[k]
                                // = "" marks it as a single tone.
                                if (dL[j] > Maxergb[k])
                                {
                                    Maxergb[k] = dL[j];
                                    Maxfr[k] = j;
                                    over[k] = "";
                                }

                                // The uncertainty of each tone is the square root of two parts
                                // added together. The first is 9 times the sum of the relative
                                // spreads ΣE²/(ΣE)² of the tone and masking energies. The second
                                // is (4.34·EFFT/Ra)².
                                ToneUncertainty[j] = Math.Sqrt((ToneSumSq[j] / Math.Pow(ToneSum[j], 2) + MaskSumSq[j] / Math.Pow(MaskSum[j], 2)) * Math.Pow(3, 2) + Math.Pow((4.34 * EFFT / Ra[j]), 2));
                            }

                            // j moves to the run's last line, so the loop's j++ continues just
                            // past it.
                            j = uob;
                        }
                    }
                }

                // Combined critical bands, processed from the highest tone down. For each tone j,
                // markz1 collects all tones inside its band, and emerkCB becomes the one with the
                // largest dL.
                for (j = H; j >= Ober; j += -1)
                {
                    SumCB[j] = 0;
                    if (dL[j] > 0)
                    {
                        // mark flags lines that belong to any tone in the band. It is cleared over
                        // this band before each tone.
                        for (cnt = Untergr[j]; cnt <= Obergr[j]; cnt++)
                            mark[cnt] = false;

                        emerkCB = j;
                        for (cnt = 1; cnt <= 500; cnt++)
                            markz1[cnt] = 0;

                        markz1[1] = j;
                        mark[j] = true;
                        cnt = 1;

                        for (i = Obergr[j]; i >= j + 1; i += -1)
                        {
                            if (dL[i] > 0)
                            {
                                if (dL[i] > dL[emerkCB])
                                    emerkCB = i;
                                cnt++;
                                markz1[cnt] = i;
                                mark[i] = true;
                            }
                        }

                        for (i = j - 1; i >= Untergr[j]; i += -1)
                        {
                            if (dL[i] > 0)
                            {
                                if (dL[i] > dL[emerkCB])
                                    emerkCB = i;
                                cnt++;
                                markz1[cnt] = i;
                                mark[i] = true;
                            }
                        }

                        // Each collected tone marks its own lines: neighbours within 10 below it
                        // and above its threshold plus 6, on both sides, limited to j's band.
                        for (idx = 1; idx <= cnt; idx++)
                        {
                            pos = (int)markz1[idx] + 1;
                            while (Ls[pos] >= MERRA[(int)markz1[idx]] + 6 && Ls[pos] >= Ls[(int)markz1[idx]] - 10 && pos <= Obergr[j])
                            {
                                mark[pos] = true;
                                pos++;
                            }

                            pos = (int)markz1[idx] - 1;
                            while (Ls[pos] >= MERRA[(int)markz1[idx]] + 6 && Ls[pos] >= Ls[(int)markz1[idx]] - 10 && pos >= Untergr[j])
                            {
                                mark[pos] = true;
                                pos--;
                            }
                        }

                        Delkor = false;
                        // Two tones, both below 1000 Hz, are combined only if they are close
                        // enough. The limit is 21·10^(1.2·|log10(f/212)|^1.8) Hz, where f is the
                        // frequency of the tone with the larger dL. At 212 Hz the limit is 21 Hz;
                        // at 500 Hz it is about 33.5 Hz, so tones at 500 and 540 Hz stay separate.
                        if (cnt == 2 && Frequenz[j] < 1000 && Frequenz[(int)markz1[2]] < 1000)
                        {
                            if (dL[j] > dL[(int)markz1[2]])
                                xxx = 21 * Math.Pow(10, 1.2 * Math.Pow(Math.Abs(Math.Log10(Frequenz[j] / 212) / Math.Log10(10)), 1.8));
                            else
                                xxx = 21 * Math.Pow(10, 1.2 * Math.Pow(Math.Abs(Math.Log10(Frequenz[(int)markz1[2]] / 212) / Math.Log10(10)), 1.8));

                            if (Math.Abs(Frequenz[j] - Frequenz[(int)markz1[2]]) > xxx)
                                Delkor = true;
                        }

                        // Combining needs at least two tones. The energies of the marked lines
                        // give SumCB[j], and 1.76 is subtracted when there are at least twice as
                        // many marked lines as tones.
                        if (cnt > 1 && !Delkor)
                        {
                            fak = 0;
                            for (i = Untergr[j]; i <= Obergr[j]; i++)
                            {
                                if (mark[i])
                                {
                                    fak++;
                                    SumCB[j] = SumCB[j] + LsLin[i];
                                    CBSum[j] = CBSum[j] + LsLin[i];
                                    CBSumSq[j] = CBSumSq[j] + Math.Pow(LsLin[i], 2);
                                }
                            }

                            SumCB[j] = 10 * Math.Log10(SumCB[j]) / Math.Log10(10);

                            if (fak >= 2 * cnt)
                                SumCB[j] = SumCB[j] - 1.76;

                            // The combined value is credited to emerkCB, the strongest tone.
                            // Several bands can contain that tone, so its previous value, level
                            // and uncertainty are saved and restored unless the new dLCB is
                            // higher. markz1kor records which band produced the value that is
                            // kept.
                            cs2 = dLCB[emerkCB];
                            sumcrit = SumCB[emerkCB];
                            dLCB[emerkCB] = SumCB[j] - Li[emerkCB] - LG[emerkCB];
                            SumCB[emerkCB] = SumCB[j];
                            savedUncertainty = CBUncertainty[emerkCB];
                            CBUncertainty[emerkCB] = Math.Sqrt((CBSumSq[j] / Math.Pow(CBSum[j], 2) + MaskSumSq[emerkCB] / Math.Pow(MaskSum[emerkCB], 2)) * Math.Pow(3, 2) + Math.Pow((4.34 * EFFT / Ra[emerkCB]), 2));

                            if (cs2 >= dLCB[emerkCB])
                            {
                                dLCB[emerkCB] = cs2;
                                SumCB[emerkCB] = sumcrit;
                                CBUncertainty[emerkCB] = savedUncertainty;
                            }
                            else
                            {
                                markz1kor[emerkCB] = j;
                            }

                            // A combined result can exceed the single-tone maximum. over[k] = "CB"
                            // then makes the summary and the reported uncertainty use the band
                            // value.
                            if (dLCB[emerkCB] > Maxergb[k])
                            {
                                Maxergb[k] = dLCB[emerkCB];
                                Maxfr[k] = emerkCB;
                                over[k] = "CB";
                            }
                        }
                    }
                }

                // Takes the uncertainty of the strongest result, from the tone or the band array
                // as over[k] says.
                if (over[k] == "CB")
                    MaxUncertaintyCB[k] = CBUncertainty[Maxfr[k]];
                else
                    MaxUncertaintyTone[k] = ToneUncertainty[Maxfr[k]];

                // dev[2, k + 1] has not been written at this point, so label is null and the row
                // title becomes "1: ". Str(1) returns " 1" with a leading sign space, which Mid(…,
                // 2) drops.
                label = dev[2, k + 1]?.ToString();
                // Captions go in row 38. The caller expects tone rows two rows further down, at
                // row 40.
                dev[IPtr, 2] = "Frequency";
                dev[IPtr, 3] = "delta_L";
                dev[IPtr, 4] = "Identifier CB";
                dev[IPtr, 5] = "Start of CB";
                dev[IPtr, 6] = "End of CB";
                dev[IPtr, 7] = "Ls";
                dev[IPtr, 8] = "LT";
                dev[IPtr, 9] = "LG";
                dev[IPtr, 10] = "av";
                dev[IPtr, 11] = "Uncertainty";

                IPtr = 1 + IPtr;
                dev[IPtr, 1] = Microsoft.VisualBasic.Strings.Mid(Microsoft.VisualBasic.Conversion.Str(k), 2) + ": " + label;
                // Lbr[k] remembers the summary row, 39, so it can be filled after the tone rows
                // are written.
                Lbr[k] = IPtr;

                // With no tone, only "no tone found" is written and pp gets 0.1, so the averaged
                // dL below becomes 10·log10(0.1) = −10.
                if (toneCount == 0)
                {
                    dev[IPtr, 4] = "no tone found";
                    IPtr = 3 + IPtr;
                    pp = pp + 0.1;
                }
                else
                {
                    // Single tones come first, in ascending frequency. Frequency and band edges
                    // are stored as boxed doubles, all other values as "###0.00" text in the
                    // current culture, and the uncertainty is multiplied by 1.645.
                    for (j = Ober; j <= H; j++)
                    {
                        if (dL[j] > 0)
                        {
                            IPtr = 1 + IPtr;
                            dev[IPtr, 2] = Frequenz[j];
                            dev[IPtr, 3] = Microsoft.VisualBasic.Strings.Format(dL[j], "###0.00");
                            dev[IPtr, 5] = Frequenz[Untergr[j]];
                            dev[IPtr, 6] = Frequenz[Obergr[j]];
                            dev[IPtr, 7] = Microsoft.VisualBasic.Strings.Format(MERRA[j], "###0.00");
                            dev[IPtr, 8] = Microsoft.VisualBasic.Strings.Format(Sum1[j], "###0.00");
                            dev[IPtr, 9] = Microsoft.VisualBasic.Strings.Format(Li[j], "###0.00");
                            dev[IPtr, 10] = Microsoft.VisualBasic.Strings.Format(LG[j], "###0.00");
                            dev[IPtr, 11] = Microsoft.VisualBasic.Strings.Format(ToneUncertainty[j] * 1.645, "###0.00");
                        }
                    }

                    // Then comes one row per combined band result, in ascending order of the tone
                    // it was credited to. Band edges and SumCB come from the band recorded in
                    // markz1kor; MERRA, Li and LG come from the credited tone itself.
                    for (j = Ober; j <= H; j++)
                    {
                        if (dLCB[j] > 0)
                        {
                            IPtr = 1 + IPtr;
                            dev[IPtr, 2] = Frequenz[j];
                            dev[IPtr, 3] = Microsoft.VisualBasic.Strings.Format(dLCB[j], "###0.00");
                            dev[IPtr, 4] = "CB";
                            dev[IPtr, 5] = Frequenz[Untergr[markz1kor[j]]];
                            dev[IPtr, 6] = Frequenz[Obergr[markz1kor[j]]];
                            dev[IPtr, 7] = Microsoft.VisualBasic.Strings.Format(MERRA[j], "###0.00");
                            dev[IPtr, 8] = Microsoft.VisualBasic.Strings.Format(SumCB[markz1kor[j]], "###0.00");
                            dev[IPtr, 9] = Microsoft.VisualBasic.Strings.Format(Li[j], "###0.00");
                            dev[IPtr, 10] = Microsoft.VisualBasic.Strings.Format(LG[j], "###0.00");
                            dev[IPtr, 11] = Microsoft.VisualBasic.Strings.Format(CBUncertainty[j] * 1.645, "###0.00");
                        }
                    }

                    // The summary row repeats the strongest result: its frequency, dL, "CB" or
                    // empty, and uncertainty.
                    dev[Lbr[k], 2] = Frequenz[Maxfr[k]];
                    dev[Lbr[k], 3] = Microsoft.VisualBasic.Strings.Format(Maxergb[k], "###0.00");
                    dev[Lbr[k], 4] = over[k];

                    // FK sums the energy of each result's maximum, and W6 sums the squares of that
                    // energy times its uncertainty. Together they give the energy-weighted
                    // uncertainty sqrt(W6)/FK. The two branches differ only in which uncertainty
                    // they use.
                    if (over[k] == "CB")
                    {
                        dev[Lbr[k], 11] = Microsoft.VisualBasic.Strings.Format(MaxUncertaintyCB[k] * 1.645, "###0.00");
                        FK = FK + Math.Pow(10, Maxergb[k] / 10);
                        W6 = W6 + Math.Pow(Math.Pow(10, Maxergb[k] / 10) * MaxUncertaintyCB[k], 2);
                    }
                    else
                    {
                        dev[Lbr[k], 11] = Microsoft.VisualBasic.Strings.Format(MaxUncertaintyTone[k] * 1.645, "###0.00");
                        FK = FK + Math.Pow(10, Maxergb[k] / 10);
                        W6 = W6 + Math.Pow(Math.Pow(10, Maxergb[k] / 10) * MaxUncertaintyTone[k], 2);
                    }

                    // pp collects the same energies. After the loop it is averaged over the
                    // results and turned back into a level, so a single result with dL 5.0 gives
                    // 10^0.5 ≈ 3.16 and returns to 5.0.
                    pp = pp + Math.Pow(10, Maxergb[k] / 10);
                    IPtr = 3 + IPtr;
                }
            }

            pp = 10 * Math.Log10(pp / results) / Math.Log10(10);

            // Rows 4 and 5 are written only when a tone was found, because FK stays 0 otherwise.
            if (FK > 0)
            {
                stdDev = Math.Sqrt(W6) / FK;
                dev[4, 1] = "Average Delta_L:";
                dev[4, 4] = Microsoft.VisualBasic.Conversion.Str(Microsoft.VisualBasic.Strings.Format(pp, "###0.00")) + " dB";
                dev[5, 1] = "Uncertainty:";
                dev[5, 4] = Microsoft.VisualBasic.Conversion.Str(Microsoft.VisualBasic.Strings.Format(stdDev * 1.645, "###0.00")) + " dB";
            }

            return dev;
        }

        /// <summary>
        /// Same algorithm and output layout as Auswerten_2015_04_engl (summary at row 39, tone rows
        /// from row 40), with three differences. Lines below 90 Hz are skipped. Both flank measures
        /// are divided by √2. The averaged dL is turned into a class from 0 to 6 at row 8, column
        /// 4, which the caller shows as the DINB2FFT adjustment. The returned grid is 1000×1000.
        /// </summary>
        public object[,] Auswerten_Mai2006(object[,] Cells) // DIN 2006
        {
            string label;
            int j, k, i, m, cnt, idx, pos, fak;
            int T1KOR, T2KOR, results;
            int Ober, H, emerk, uob, emerkCB, toneCount, IPtr;
            bool hoeher, Delkor;
            double EFFT, Unterfc, Oberfc, Mod, xxx, yyy;
            double cs2, sumcrit, savedUncertainty;
            double pp = 0;
            double FK = 0;
            double W6 = 0;
            double dev;
            int Classification;

            double[] Frequenz = new double[12900];
            double[] Ra = new double[Frequenz.Length];
            double[] LG = new double[Frequenz.Length];
            double[] Ls = new double[Frequenz.Length];
            double[] LsLin = new double[Frequenz.Length];
            double[] MERRA = new double[Frequenz.Length];
            int[] Untergr = new int[Frequenz.Length];
            int[] Obergr = new int[Frequenz.Length];
            double[] Sum1 = new double[Frequenz.Length];
            double[] Li = new double[Frequenz.Length];
            double[] SumCB = new double[Frequenz.Length];
            double[] markz1 = new double[501];
            double[] dL = new double[Frequenz.Length];
            double[] dLCB = new double[Frequenz.Length];
            bool[] mark = new bool[Frequenz.Length];
            double[] Maxergb = new double[151];
            int[] Maxfr = new int[151];
            string[] over = new string[151];
            int[] Lbr = new int[151];
            int[] markz1kor = new int[Frequenz.Length];
            double[] MaskSum = new double[Frequenz.Length];
            double[] MaskSumSq = new double[Frequenz.Length];
            double[] ToneSum = new double[Frequenz.Length];
            double[] ToneSumSq = new double[Frequenz.Length];
            double[] ToneUncertainty = new double[Frequenz.Length];
            double[] CBSum = new double[Frequenz.Length];
            double[] CBSumSq = new double[Frequenz.Length];
            double[] CBUncertainty = new double[Frequenz.Length];
            double[] MaxUncertaintyTone = new double[150];
            double[] MaxUncertaintyCB = new double[150];
            object[,] dir;

            //'Tonanalyse
            m = Cells.GetLength(0) - 2;

            EFFT = (((float)Cells[m, 1] - (float)Cells[1, 1]) / (m - 1));

            for (j = 1; j <= m; j++)
            {
                Frequenz[j - 1] = (float)Cells[j, 1];
                LG[j - 1] = -2 - Math.Log10(1 + Math.Pow(Frequenz[j - 1] / 502, 2.5)) / Math.Log10(10);
            }

            j = 1;
            if (Frequenz[j] == 0)
                j = 2;

            Ober = j;
            while (Frequenz[j] > 0)
            {
                // Only lines below 90 Hz advance Ober, so the analysed range starts at 90 Hz here.
                if (Frequenz[j] < 90)
                    Ober++;
                j++;
            }

            H = j - 1;

            for (j = Ober; j <= H; j++)
            {
                // The band is the same geometric critical band as in the ISO routine: at 1000 Hz,
                // Ra ≈ 162.2 Hz and the band runs from about 922.2 to 1084.4 Hz.
                Ra[j] = 25 + 75 * Math.Pow(1 + 1.4 * Math.Pow((Frequenz[j] / 1000), 2), 0.69);
                Unterfc = ((Math.Sqrt((Math.Pow(Ra[j], 2)) + (4 * (Math.Pow(Frequenz[j], 2))))) - Ra[j]) / 2;
                Oberfc = Unterfc + Ra[j];
                i = 2;
                while (Frequenz[i] < Unterfc && i < H)
                    i++;
                Untergr[j] = i - 1;
                while (Frequenz[i] < Oberfc && i <= H)
                    i++;
                Obergr[j] = i - 1;
                // As in the ISO routine, H is cut back at the first line whose band reaches the
                // top of the spectrum.
                if (Obergr[j] >= H - 1)
                    H = j;
            }

            results = 1;
            dir = new object[1000, 1000];

            dir[2, 1] = "Line distance:";
            dir[2, 4] = Math.Round(EFFT, 2).ToString() + " Hz";

            dir[3, 1] = "Frequency range:";
            dir[3, 4] = Math.Round(Frequenz[Ober], 1).ToString() + " bis" + Math.Round(Frequenz[H], 1).ToString() + " Hz";

            IPtr = 38;

            for (k = 1; k <= results; k++)
            {
                toneCount = 0;
                for (j = 1; j <= m; j++)
                {
                    Sum1[j] = 0;
                    SumCB[j] = 0;
                    Li[j] = 0;
                    dL[j] = 0;
                    dLCB[j] = 0;
                    MaskSum[j] = 0;
                    MaskSumSq[j] = 0;
                    ToneSum[j] = 0;
                    ToneSumSq[j] = 0;
                    ToneUncertainty[j] = 0;
                    CBUncertainty[j] = 0;
                }

                for (j = 1; j <= m; j++)
                {
                    Ls[j - 1] = (double)(Cells[j, k + 1]);
                    LsLin[j - 1] = Math.Pow(10, 0.1 * Ls[j - 1]);
                }

                // The MERRA iteration is the same as in the ISO routine: the centre line is
                // excluded, at least 5 lines are needed on each side, and 1000 is the starting
                // estimate.
                for (j = Ober; j <= H; j++)
                {
                    MERRA[j] = 1000;
                    do
                    {
                        T2KOR = 0;
                        T1KOR = 0;
                        Mod = MERRA[j];
                        MERRA[j] = 0;
                        for (i = Untergr[j]; i <= Obergr[j]; i++)
                        {
                            if (i != j && Ls[i] <= Mod + 6)
                            {
                                MERRA[j] = MERRA[j] + Math.Pow(10, Ls[i] / 10);
                                if (i < j)
                                    T1KOR++;
                                if (i > j)
                                    T2KOR++;
                            }
                        }
                        if (T1KOR + T2KOR > 0)
                        {
                            MERRA[j] = (10 * Math.Log10(MERRA[j] / (T1KOR + T2KOR)) / Math.Log10(10)) - 1.76;
                        }
                    } while (T2KOR > 4 && T1KOR > 4 && Mod != MERRA[j]);

                    if (T2KOR < 5 || T1KOR < 5)
                        MERRA[j] = Mod;
                    for (i = Untergr[j]; i <= Obergr[j]; i++)
                    {
                        if (i != j && Ls[i] <= Mod + 6)
                        {
                            MaskSum[j] = MaskSum[j] + Math.Pow(10, Ls[i] / 10);
                            MaskSumSq[j] = MaskSumSq[j] + Math.Pow(10, Ls[i] / 5);
                        }
                    }
                }

                for (j = Ober; j <= H; j++)
                {
                    while ((Ls[j + 1] > Ls[j] || Ls[j - 1] > Ls[j]) && j < H)
                        j++;

                    emerk = j;
                    hoeher = false;
                    while (Ls[j] > MERRA[emerk] + 6 && j >= Ober)
                    {
                        j--;
                        if (Ls[j] > Ls[emerk])
                            hoeher = true;
                    }

                    j = emerk;
                    if (!hoeher)
                    {
                        while (Ls[j] > MERRA[emerk] + 6 && j <= H)
                        {
                            if (Ls[j] > Ls[emerk])
                                emerk = j;
                            j++;
                        }

                        uob = j - 1;
                        j = emerk;

                        if (Ls[j] > MERRA[j] + 6)
                        {
                            cnt = 1;
                            Sum1[j] = Math.Pow(10, Ls[j] / 10);
                            ToneSum[j] = Math.Pow(10, Ls[j] / 10);
                            ToneSumSq[j] = Math.Pow(10, Ls[j] / 5);
                            xxx = 100.0;
                            for (i = j - 1; Ls[i] > MERRA[j] + 6 && Ls[i] > Ls[j] - 10 && i >= Untergr[j]; i += -1)
                            {
                                Sum1[j] = Sum1[j] + Math.Pow(10, Ls[i] / 10);
                                ToneSum[j] = ToneSum[j] + Math.Pow(10, Ls[i] / 10);
                                ToneSumSq[j] = ToneSumSq[j] + Math.Pow(10, Ls[i] / 5);
                                // The low-flank steepness is divided by √2 here, where the ISO
                                // routine divides by 2. A drop of 20 over 2 Hz at 1000 Hz gives
                                // about 7071.
                                xxx = ((Ls[j] - Ls[i - 1]) * Frequenz[j]) / Math.Sqrt(2) / (Frequenz[j] - Frequenz[i - 1]);
                                cnt = cnt + 1;
                            }

                            yyy = 100;
                            for (i = j + 1; Ls[i] > MERRA[j] + 6 && Ls[i] > Ls[j] - 10 && i <= Obergr[j]; i++)
                            {
                                Sum1[j] = Sum1[j] + Math.Pow(10, Ls[i] / 10);
                                ToneSum[j] = ToneSum[j] + Math.Pow(10, Ls[i] / 10);
                                ToneSumSq[j] = ToneSumSq[j] + Math.Pow(10, Ls[i] / 5);
                                // The high flank is also divided by √2, where the ISO routine
                                // leaves it undivided, so both flanks face the same 24 limit on
                                // the same scale.
                                yyy = ((Ls[j] - Ls[i + 1]) * Frequenz[j]) / Math.Sqrt(2) / (Frequenz[i + 1] - Frequenz[j]);
                                cnt = cnt + 1;
                            }

                            // Same width and flank criteria as the ISO routine: at 1000 Hz with
                            // 1.5625 Hz lines, at most 33 lines.
                            if (cnt * EFFT <= 26 * (1 + 0.001 * Frequenz[j]) && xxx >= 24 && yyy >= 24)
                            {
                                if (cnt == 1)
                                {
                                    Sum1[j] = 10 * Math.Log10(Sum1[j]) / Math.Log10(10);
                                }
                                else
                                {
                                    Sum1[j] = (10 * Math.Log10(Sum1[j]) / Math.Log10(10)) - 1.76;
                                }

                                Li[j] = MERRA[j] + 10 * Math.Log10(Ra[j] / EFFT) / Math.Log10(10);
                                dL[j] = Sum1[j] - Li[j] - LG[j];
                                if (dL[j] > 0)
                                    toneCount++;
                                if (dL[j] > Maxergb[k])
                                {
                                    Maxergb[k] = dL[j];
                                    Maxfr[k] = j;
                                    over[k] = "";
                                }
                                // Same per-tone uncertainty formula as the ISO routine, built from
                                // the spreads of tone and masking energies.
                                ToneUncertainty[j] = Math.Sqrt((ToneSumSq[j] / Math.Pow(ToneSum[j], 2) + MaskSumSq[j] / Math.Pow(MaskSum[j], 2)) * Math.Pow(3, 2) + Math.Pow((4.34 * EFFT / Ra[j]), 2));
                            }

                            j = uob;
                        }
                    }
                }

                // Combined critical bands are handled as in the ISO routine, including the
                // close-tone distance rule and keeping only the highest dLCB for each credited
                // tone.
                for (j = H; j >= Ober; j += -1)
                {
                    SumCB[j] = 0;
                    if (dL[j] > 0)
                    {
                        for (cnt = Untergr[j]; cnt <= Obergr[j]; cnt++)
                            mark[cnt] = false;
                        emerkCB = j;
                        for (cnt = 1; cnt <= 500; cnt++)
                            markz1[cnt] = 0;
                        markz1[1] = j;
                        mark[j] = true;
                        cnt = 1;

                        for (i = Obergr[j]; i >= j + 1; i += -1)
                        {
                            if (dL[i] > 0)
                            {
                                if (dL[i] > dL[emerkCB])
                                    emerkCB = i;
                                cnt = cnt + 1;
                                markz1[cnt] = i;
                                mark[i] = true;
                            }
                        }

                        for (i = j - 1; i >= Untergr[j]; i += -1)
                        {
                            if (dL[i] > 0)
                            {
                                if (dL[i] > dL[emerkCB])
                                    emerkCB = i;
                                cnt = cnt + 1;
                                markz1[cnt] = i;
                                mark[i] = true;
                            }
                        }

                        for (idx = 1; idx <= cnt; idx++)
                        {
                            pos = (int)markz1[idx] + 1;
                            while (Ls[pos] >= MERRA[(int)markz1[idx]] + 6 && Ls[pos] >= Ls[(int)markz1[idx]] - 10 && pos <= Obergr[j])
                            {
                                mark[pos] = true;
                                pos++;
                            }

                            pos = (int)markz1[idx] - 1;
                            while (Ls[pos] >= MERRA[(int)markz1[idx]] + 6 && Ls[pos] >= Ls[(int)markz1[idx]] - 10 && pos >= Untergr[j])
                            {
                                mark[pos] = true;
                                pos--;
                            }
                        }

                        Delkor = false;

                        if (cnt == 2 && Frequenz[j] < 1000 && Frequenz[(int)markz1[2]] < 1000)
                        {
                            if (dL[j] > dL[(int)markz1[2]])
                                xxx = 21 * Math.Pow(10, 1.2 * Math.Pow(Math.Abs(Math.Log10(Frequenz[j] / 212) / Math.Log10(10)), 1.8));
                            else
                                xxx = 21 * Math.Pow(10, 1.2 * Math.Pow(Math.Abs(Math.Log10(Frequenz[(int)markz1[2]] / 212) / Math.Log10(10)), 1.8));
                            if (Math.Abs(Frequenz[j] - Frequenz[(int)markz1[2]]) > xxx)
                                Delkor = true;
                        }

                        if (cnt > 1 && !Delkor)
                        {
                            fak = 0;
                            for (i = Untergr[j]; i <= Obergr[j]; i++)
                            {
                                if (mark[i])
                                {
                                    fak++;
                                    SumCB[j] = SumCB[j] + LsLin[i];
                                    CBSum[j] = CBSum[j] + LsLin[i];
                                    CBSumSq[j] = CBSumSq[j] + Math.Pow(LsLin[i], 2);
                                }
                            }
                            SumCB[j] = 10 * Math.Log10(SumCB[j]) / Math.Log10(10);
                            if (fak >= 2 * cnt)
                                SumCB[j] = SumCB[j] - 1.76;
                            // Saves the current band result of emerkCB so it can be restored if
                            // this band's dLCB is not higher.
                            cs2 = dLCB[emerkCB];
                            sumcrit = SumCB[emerkCB];
                            dLCB[emerkCB] = SumCB[j] - Li[emerkCB] - LG[emerkCB];
                            SumCB[emerkCB] = SumCB[j];
                            savedUncertainty = CBUncertainty[emerkCB];
                            CBUncertainty[emerkCB] = Math.Sqrt((CBSumSq[j] / Math.Pow(CBSum[j], 2) + MaskSumSq[emerkCB] / Math.Pow(MaskSum[emerkCB], 2)) * Math.Pow(3, 2) + Math.Pow((4.34 * EFFT / Ra[emerkCB]), 2));

                            if (cs2 >= dLCB[emerkCB])
                            {
                                dLCB[emerkCB] = cs2;
                                SumCB[emerkCB] = sumcrit;
                                CBUncertainty[emerkCB] = savedUncertainty;
                            }
                            else
                            {
                                markz1kor[emerkCB] = j;
                            }
                            if (dLCB[emerkCB] > Maxergb[k])
                            {
                                Maxergb[k] = dLCB[emerkCB];
                                Maxfr[k] = emerkCB;
                                over[k] = "CB";
                            }
                        }
                    }
                }

                if (over[k] == "CB")
                    MaxUncertaintyCB[k] = CBUncertainty[Maxfr[k]];
                else
                    MaxUncertaintyTone[k] = ToneUncertainty[Maxfr[k]];

                // As in the ISO routine, dir[2, k + 1] is empty, so the summary title becomes "1:
                // ".
                label = dir[2, k + 1]?.ToString();

                dir[IPtr, 2] = "Frequency";
                dir[IPtr, 3] = "delta_L";
                dir[IPtr, 4] = "Identifier CB";
                dir[IPtr, 5] = "Start of CB";
                dir[IPtr, 6] = "End of CB";
                dir[IPtr, 7] = "Ls";
                dir[IPtr, 8] = "LT";
                dir[IPtr, 9] = "LG";
                dir[IPtr, 10] = "av";
                dir[IPtr, 11] = "Uncertainty";


                IPtr = 1 + IPtr;
                dir[IPtr, 1] = Microsoft.VisualBasic.Strings.Mid(Microsoft.VisualBasic.Conversion.Str(k), 2)
                              + ": " + label;
                Lbr[k] = IPtr;

                // A spectrum without tones leaves pp at 0.1, which averages to −10 below and
                // therefore gives class 0.
                if (toneCount == 0)
                {
                    dir[IPtr, 4] = "no tone found";
                    IPtr = 3 + IPtr;
                    pp = pp + 0.1;
                }
                else
                {
                    for (j = Ober; j <= H; j++)
                    {
                        if (dL[j] > 0)
                        {
                            IPtr = 1 + IPtr;

                            dir[IPtr, 2] = Frequenz[j];
                            dir[IPtr, 3] = Microsoft.VisualBasic.Strings.Format(dL[j], "###0.00");
                            dir[IPtr, 5] = Frequenz[Untergr[j]];
                            dir[IPtr, 6] = Frequenz[Obergr[j]];
                            dir[IPtr, 7] = Microsoft.VisualBasic.Strings.Format(MERRA[j], "###0.00");
                            dir[IPtr, 8] = Microsoft.VisualBasic.Strings.Format(Sum1[j], "###0.00");
                            dir[IPtr, 9] = Microsoft.VisualBasic.Strings.Format(Li[j], "###0.00");
                            dir[IPtr, 10] = Microsoft.VisualBasic.Strings.Format(LG[j], "###0.00");
                            dir[IPtr, 11] = Microsoft.VisualBasic.Strings.Format(ToneUncertainty[j] * 1.645, "###0.00");
                        }
                    }
                    for (j = Ober; j <= H; j++)
                    {
                        if (dLCB[j] > 0)
                        {
                            IPtr = 1 + IPtr;
                            dir[IPtr, 2] = Frequenz[j];
                            dir[IPtr, 3] = Microsoft.VisualBasic.Strings.Format(dLCB[j], "###0.00");
                            dir[IPtr, 4] = "CB";
                            dir[IPtr, 5] = Frequenz[Untergr[markz1kor[j]]];
                            dir[IPtr, 6] = Frequenz[Obergr[markz1kor[j]]];
                            dir[IPtr, 7] = Microsoft.VisualBasic.Strings.Format(MERRA[j], "###0.00");
                            dir[IPtr, 8] = Microsoft.VisualBasic.Strings.Format(SumCB[markz1kor[j]], "###0.00");
                            dir[IPtr, 9] = Microsoft.VisualBasic.Strings.Format(Li[j], "###0.00");
                            dir[IPtr, 10] = Microsoft.VisualBasic.Strings.Format(LG[j], "###0.00");
                            dir[IPtr, 11] = Microsoft.VisualBasic.Strings.Format(CBUncertainty[j] * 1.645, "###0.00");
                        }
                    }
                    // The summary row at Lbr[k] (row 39) repeats the strongest result.
                    dir[Lbr[k], 2] = Frequenz[Maxfr[k]];
                    dir[Lbr[k], 3] = Microsoft.VisualBasic.Strings.Format(Maxergb[k], "###0.00");
                    dir[Lbr[k], 4] = over[k];

                    if (over[k] == "CB")
                    {
                        dir[Lbr[k], 11] = Microsoft.VisualBasic.Strings.Format(MaxUncertaintyCB[k] * 1.645, "###0.00");
                        FK = FK + Math.Pow(10, Maxergb[k] / 10);
                        W6 = W6 + Math.Pow(Math.Pow(10, Maxergb[k] / 10) * MaxUncertaintyCB[k], 2);
                    }
                    else
                    {
                        dir[Lbr[k], 11] = Microsoft.VisualBasic.Strings.Format(MaxUncertaintyTone[k] * 1.645, "###0.00");
                        FK = FK + Math.Pow(10, Maxergb[k] / 10);
                        W6 = W6 + Math.Pow(Math.Pow(10, Maxergb[k] / 10) * MaxUncertaintyTone[k], 2);
                    }

                    pp = pp + Math.Pow(10, Maxergb[k] / 10);
                    IPtr = 3 + IPtr;
                }
            }

            // The energy sum goes back to a level, averaged over the single result; a result with
            // dL 7.3 keeps 7.3.
            pp = 10 * Math.Log10(pp / results) / Math.Log10(10);

            // dev here is the energy-weighted uncertainty sqrt(W6)/FK, set to 0 when no tone was
            // found.
            if (FK > 0)
            {
                dev = Math.Sqrt(W6) / FK;
            }
            else
            {
                dev = 0;
            }

            // The class follows from the averaged dL with strict thresholds: above 0 → 1, above 2
            // → 2, above 4 → 3, above 6 → 4, above 9 → 5, above 12 → 6. A dL of 7.3 gives 4, and
            // the −10 of a spectrum without tones gives 0.
            Classification = 0;
            if (pp > 0)
                Classification = 1;
            if (pp > 2)
                Classification = 2;
            if (pp > 4)
                Classification = 3;
            if (pp > 6)
                Classification = 4;
            if (pp > 9)
                Classification = 5;
            if (pp > 12)
                Classification = 6;

            // The class is stored as a boxed int because the caller unboxes row 8, column 4 with
            // (Int32), so it must stay an int.
            dir[8, 1] = "Resultierender Tonzuschlag:";
            dir[8, 4] = Classification;

            if (FK > 0)
            {
                dir[4, 1] = "Average Delta_L:";
                dir[4, 4] = Microsoft.VisualBasic.Conversion.Str(Microsoft.VisualBasic.Strings.Format(pp, "###0.00")) + " dB";
                dir[5, 1] = "Uncertainty:";
                dir[5, 4] = Microsoft.VisualBasic.Conversion.Str(Microsoft.VisualBasic.Strings.Format(dev * 1.645, "###0.00")) + " dB";
            }

            return dir;
        }


        /// <summary>
        /// Joins the texts for each StatusCode flag set on an FFTTone engine, in a fixed order
        /// (noise pause, border, twin peaks, zoom), separated by " , ". With TwinPeaks and
        /// ZoomInNeeded set, the result is the TwinPeaks text, " , ", then the ZoomInNeeded text.
        /// It returns an empty string when no flag is set. It is called only for ISO1996FFT, where
        /// smBPA is set.
        /// </summary>
        private string CalculateStatusIndication(FFTTone m_fftTone)
        {
            string result = string.Empty;

            // Each flag is tested by masking StatusCode, so several flags can be reported
            // together.
            if ((m_fftTone.StatusCode & StatusCodeIndicators.NoisePauseWiderThanCriticalBand) == StatusCodeIndicators.NoisePauseWiderThanCriticalBand)
            {
                if (!string.IsNullOrEmpty(result))
                    result += " , ";
                result += GetText("NPWiderThanCB");
            }

            if ((m_fftTone.StatusCode & StatusCodeIndicators.ToneTooCloseToBorder) == StatusCodeIndicators.ToneTooCloseToBorder)
            {
                if (!string.IsNullOrEmpty(result))
                    result += " , ";
                result += GetText("ToneTooCloseToBorder");
            }

            if ((m_fftTone.StatusCode & StatusCodeIndicators.TwinPeaks) == StatusCodeIndicators.TwinPeaks)
            {
                if (!string.IsNullOrEmpty(result))
                    result += " , ";
                result += GetText("TwinPeaks");
            }

            if ((m_fftTone.StatusCode & StatusCodeIndicators.ZoomInNeeded) == StatusCodeIndicators.ZoomInNeeded)
            {
                if (!string.IsNullOrEmpty(result))
                    result += " , ";
                result += GetText("ZoomInNeeded");
            }

            // An empty result adds only a blank line to ToneAnalysisStatus when earlier text
            // exists, because the caller always inserts the newline separator.
            return result;
        }
    }
}
