/*
 * Settings shared across the application: language, theme, decimal places, window layout, export
 * choices, tool paths, device addresses, map weather ranges, tone assessment bands, graph scaling,
 * building acoustics units and report options, residual and background calculations, and Lden
 * periods. Besides PropertyChanged, several settings have their own event so that subscribers can
 * react to just that change. Nearly all members are read-write properties, and Save is the only
 * method.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.ViewModels;
using MvvmCross.ViewModels;
using System.Windows;

namespace DORRIBEX.Shared.WPF.Services
{
    public interface IProgramSettings
    {
        /// <summary>
        /// The event is declared here because the interface does not extend INotifyPropertyChanged,
        /// so code that holds an IProgramSettings subscribes through it.
        /// </summary>
        event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Each of these events matches one setting, for example DecimalPlacesChanged with
        /// CurrentDecimalPlaces and ThemeModeChanged with CurrentThemeMode.
        /// </summary>
        event EventHandler LanguageChanged;
        event EventHandler DecimalPlacesChanged;
        event EventHandler ImpulseDecimationChanged;
        event EventHandler ToneAssessmentSetupChanged;
        event EventHandler ReportFormatChanged;
        event EventHandler EngineeringUnitChanged;
        event EventHandler VibrationUnitChanged;
        event EventHandler ThemeModeChanged;

        #region Main settings

        string CurrentLanguage { get; set; }
        BKThemeMode CurrentThemeMode { get; set; }
        /// <summary>
        /// This is stored as a short, and the interface sets no bound on the number of places.
        /// </summary>
        short CurrentDecimalPlaces { get; set; }
        ExportType ExportType { get; set; }
        ExcelFormat ExcelFormat { get; set; }
        bool OpenFileExplorerAfterExport { get; set; }
        bool OpenExcelAfterExport { get; set; }
        bool UseExcelMasterFile { get; set; }
        string ExcelMasterFile { get; set; }
        string ExportFolder { get; set; }
        string ExportReportFolder { get; set; }
        bool UseInvariantExportLanguage { get; set; }
        bool ExportFastLoggingData { get; set; }
        bool ExportImpulseAnalysis { get; set; }
        bool ExportAnnotationsAndSignalRecordings { get; set; }
        bool ExportConvertToWav { get; set; }
        bool ExportMergeAudioFiles { get; set; }
        /// <summary>
        /// Locations of the FFplay and FFmpeg programs.
        /// </summary>
        string FFplayPath { get; set; }
        string FFmpegPath { get; set; }
        /// <summary>
        /// Unlike every other main setting, this one is get-only, so callers cannot change it.
        /// </summary>
        string UpdateUrl { get; }
        string ProjectFolder { get; set; }
        /// <summary>
        /// RestoreBounds keeps the normal-size window rectangle and Maximized keeps the window
        /// state; both are needed to restore a window.
        /// </summary>
        Rect RestoreBounds { get; set; }
        bool Maximized { get; set; }
        string LastIPAddress { get; set; }
        string UsbIpAddress { get; set; }
        double LeftSidePanelWidth { get; set; }
        double RightSidePanelWidth { get; set; }
        /// <summary>
        /// The setter replaces the whole dictionary, so changing one entry in place raises no
        /// property change.
        /// </summary>
        Dictionary<string, bool> SidebarExpandedStates { get; set; }
        short DigitalGain { get; set; }
        bool EulaAccepted { get; set; }
        bool ShowExportOfRawStatisticsOption { get; set; }

        void Save();

        #endregion

        #region Map settings
        /// <summary>
        /// Each Low/High pair bounds one weather quantity, and nothing here requires Low to be at
        /// most High.
        /// </summary>
        int WindDirectionLow { get; set; }
        int WindDirectionHigh { get; set; }
        double WindSpeedLow { get; set; }
        double WindSpeedHigh { get; set; }
        double RainfallLow { get; set; }
        double RainfallHigh { get; set; }
        MvxObservableCollection<WeatherUnit> WeatherUnits { get; set; }
        Dictionary<string, string> WinWordProcessRunning { get; set; }
        #endregion

        #region Assessment settings
        /// <summary>
        /// Tone assessment uses Low, Mid and High bands, and each band has a level difference and a
        /// band range given by its low and high ends.
        /// </summary>
        ToneAssesmentStandards ToneAssessmentStandard { get; set; }
        ToneAssesmentContours ToneAssessmentContour { get; set; }
        double ToneAssessmentLevelDifferenceLow { get; set; }
        double ToneAssessmentSelectedBandrangeLowLow { get; set; }
        double ToneAssessmentSelectedBandrangeLowHigh { get; set; }
        double ToneAssessmentLevelDifferenceMid { get; set; }
        double ToneAssessmentSelectedBandrangeMidLow { get; set; }
        double ToneAssessmentSelectedBandrangeMidHigh { get; set; }
        double ToneAssessmentLevelDifferenceHigh { get; set; }
        double ToneAssessmentSelectedBandrangeHighLow { get; set; }
        double ToneAssessmentSelectedBandrangeHighHigh { get; set; }
        double ToneSeekCriterion { get; set; }
        /// <summary>
        /// This is kept apart from ToneAssessmentStandard, so FFT assessment can use a different
        /// standard.
        /// </summary>
        ToneAssesmentStandards ToneAssessmentStandardFFT { get; set; }
        double MinimumDuration { get; set; }
        double ToneSearchSelectedBandrangeLow { get; set; }
        double ToneSearchSelectedBandrangeHigh { get; set; }
        #endregion

        #region Graph settings
        /// <summary>
        /// This is get-only: callers add or remove names in place, and the observable collection
        /// reports those changes as collection changes, not as a property change.
        /// </summary>
        MvxObservableCollection<string> HiddenMeasurementTableParameters { get; }
        bool Prefer10ms { get; set; }
        int MinimumKI { get; set; }
        FFTYScalings FFTYScaling { get; set; }
        AxisScalings FFTXScaling { get; set; }
        AxisScalings YAxisScaling { get; set; }
        #endregion

        /// <summary>
        /// Pairs with ImpulseDecimationChanged.
        /// </summary>
        bool ImpulseDecimation { get; set; }
        bool ConnectionOptionsHttp { get; set; }
        bool AllowDataSharing { get; set; }
        bool UseEngineeringUnit { get; set; }
        // Building acoustics: units, spread and uncertainty (situation and coverage indexes) of the results.
        event EventHandler UseImperialUnitsChanged;
        event EventHandler ShowStandardDeviationChanged;
        event EventHandler UncertaintyChanged;
        /// <summary>
        /// These settings pair with the three events above, and UncertaintyChanged covers Situation
        /// and Coverage.
        /// </summary>
        bool UseImperialUnits { get; set; }
        bool ShowStandardDeviation { get; set; }
        int Situation { get; set; }
        int Coverage { get; set; }
        bool ReportSettingsIncludePartitionGeometries { get; set; }
        // Building acoustics report (logo, signature, institute) and export choices.
        string LogoFile { get; set; }
        string SignatureFile { get; set; }
        string ReportSettingsSignature { get; set; }
        string ReportSettingsTestInstitute { get; set; }
        /// <summary>
        /// These flags are kept separate from LogoFile and SignatureFile, so a chosen path is kept
        /// while its use is switched off.
        /// </summary>
        bool UseLogoFile { get; set; }
        bool UseSignatureFile { get; set; }
        bool ReportSettingsIncludeMethodEquipment { get; set; }
        bool ReportSettingsIncludeResultSummary { get; set; }
        bool ReportSettingsUseBitmaps { get; set; }
        bool ExportL1 { get; set; }
        bool ExportL2 { get; set; }
        bool ExportB2 { get; set; }
        bool ExportBck { get; set; }
        bool ExportT2Spectra { get; set; }
        bool ExportT2Decay { get; set; }
        bool ExportSPC { get; set; }
        bool ExportSetup { get; set; }
        bool ExportResult { get; set; }
        bool ExportAnnotations { get; set; }
        bool ExportAsSeparate { get; set; }
        /// <summary>
        /// Same shape as SidebarExpandedStates, for property panel sections.
        /// </summary>
        Dictionary<string, bool> PropertyPanelExpandedStates { get; set; }
        VibrationUnitType VibrationUnit { get; set; }
        /// <summary>
        /// Its type is nested in ReportViewModel, which ties this interface to that view model.
        /// </summary>
        ReportViewModel.Format ReportFormat { get; set; }
        bool ReportSettingsHideCursorValues { get; set; }
        int FFTLines { get; set; }
        int FFTSpan { get; set; }
        int NoHarmonics { get; set; }
        int NoSidebands { get; set; }
        double SidebandsWidth { get; set; }
        bool ShowMainProfileView { get; set; }
        bool ShowMainSpectrumView { get; set; }
        bool ShowMainTableView { get; set; }
        bool ResidualSettingsCorrectForResidual { get; set; }

        #region Netproto 3 improvements

        /// <summary>
        /// The standard, the accepted range of level differences and a cap on the correction.
        /// </summary>
        ResidualCorrectionStandards ResidualCorrectionStandard { get; set; }
        double MinimumLevelDifference { get; set; }
        double MaximumLevelDifference { get; set; }
        double ResidualMaximumCorrection { get; set; }
        int TimeBlocksDuration { get; set; }
        double Percentile { get; set; }
        bool CalculateBackgroundSound { get; set; }
        SumMethods BackgroundSumMethod { get; set; }

        #endregion

        #region Netproto 4 improvements (Lden calculation)

        /// <summary>
        /// Starts of the day, evening and night periods, and the penalties added to evening and
        /// night levels in the Lden day-evening-night level.
        /// </summary>
        int LdenDayStart { get; set; }
        int LdenEveningStart { get; set; }
        int LdenNightStart { get; set; }
        double LdenEveningPenalty { get; set; }
        double LdenNightPenalty { get; set; }

        #endregion
    }
}
