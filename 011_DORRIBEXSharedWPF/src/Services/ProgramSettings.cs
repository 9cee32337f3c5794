/*
 * Holds the application's user preferences as bindable properties and keeps them in a Settings.xml
 * file inside a per-application folder under the user's Documents folder. The constructor seeds a
 * few defaults, runs Load and only then publishes the object through the static Instance. Load
 * reads a flat list of name/value SettingsParameter entries and pushes each value through its
 * property setter while a Loading flag makes Save return at once. Save rebuilds the whole list
 * from the current property values and overwrites the file; some setters call it immediately and
 * raise a change event, while the rest are persisted only when some later Save runs. Most numbers
 * are written and read with the invariant culture, and collections and dictionaries travel as JSON
 * strings inside the XML entries.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows;
using System.Xml.Serialization;
using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.ViewModels;
using DORRIBEX.Shared.WPF.Views;
using ExcelFormat = DORRIBEX.Shared.WPF.Enums.ExcelFormat;
using ExportType = DORRIBEX.Shared.WPF.Enums.ExportType;

namespace DORRIBEX.Shared.WPF.Services
{
    /// <summary>
    /// Settings object shared by the views and services. SetProperty, where its result is tested,
    /// reports whether the value actually changed; setters that ignore that result still raise
    /// their event and call Save even when the new value equals the old one.
    /// </summary>
    public class ProgramSettings : ViewModelBase, IProgramSettings
    {
        /// <summary>
        /// Assigned only at the very end of the constructor, after Load has finished, so code
        /// reached from Load's setters or change events cannot read this object through Instance
        /// yet. Each new ProgramSettings replaces the previous one here.
        /// </summary>
        public static ProgramSettings Instance { get; set; }

        /// <summary>
        /// Filled by an 'as' cast, so it is null when the provider passed in is some other
        /// IMvxTextProvider. The CurrentLanguage setter dereferences it, and Load always assigns
        /// CurrentLanguage, so the constructor expects a ResxTextProvider.
        /// </summary>
        public ResxTextProvider ResxTextProvider { get; private set; }

        /// <summary>
        /// Name of the folder created under Documents that holds the settings file; it must be set
        /// before Load runs, because SettingsFile builds its path from it.
        /// </summary>
        private readonly string _appName;
        /// <summary>
        /// Cached full path of Settings.xml; empty until SettingsFile is first read.
        /// </summary>
        private string _settingsFile;
        /// <summary>
        /// Written as the first entry of every saved file. Load never reads it back, so changing it
        /// has no effect on how older files are parsed.
        /// </summary>
        protected const int Version = 1;

        /// <summary>
        /// Order matters here: _appName is needed by SettingsFile inside Load, the hidden-parameter
        /// list is seeded before Load so the file can replace it, and Instance is published last.
        /// </summary>
        public ProgramSettings(IMvxTextProvider resxTextProvider, string appName = "Noise Partner")
        {
            _appName = appName;
            ResxTextProvider = resxTextProvider as ResxTextProvider;
            // Default set of measurement table columns to hide. Load replaces the whole collection
            // only when the file holds a HiddenMeasurementTableParameters entry, so with no file
            // or no such entry these three names stay.
            HiddenMeasurementTableParameters = new MvxObservableCollection<string>(new List<string>
            {
                "Nickname",
                "EndTime",
                "SerialNumber"
            });

            // Runs with Loading set, so the many setters it calls that end in Save write nothing;
            // their change events and other side effects still happen.
            Load();
            Instance = this;
        }

        /// <summary>
        /// Reading this property has a side effect: if the folder does not exist it is created on
        /// the spot, so every caller gets a path it can write into.
        /// </summary>
        public string AppDataBaseFolder
        {
            get
            {
                // Combines the Documents folder with _appName, e.g. Documents plus "MyApp" gives
                // "<Documents>\MyApp".
                var folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), _appName);
                if (!Directory.Exists(folderPath)) Directory.CreateDirectory(folderPath);
                return folderPath;
            }
        }

        public string SettingsFile
        {
            get
            {
                // Built once and cached; since _appName is readonly the path cannot change for the
                // life of this object.
                if (string.IsNullOrEmpty(_settingsFile)) _settingsFile = Path.Combine(AppDataBaseFolder, "Settings.xml");
                return _settingsFile;
            }
        }

        /// <summary>
        /// Raised after the text provider has already switched culture, so handlers that re-read
        /// localized strings get the new language.
        /// </summary>
        public event EventHandler LanguageChanged;

        private string _currentLanguage;
        public string CurrentLanguage
        {
            get => _currentLanguage;
            // Empty or null input becomes "en-US". An equal value returns before the text
            // provider, the event or Save are touched, so re-assigning the current language is
            // free.
            set
            {
                if (string.IsNullOrEmpty(value)) value = "en-US";
                if (value == _currentLanguage) return;

                // CultureInfo.GetCultureInfo throws CultureNotFoundException for an unknown name;
                // that happens before SetProperty, so the stored language, the event and the file
                // stay unchanged.
                ResxTextProvider.CurrentLanguage = CultureInfo.GetCultureInfo(value);
                // The culture is switched on the provider first so that bindings refreshed by
                // PropertyChanged already resolve text in the new language.
                SetProperty(ref _currentLanguage, value);
                LanguageChanged?.Invoke(this, EventArgs.Empty);
                Save();
            }
        }
        /// <summary>
        /// Raised on every assignment of CurrentThemeMode, including one that repeats the current
        /// value.
        /// </summary>
        public event EventHandler ThemeModeChanged;

        private BKThemeMode _themeMode;
        public BKThemeMode CurrentThemeMode
        {
            get => _themeMode;
            // No early return on equal values: each assignment pushes the mode to BKApp.ThemeMode,
            // raises ThemeModeChanged and calls Save, also when Load sets it.
            set
            {
                SetProperty(ref _themeMode, value);
                // Applies the theme to the application right away; this happens during Load too,
                // because Loading only blocks Save.
                BKApp.ThemeMode = value;
                ThemeModeChanged?.Invoke(this, EventArgs.Empty);
                Save();
            }
        }

        public event EventHandler DecimalPlacesChanged;

        /// <summary>
        /// Field default 1 matches the fallback Load uses when the file has no CurrentDecimalPlaces
        /// entry.
        /// </summary>
        private short _currentDecimalPlaces = 1;
        public short CurrentDecimalPlaces
        {
            get => _currentDecimalPlaces;
            // Equal values return early, so neither the event nor Save run; a real change raises
            // DecimalPlacesChanged and then saves.
            set
            {
                if (value == _currentDecimalPlaces) return;

                SetProperty(ref _currentDecimalPlaces, value);
                DecimalPlacesChanged?.Invoke(this, EventArgs.Empty);
                Save();
            }
        }

        /// <summary>
        /// Field default true; Load also falls back to true when the entry is missing, even with no
        /// settings file at all.
        /// </summary>
        private bool _prefer10ms = true;
        public bool Prefer10ms
        {
            get => _prefer10ms;
            // Saves on every assignment, whether or not the value changed.
            set
            {
                SetProperty(ref _prefer10ms, value);
                Save();
            }
        }

        private bool _impulseDecimation;
        public event EventHandler ImpulseDecimationChanged;

        public bool ImpulseDecimation
        {
            get => _impulseDecimation;
            // Raises ImpulseDecimationChanged and saves on every assignment, equal value or not.
            set
            {
                SetProperty(ref _impulseDecimation, value);
                ImpulseDecimationChanged?.Invoke(this, EventArgs.Empty);
                Save();
            }
        }

        public event EventHandler ReportFormatChanged;

        private ReportViewModel.Format _reportFormat;
        public ReportViewModel.Format ReportFormat
        {
            get => _reportFormat;
            // Event and Save run only when SetProperty reports a real change.
            set
            {
                if (SetProperty(ref _reportFormat, value))
                {
                    ReportFormatChanged?.Invoke(this, EventArgs.Empty);
                    Save();
                }
            }
        }

        /// <summary>
        /// Not part of the saved list, so it is rebuilt from the application configuration every
        /// time Load runs on a new object.
        /// </summary>
        private string _updateUrl;
        public string UpdateUrl
        {
            get => _updateUrl;
            // Private, so only Load assigns it; the Save inside is blocked there by the Loading
            // flag.
            private set
            {
                if (SetProperty(ref _updateUrl, value)) Save();
            }
        }

        private ExportType _exportType;
        /// <summary>
        /// This property and the plain ones after it only notify; they reach the file only when
        /// some other setter or caller triggers Save.
        /// </summary>
        public ExportType ExportType
        {
            get => _exportType;
            set => SetProperty(ref _exportType, value);
        }

        private ExcelFormat _excelFormat;
        public ExcelFormat ExcelFormat
        {
            get => _excelFormat;
            set => SetProperty(ref _excelFormat, value);
        }

        private bool _openFileExplorerAfterExportype;
        public bool OpenFileExplorerAfterExport
        {
            get => _openFileExplorerAfterExportype;
            set => SetProperty(ref _openFileExplorerAfterExportype, value);
        }

        private bool _openExcelAfterExport;
        public bool OpenExcelAfterExport
        {
            get => _openExcelAfterExport;
            set => SetProperty(ref _openExcelAfterExport, value);
        }

        private bool _useExcelMasterFile;
        /// <summary>
        /// Default master workbook path under the machine-wide application data folder. When a
        /// settings file exists but has no ExcelMasterFile entry, Load assigns null here, replacing
        /// this default.
        /// </summary>
        private string _excelMasterFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Lorvinia and Drabera\BZ5503\master", @"EmptyMaster.xlsx");

        public bool UseExcelMasterFile
        {
            get => _useExcelMasterFile;
            set => SetProperty(ref _useExcelMasterFile, value);
        }

        public string ExcelMasterFile
        {
            get => _excelMasterFile;
            set => SetProperty(ref _excelMasterFile, value);
        }

        /// <summary>
        /// Defaults to Documents; as with ExcelMasterFile, Load overwrites it with the file value,
        /// which is null when a file exists without this entry.
        /// </summary>
        private string _exportFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        public string ExportFolder
        {
            get => _exportFolder;
            set => SetProperty(ref _exportFolder, value);
        }

        private string _exportReportFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        public string ExportReportFolder
        {
            get => _exportReportFolder;
            set => SetProperty(ref _exportReportFolder, value);
        }

        /// <summary>
        /// Default project folder under Documents; virtual so a derived settings class can change
        /// how it is stored or read. Load assigns the file value, null if the entry is missing in
        /// an existing file.
        /// </summary>
        private string _projectFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Noise Partner");
        public virtual string ProjectFolder
        {
            get => _projectFolder;
            set => SetProperty(ref _projectFolder, value);
        }

        private bool _useInvariantExportLanguage;

        public bool UseInvariantExportLanguage
        {
            get => _useInvariantExportLanguage;
            set => SetProperty(ref _useInvariantExportLanguage, value);
        }

        private bool _exportFastLoggingData;

        public bool ExportFastLoggingData
        {
            get => _exportFastLoggingData;
            set => SetProperty(ref _exportFastLoggingData, value);
        }

        private bool _exportImpulseAnalysis;
        public bool ExportImpulseAnalysis
        {
            get => _exportImpulseAnalysis;
            set => SetProperty(ref _exportImpulseAnalysis, value);
        }

        private bool _exportAnnotationsAndSignalRecordings;

        public bool ExportAnnotationsAndSignalRecordings
        {
            get => _exportAnnotationsAndSignalRecordings;
            set => SetProperty(ref _exportAnnotationsAndSignalRecordings, value);
        }

        private bool _exportConvertToWav;

        public bool ExportConvertToWav
        {
            get => _exportConvertToWav;
            set => SetProperty(ref _exportConvertToWav, value);
        }

        private bool _exportMergeAudioFiles;

        public bool ExportMergeAudioFiles
        {
            get => _exportMergeAudioFiles;
            set => SetProperty(ref _exportMergeAudioFiles, value);
        }

        /// <summary>
        /// Saves on every assignment; the Save call is skipped while Load is running.
        /// </summary>
        private string _ffplayPath;
        public string FFplayPath
        {
            get => _ffplayPath;
            set
            {
                SetProperty(ref _ffplayPath, value);
                Save();
            }
        }

        /// <summary>
        /// Same pattern as FFplayPath: stored, notified and saved on each assignment.
        /// </summary>
        private string _ffmpegPath;
        public string FFmpegPath
        {
            get => _ffmpegPath;
            set
            {
                SetProperty(ref _ffmpegPath, value);
                Save();
            }
        }

        /// <summary>
        /// Default window bounds at origin, 1000 by 600. Load falls back to the invariant string of
        /// this same rectangle, which Rect.Parse reads back into the same value.
        /// </summary>
        private Rect _restoreBounds = new(0, 0, 1000, 600);
        public Rect RestoreBounds
        {
            get => _restoreBounds;
            set => SetProperty(ref _restoreBounds, value);
        }

        /// <summary>
        /// Default true; Load uses bool.TrueString as fallback so a file without this entry also
        /// starts maximized.
        /// </summary>
        private bool _maximized = true;
        public bool Maximized
        {
            get => _maximized;
            set => SetProperty(ref _maximized, value);
        }

        private string _lastIPAddress;
        public string LastIPAddress
        {
            get => _lastIPAddress;
            set => SetProperty(ref _lastIPAddress, value);
        }
        /// <summary>
        /// Load keeps this default when the file lacks the entry, because its fallback is the
        /// current property value.
        /// </summary>
        private string _usbIpAddress = "169.254.1.1";
        public string UsbIpAddress
        {
            get => _usbIpAddress;
            set => SetProperty(ref _usbIpAddress, value);
        }

        /// <summary>
        /// Load reads it with the current value as fallback: a missing entry yields "475" which
        /// parses back to 475.
        /// </summary>
        private double _leftSidePanelWidth = 475;
        public double LeftSidePanelWidth
        {
            get => _leftSidePanelWidth;
            set => SetProperty(ref _leftSidePanelWidth, value);
        }

        private double _rightSidePanelWidth = 240;
        public double RightSidePanelWidth
        {
            get => _rightSidePanelWidth;
            set => SetProperty(ref _rightSidePanelWidth, value);
        }

        /// <summary>
        /// A negative value means automatic gain. Save writes "25" plus UseAutoGain=True in that
        /// case, and Load reads 25 and then forces -1 again. A manual gain of 12 is written as "12"
        /// with UseAutoGain=False and loads back as 12.
        /// </summary>
        private short _digitalGain = -1;
        public short DigitalGain
        {
            get => _digitalGain;
            // Saves on every assignment; during Load the Save is suppressed by the Loading flag.
            set
            {
                SetProperty(ref _digitalGain, value);
                Save();
            }
        }

        private bool _eulaAccepted = false;
        /// <summary>
        /// Saves each time it is assigned, so accepting the licence is written to disk at once
        /// outside of Load.
        /// </summary>
        public bool EulaAccepted
        {
            get => _eulaAccepted;
            set
            {
                SetProperty(ref _eulaAccepted, value);
                Save();
            }
        }

        // The weather quantities whose unit WeatherUnit.GetParameterUnit switches between SI and the other system.
        private MvxObservableCollection<WeatherUnit> _weatherUnits = new() { new("Rainfall", "SI", ["SI", "Imperial"]), new("Temperature", "SI", ["SI", "Imperial"]), new("WindSpeed", "SI", ["SI", "Imperial"]), new("Pressure", "SI", ["SI", "Imperial"]) };
        /// <summary>
        /// Load replaces the whole collection from JSON instead of editing it, so views bound to
        /// the old instance must follow PropertyChanged to see the loaded units.
        /// </summary>
        public MvxObservableCollection<WeatherUnit> WeatherUnits
        {
            get => _weatherUnits;
            set => SetProperty(ref _weatherUnits, value);
        }

        /// <summary>
        /// Edits made to the dictionary in place raise no notification and are written only when
        /// Save next runs; Save stores it as JSON.
        /// </summary>
        private Dictionary<string, bool> _sidebarExpandedStates = new();
        public Dictionary<string, bool> SidebarExpandedStates
        {
            get => _sidebarExpandedStates;
            set => SetProperty(ref _sidebarExpandedStates, value);
        }

        /// <summary>
        /// Null until assigned or loaded. Save serializes a null dictionary as the JSON literal
        /// null, and Load turns that literal back into null.
        /// </summary>
        private Dictionary<string, string> _winWordProcessRunning;
        public Dictionary<string, string> WinWordProcessRunning
        {
            get => _winWordProcessRunning;
            // Saves on every assignment, unlike SidebarExpandedStates whose content changes are
            // not saved on their own.
            set
            {
                SetProperty(ref _winWordProcessRunning, value);
                Save();
            }
        }

        /// <summary>
        /// Single event shared by all tone assessment and tone search setters below; it fires only
        /// when SetProperty reports a change, and none of those setters call Save.
        /// </summary>
        public event EventHandler ToneAssessmentSetupChanged;

        /// <summary>
        /// Enum default until Load; Load falls back to ToneAssesmentStandards.ISO when the entry is
        /// missing or empty.
        /// </summary>
        private ToneAssesmentStandards _toneAssessmentStandard;
        public ToneAssesmentStandards ToneAssessmentStandard
        {
            get => _toneAssessmentStandard;
            set
            {
                if (SetProperty(ref _toneAssessmentStandard, value)) ToneAssessmentSetupChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private ToneAssesmentContours _toneAssessmentContour;
        public ToneAssesmentContours ToneAssessmentContour
        {
            get => _toneAssessmentContour;
            set
            {
                if (SetProperty(ref _toneAssessmentContour, value)) ToneAssessmentSetupChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The tone settings form three bands, low, mid and high, each with a level difference and
        /// a lower and upper band edge: defaults 15 over 25 to 125, 8 over 160 to 400 and 5 over
        /// 500 to 10000. Nothing here enforces that lower edges stay below upper edges.
        /// </summary>
        private double _toneAssessmentLevelDifferenceLow = 15;
        public double ToneAssessmentLevelDifferenceLow
        {
            get => _toneAssessmentLevelDifferenceLow;
            set
            {
                if (SetProperty(ref _toneAssessmentLevelDifferenceLow, value)) ToneAssessmentSetupChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private double _toneAssessmentSelectedBandrangeLowLow = 25;
        public double ToneAssessmentSelectedBandrangeLowLow
        {
            get => _toneAssessmentSelectedBandrangeLowLow;
            set
            {
                if (SetProperty(ref _toneAssessmentSelectedBandrangeLowLow, value)) ToneAssessmentSetupChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private double _toneAssessmentSelectedBandrangeLowHigh = 125;
        public double ToneAssessmentSelectedBandrangeLowHigh
        {
            get => _toneAssessmentSelectedBandrangeLowHigh;
            set
            {
                if (SetProperty(ref _toneAssessmentSelectedBandrangeLowHigh, value)) ToneAssessmentSetupChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private double _toneAssessmentLevelDifferenceMid = 8;
        public double ToneAssessmentLevelDifferenceMid
        {
            get => _toneAssessmentLevelDifferenceMid;
            set
            {
                if (SetProperty(ref _toneAssessmentLevelDifferenceMid, value)) ToneAssessmentSetupChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private double _toneAssessmentSelectedBandrangeMidLow = 160;
        public double ToneAssessmentSelectedBandrangeMidLow
        {
            get => _toneAssessmentSelectedBandrangeMidLow;
            set
            {
                if (SetProperty(ref _toneAssessmentSelectedBandrangeMidLow, value)) ToneAssessmentSetupChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private double _toneAssessmentSelectedBandrangeMidHigh = 400;
        public double ToneAssessmentSelectedBandrangeMidHigh
        {
            get => _toneAssessmentSelectedBandrangeMidHigh;
            set
            {
                if (SetProperty(ref _toneAssessmentSelectedBandrangeMidHigh, value)) ToneAssessmentSetupChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private double _toneAssessmentLevelDifferenceHigh = 5;
        public double ToneAssessmentLevelDifferenceHigh
        {
            get => _toneAssessmentLevelDifferenceHigh;
            set
            {
                if (SetProperty(ref _toneAssessmentLevelDifferenceHigh, value)) ToneAssessmentSetupChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private double _toneAssessmentSelectedBandrangeHighLow = 500;
        public double ToneAssessmentSelectedBandrangeHighLow
        {
            get => _toneAssessmentSelectedBandrangeHighLow;
            set
            {
                if (SetProperty(ref _toneAssessmentSelectedBandrangeHighLow, value)) ToneAssessmentSetupChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private double _toneAssessmentSelectedBandrangeHighHigh = 10000;
        public double ToneAssessmentSelectedBandrangeHighHigh
        {
            get => _toneAssessmentSelectedBandrangeHighHigh;
            set
            {
                if (SetProperty(ref _toneAssessmentSelectedBandrangeHighHigh, value)) ToneAssessmentSetupChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Default 1; Load keeps the current value when the entry is missing.
        /// </summary>
        private double _toneSeekCriterion = 1D;
        public double ToneSeekCriterion
        {
            get => _toneSeekCriterion;
            set
            {
                if (SetProperty(ref _toneSeekCriterion, value)) ToneAssessmentSetupChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Initialized to ECMADraft, the same value Load falls back to when the entry is empty, so
        /// both paths agree.
        /// </summary>
        private ToneAssesmentStandards _toneAssessmentStandardFFT = ToneAssesmentStandards.ECMADraft;
        public ToneAssesmentStandards ToneAssessmentStandardFFT
        {
            get => _toneAssessmentStandardFFT;
            set
            {
                if (SetProperty(ref _toneAssessmentStandardFFT, value)) ToneAssessmentSetupChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private double _minimumDuration = 1;
        public double MinimumDuration
        {
            get => _minimumDuration;
            set
            {
                if (SetProperty(ref _minimumDuration, value)) ToneAssessmentSetupChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Tone search band defaults to 6.3 up to 20000; like the assessment bands, the ordering of
        /// the two edges is not checked.
        /// </summary>
        private double _toneSearchSelectedBandrangeLow = 6.3;
        public double ToneSearchSelectedBandrangeLow
        {
            get => _toneSearchSelectedBandrangeLow;
            set
            {
                if (SetProperty(ref _toneSearchSelectedBandrangeLow, value)) ToneAssessmentSetupChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private double _toneSearchSelectedBandrangeHigh = 20000;
        public double ToneSearchSelectedBandrangeHigh
        {
            get => _toneSearchSelectedBandrangeHigh;
            set
            {
                if (SetProperty(ref _toneSearchSelectedBandrangeHigh, value)) ToneAssessmentSetupChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Plain setter: unlike the other tone values it raises no ToneAssessmentSetupChanged.
        /// </summary>
        private int _minimumKI = 5;
        public int MinimumKI
        {
            get => _minimumKI;
            set => SetProperty(ref _minimumKI, value);
        }

        /// <summary>
        /// Duration in seconds: one hour gives 3600.
        /// </summary>
        private int _timeBlocksDuration = (int)TimeSpan.FromHours(1).TotalSeconds;
        public int TimeBlocksDuration
        {
            get => _timeBlocksDuration;
            set => SetProperty(ref _timeBlocksDuration, value);
        }

        /// <summary>
        /// Start times are seconds after midnight: 7:00 gives 25200, 19:00 gives 68400 and 23:00
        /// gives 82800. The setters accept any int and do not check the order of the three.
        /// </summary>
        private int _ldenDayStart = (int)new TimeSpan(7, 0, 0).TotalSeconds;
        public int LdenDayStart
        {
            get => _ldenDayStart;
            set => SetProperty(ref _ldenDayStart, value);
        }

        private int _ldenEveningStart = (int)new TimeSpan(19, 0, 0).TotalSeconds;
        public int LdenEveningStart
        {
            get => _ldenEveningStart;
            set => SetProperty(ref _ldenEveningStart, value);
        }

        private int _ldenNightStart = (int)new TimeSpan(23, 0, 0).TotalSeconds;
        public int LdenNightStart
        {
            get => _ldenNightStart;
            set => SetProperty(ref _ldenNightStart, value);
        }

        /// <summary>
        /// Serializes obj to filePath, replacing any existing file. Every exception, from opening
        /// the file or from XmlSerializer, is swallowed, so a failed save leaves no trace for the
        /// caller.
        /// </summary>
        public void SaveXML<T>(string filePath, T obj)
        {
            try
            {
                using (var streamWriter = new StreamWriter(filePath, false, Encoding.UTF8))
                {
                    // Replaces the writer's default CR LF terminator with a lone LF for line
                    // breaks written through it.
                    streamWriter.NewLine = "\n";
                    // XmlSerializer needs T to be a public type with a parameterless constructor;
                    // an unsupported type throws here and is silently ignored by the catch.
                    var serializer = new XmlSerializer(typeof(T));
                    serializer.Serialize(streamWriter, obj);
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Returns default(T), null for reference types, when the file does not exist. Unlike
        /// SaveXML it does not catch anything, so unreadable files or malformed XML throw to the
        /// caller; Load catches that.
        /// </summary>
        public T LoadXML<T>(string filePath)
        {
            if (!File.Exists(filePath)) return default;

            var file = new FileInfo(filePath);
            if (file.Exists)
            {
                using (TextReader textReader = new StreamReader(filePath, Encoding.UTF8))
                {
                    var serializer = new XmlSerializer(typeof(T));
                    // Deserialize throws InvalidOperationException when the XML does not match T.
                    return (T)serializer.Deserialize(textReader);
                }
            }

            return default;
        }

        private bool _showExportOfRawStatisticsOption;
        public bool ShowExportOfRawStatisticsOption
        {
            get => _showExportOfRawStatisticsOption;
            set => SetProperty(ref _showExportOfRawStatisticsOption, value);
        }

        /// <summary>
        /// Wind direction defaults 0 and 1, wind speed 0 to 50 and rainfall 0 to 0. Load keeps each
        /// of these defaults when the matching entry is missing, via the current-value fallback.
        /// </summary>
        private int _windDirectionLow = 0;
        public int WindDirectionLow
        {
            get => _windDirectionLow;
            set => SetProperty(ref _windDirectionLow, value);
        }

        private int _windDirectionHigh = 1;
        public int WindDirectionHigh
        {
            get => _windDirectionHigh;
            set => SetProperty(ref _windDirectionHigh, value);
        }

        private double _windSpeedLow = 0;
        public double WindSpeedLow
        {
            get => _windSpeedLow;
            set => SetProperty(ref _windSpeedLow, value);
        }

        private double _windSpeedHigh = 50;
        public double WindSpeedHigh
        {
            get => _windSpeedHigh;
            set => SetProperty(ref _windSpeedHigh, value);
        }

        private double _rainfallLow = 0;
        public double RainfallLow
        {
            get => _rainfallLow;
            set => SetProperty(ref _rainfallLow, value);
        }

        private double _rainfallHigh = 0;
        public double RainfallHigh
        {
            get => _rainfallHigh;
            set => SetProperty(ref _rainfallHigh, value);
        }

        /// <summary>
        /// Seeded with three column names in the constructor before Load; serialized as a JSON
        /// array of strings.
        /// </summary>
        private MvxObservableCollection<string> _hiddenMeasurementTableParameters;
        public MvxObservableCollection<string> HiddenMeasurementTableParameters
        {
            get => _hiddenMeasurementTableParameters;
            set => SetProperty(ref _hiddenMeasurementTableParameters, value);
        }

        /// <summary>
        /// These three scaling values are set only inside Load's block for an existing, non-empty
        /// file. With no file they keep the enum zero value; the Logarithmic fallback applies only
        /// when a file exists but lacks or garbles the entry.
        /// </summary>
        private FFTYScalings _fFTYScaling;
        public FFTYScalings FFTYScaling
        {
            get => _fFTYScaling;
            set => SetProperty(ref _fFTYScaling, value);
        }
        private AxisScalings _fFTXScaling;
        public AxisScalings FFTXScaling
        {
            get => _fFTXScaling;
            set => SetProperty(ref _fFTXScaling, value);
        }

        private AxisScalings _yAxisScaling;
        public AxisScalings YAxisScaling
        {
            get => _yAxisScaling;
            set => SetProperty(ref _yAxisScaling, value);
        }

        /// <summary>
        /// Stored user choice; what callers see is further limited by ItPolicies.
        /// </summary>
        private bool _connectionOptionsHttp;
        public bool ConnectionOptionsHttp
        {
            // Reads false whenever ItPolicies.IsHttpBlocked is true, whatever was stored.
            get => _connectionOptionsHttp && !ItPolicies.IsHttpBlocked;
            set
            {
                // A blocked policy forces false before storing, so the user's true is not kept
                // while HTTP is blocked.
                if (ItPolicies.IsHttpBlocked) value = false;
                SetProperty(ref _connectionOptionsHttp, value);
                // Mirrors the choice into IAppDetails only when the MvvmCross IoC container exists
                // and can resolve it; otherwise the setting is only stored here. Load's call goes
                // through this path too.
                if (Mvx.IoCProvider != null && Mvx.IoCProvider.CanResolve<IAppDetails>())
                {
                    Mvx.IoCProvider.Resolve<IAppDetails>().UseHttpInsteadOfHttps = value;
                }
            }
        }
        /// <summary>
        /// Default true. The getter reports false while ItPolicies.IsDataSharingBlocked is set, but
        /// the field keeps the user's own choice.
        /// </summary>
        private bool _allowDataSharing = true;
        public bool AllowDataSharing
        {
            get => _allowDataSharing && !ItPolicies.IsDataSharingBlocked;
            set
            {
                SetProperty(ref _allowDataSharing, value);
                // Forwards the user's choice to ItPolicies on each assignment, including the one
                // made by Load.
                ItPolicies.DataSharingUserEnabled = value;
            }
        }

        /// <summary>
        /// FFT defaults 6400 lines, span 25600, 10 harmonics, 10 sidebands and width 200; Load
        /// falls back to the same literals when an entry is missing or does not parse.
        /// </summary>
        private int _fFTLines = 6400;
        public int FFTLines
        {
            get => _fFTLines;
            set => SetProperty(ref _fFTLines, value);
        }

        private int _fFTSpan = 25600;
        public int FFTSpan
        {
            get => _fFTSpan;
            set => SetProperty(ref _fFTSpan, value);
        }

        private int _noHarmonics = 10;
        public int NoHarmonics
        {
            get => _noHarmonics;
            set => SetProperty(ref _noHarmonics, value);
        }

        private int _noSidebands = 10;
        public int NoSidebands
        {
            get => _noSidebands;
            set => SetProperty(ref _noSidebands, value);
        }

        /// <summary>
        /// Written with the current culture and read back with double.TryParse in the current
        /// culture, unlike the invariant handling of most other doubles here.
        /// </summary>
        private double _sidebandsWidth = 200;
        public double SidebandsWidth
        {
            get => _sidebandsWidth;
            set => SetProperty(ref _sidebandsWidth, value);
        }

        public event EventHandler EngineeringUnitChanged;

        private bool _useEngineeringUnit;
        public bool UseEngineeringUnit
        {
            get => _useEngineeringUnit;
            // Event and Save only on a real change.
            set
            {
                if (SetProperty(ref _useEngineeringUnit, value))
                {
                    EngineeringUnitChanged?.Invoke(this, EventArgs.Empty);
                    Save();
                }
            }
        }

        public event EventHandler UseImperialUnitsChanged;

        private bool _useImperialUnits;
        public bool UseImperialUnits
        {
            get => _useImperialUnits;
            // Event and Save only on a real change.
            set
            {
                if (SetProperty(ref _useImperialUnits, value))
                {
                    UseImperialUnitsChanged?.Invoke(this, EventArgs.Empty);
                    Save();
                }
            }
        }

        public event EventHandler ShowStandardDeviationChanged;

        private bool _showStandardDeviation;
        public bool ShowStandardDeviation
        {
            get => _showStandardDeviation;
            // Event and Save only on a real change.
            set
            {
                if (SetProperty(ref _showStandardDeviation, value))
                {
                    ShowStandardDeviationChanged?.Invoke(this, EventArgs.Empty);
                    Save();
                }
            }
        }

        /// <summary>Raised when Situation or Coverage (the uncertainty shown with the results) changes.</summary>
        public event EventHandler UncertaintyChanged;

        /// <summary>
        /// Default 0; Load falls back to 0 when the entry is missing or not an integer. No range is
        /// enforced.
        /// </summary>
        private int _situation;
        public int Situation
        {
            get => _situation;
            set
            {
                if (SetProperty(ref _situation, value))
                {
                    UncertaintyChanged?.Invoke(this, EventArgs.Empty);
                    Save();
                }
            }
        }

        /// <summary>
        /// Shares UncertaintyChanged with Situation, so handlers cannot tell which of the two
        /// changed from the event alone.
        /// </summary>
        private int _coverage;
        public int Coverage
        {
            get => _coverage;
            set
            {
                if (SetProperty(ref _coverage, value))
                {
                    UncertaintyChanged?.Invoke(this, EventArgs.Empty);
                    Save();
                }
            }
        }

        private bool _reportSettingsIncludePartitionGeometries;
        /// <summary>
        /// Plain setter; saved only with the next Save.
        /// </summary>
        public bool ReportSettingsIncludePartitionGeometries
        {
            get => _reportSettingsIncludePartitionGeometries;
            set => SetProperty(ref _reportSettingsIncludePartitionGeometries, value);
        }

        // Building acoustics report (logo, signature, institute) and export choices; saved by the caller through Save().
        public string LogoFile { get; set; }
        /// <summary>
        /// The auto-properties from LogoFile onward raise no PropertyChanged, so bound views see
        /// new values only after they re-read them.
        /// </summary>
        public string SignatureFile { get; set; }
        public string ReportSettingsSignature { get; set; }
        public string ReportSettingsTestInstitute { get; set; }
        public bool UseLogoFile { get; set; }
        public bool UseSignatureFile { get; set; }
        public bool ReportSettingsIncludeMethodEquipment { get; set; }
        public bool ReportSettingsIncludeResultSummary { get; set; }
        public bool ReportSettingsUseBitmaps { get; set; }
        public bool ExportL1 { get; set; }
        public bool ExportL2 { get; set; }
        public bool ExportB2 { get; set; }
        public bool ExportBck { get; set; }
        public bool ExportT2Spectra { get; set; }
        public bool ExportT2Decay { get; set; }
        public bool ExportSPC { get; set; }
        public bool ExportSetup { get; set; }
        public bool ExportResult { get; set; }
        public bool ExportAnnotations { get; set; }
        public bool ExportAsSeparate { get; set; }
        /// <summary>
        /// Starts empty; Load replaces it only when the file holds the entry, and Save writes it as
        /// JSON.
        /// </summary>
        public Dictionary<string, bool> PropertyPanelExpandedStates { get; set; } = new();

        public event EventHandler VibrationUnitChanged;

        /// <summary>
        /// Load falls back to VibrationUnitType.Rms when the entry is missing or does not parse.
        /// </summary>
        private VibrationUnitType _vibrationUnit;
        public VibrationUnitType VibrationUnit
        {
            get => _vibrationUnit;
            // Event and Save only on a real change.
            set
            {
                if (SetProperty(ref _vibrationUnit, value))
                {
                    VibrationUnitChanged?.Invoke(this, EventArgs.Empty);
                    Save();
                }
            }
        }

        /// <summary>
        /// Field default is false, but Load runs this assignment even without a settings file and
        /// falls back to true, so after construction the effective default is true.
        /// </summary>
        private bool _reportSettingsHideCursorValues = false;
        public bool ReportSettingsHideCursorValues
        {
            get => _reportSettingsHideCursorValues;
            set => SetProperty(ref _reportSettingsHideCursorValues, value);
        }

        /// <summary>
        /// The three main view toggles default to true, and Load also falls back to true for each.
        /// </summary>
        private bool _showMainProfileView = true;
        public bool ShowMainProfileView
        {
            get => _showMainProfileView;
            set => SetProperty(ref _showMainProfileView, value);
        }

        private bool _showMainSpectrumView = true;
        public bool ShowMainSpectrumView
        {
            get => _showMainSpectrumView;
            set => SetProperty(ref _showMainSpectrumView, value);
        }

        private bool _showMainTableView = true;
        public bool ShowMainTableView
        {
            get => _showMainTableView;
            set => SetProperty(ref _showMainTableView, value);
        }

        /// <summary>
        /// Residual correction defaults: correction on, BkCorrectChart standard, level differences
        /// 3 and 10, maximum correction 0. Load uses the same values as fallbacks.
        /// </summary>
        private bool _residualSettingsCorrectForResidual = true;
        public bool ResidualSettingsCorrectForResidual
        {
            get => _residualSettingsCorrectForResidual;
            set => SetProperty(ref _residualSettingsCorrectForResidual, value);
        }

        private ResidualCorrectionStandards _residualCorrectionStandard = ResidualCorrectionStandards.BkCorrectChart;
        public ResidualCorrectionStandards ResidualCorrectionStandard
        {
            get => _residualCorrectionStandard;
            set => SetProperty(ref _residualCorrectionStandard, value);
        }

        private double _minimumLevelDifference = 3;
        public double MinimumLevelDifference
        {
            get => _minimumLevelDifference;
            set => SetProperty(ref _minimumLevelDifference, value);
        }

        private double _maximumLevelDifference = 10D;
        public double MaximumLevelDifference
        {
            get => _maximumLevelDifference;
            set => SetProperty(ref _maximumLevelDifference, value);
        }

        private double _residualMaximumCorrection = 0D;
        public double ResidualMaximumCorrection
        {
            get => _residualMaximumCorrection;
            set => SetProperty(ref _residualMaximumCorrection, value);
        }

        //
        // AppAO specific settings
        //

        private double _percentile = 95;
        /// <summary>
        /// Default 95; saves on every assignment outside of Load.
        /// </summary>
        public double Percentile
        {
            get => _percentile;
            set
            {
                SetProperty(ref _percentile, value);
                Save();
            }
        }

        /// <summary>
        /// Default true; Load falls back to true when missing.
        /// </summary>
        private bool _calculateBackgroundSound = true;
        public bool CalculateBackgroundSound
        {
            get => _calculateBackgroundSound;
            set => SetProperty(ref _calculateBackgroundSound, value);
        }

        /// <summary>
        /// Default Linear; Load falls back to Linear for a missing or empty entry but throws on an
        /// unknown name.
        /// </summary>
        private SumMethods _backgroundSumMethod = SumMethods.Linear;
        public SumMethods BackgroundSumMethod
        {
            get => _backgroundSumMethod;
            set => SetProperty(ref _backgroundSumMethod, value);
        }

        /// <summary>
        /// Evening and night penalties, default 5 and 10, save on every assignment.
        /// </summary>
        private double _ldenEveningPenalty = 5;
        public double LdenEveningPenalty
        {
            get => _ldenEveningPenalty;
            set
            {
                SetProperty(ref _ldenEveningPenalty, value);
                Save();
            }
        }

        private double _ldenNightPenalty = 10;
        public double LdenNightPenalty
        {
            get => _ldenNightPenalty;
            set
            {
                SetProperty(ref _ldenNightPenalty, value);
                Save();
            }
        }

        //
        // Load and save methods
        //

        private bool Loading { get; set; }

        /// <summary>
        /// Runs in two phases. The first block runs only when the file exists and has at least one
        /// entry; the second runs regardless, using null-conditional lookups with fallback strings.
        /// Any exception ends the whole load silently: properties assigned before it keep loaded
        /// values, the rest keep their field defaults.
        /// </summary>
        public void Load()
        {
            try
            {
                // Set first so that every setter reached below returns from Save at once instead
                // of rewriting the file with half-loaded values.
                Loading = true;

                // Null when the file does not exist; a malformed file throws straight to the
                // catch, leaving every property at its field default and CurrentLanguage
                // unassigned.
                var settings = LoadXML<List<SettingsParameter>>(SettingsFile);

                // If we have exports settings
                if (settings != null && settings.Count > 0)
                {
                    // Use our fallback value
                    var exportType = settings.FirstOrDefault(s => s.Name == nameof(ExportType))?.Value;
                    // Missing or empty gives ExportType.Text; a name that is not a member makes
                    // Enum.Parse throw ArgumentException, which ends Load.
                    ExportType = String.IsNullOrEmpty(exportType) ? ExportType.Text : (ExportType)Enum.Parse(typeof(ExportType), exportType);

                    // Use our fallback value
                    var excelFormat = settings.FirstOrDefault(s => s.Name == nameof(ExcelFormat))?.Value;
                    // Same rule: empty means Auto, an unknown name aborts Load.
                    ExcelFormat = string.IsNullOrEmpty(excelFormat) ? ExcelFormat.Auto : (ExcelFormat)Enum.Parse(typeof(ExcelFormat), excelFormat);

                    // Use our fallback value (when settings exist)
                    OpenFileExplorerAfterExport = Convert.ToBoolean(settings.FirstOrDefault(s => s.Name == nameof(OpenFileExplorerAfterExport))?.Value);
                    // Convert.ToBoolean returns false for a null string, so a missing entry reads
                    // as false.
                    OpenExcelAfterExport = Convert.ToBoolean(settings.FirstOrDefault(s => s.Name == nameof(OpenExcelAfterExport))?.Value);

                    // Use our fallback value (when settings don't exist yet. Otherwise, respect choice)
                    UseExcelMasterFile = Convert.ToBoolean(settings.FirstOrDefault(s => s.Name == nameof(UseExcelMasterFile))?.Value);
                    // A missing entry yields null here, overriding the field default.
                    ExcelMasterFile = settings.FirstOrDefault(s => s.Name == nameof(ExcelMasterFile))?.Value;
                    ExportFolder = settings.FirstOrDefault(s => s.Name == nameof(ExportFolder))?.Value;
                    ExportReportFolder = settings.FirstOrDefault(s => s.Name == nameof(ExportReportFolder))?.Value;
                    UseInvariantExportLanguage = Convert.ToBoolean(settings.FirstOrDefault(s => s.Name == nameof(UseInvariantExportLanguage))?.Value);
                    ExportFastLoggingData = Convert.ToBoolean(settings.FirstOrDefault(s => s.Name == nameof(ExportFastLoggingData))?.Value);
                    ExportImpulseAnalysis = Convert.ToBoolean(settings.FirstOrDefault(s => s.Name == nameof(ExportImpulseAnalysis))?.Value);
                    ExportAnnotationsAndSignalRecordings = Convert.ToBoolean(settings.FirstOrDefault(s => s.Name == nameof(ExportAnnotationsAndSignalRecordings))?.Value);
                    ExportConvertToWav = Convert.ToBoolean(settings.FirstOrDefault(s => s.Name == nameof(ExportConvertToWav))?.Value);
                    ExportMergeAudioFiles = Convert.ToBoolean(settings.FirstOrDefault(s => s.Name == nameof(ExportMergeAudioFiles))?.Value);
                    // The setter would save, but Loading blocks it.
                    FFplayPath = settings.FirstOrDefault(s => s.Name == nameof(FFplayPath))?.Value;
                    FFmpegPath = settings.FirstOrDefault(s => s.Name == nameof(FFmpegPath))?.Value;
                    ProjectFolder = settings.FirstOrDefault(s => s.Name == nameof(ProjectFolder))?.Value;
                    // Missing entry uses the invariant text of the default rectangle so Rect.Parse
                    // always gets something it can read.
                    RestoreBounds = Rect.Parse(settings.FirstOrDefault(s => s.Name == nameof(RestoreBounds))?.Value ?? new Rect(0, 0, 1000, 600).ToString(CultureInfo.InvariantCulture));
                    // Missing entry falls back to true, matching the field default.
                    Maximized = Convert.ToBoolean(settings.FirstOrDefault(s => s.Name == nameof(Maximized))?.Value ?? bool.TrueString);
                    LastIPAddress = settings.FirstOrDefault(s => s.Name == nameof(LastIPAddress))?.Value;
                    // Missing entry keeps the current value instead of null.
                    UsbIpAddress = settings.FirstOrDefault(s => s.Name == nameof(UsbIpAddress))?.Value ?? UsbIpAddress;
                    // Fallback is the current value formatted with the invariant culture, parsed
                    // back the same way: a missing entry yields "475" and 475 again.
                    LeftSidePanelWidth = Convert.ToDouble(settings.FirstOrDefault(s => s.Name == nameof(LeftSidePanelWidth))?.Value ?? LeftSidePanelWidth.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    RightSidePanelWidth = Convert.ToDouble(settings.FirstOrDefault(s => s.Name == nameof(RightSidePanelWidth))?.Value ?? RightSidePanelWidth.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    // Reads the stored gain first; the UseAutoGain step further down may replace
                    // it with -1.
                    DigitalGain = Convert.ToInt16(settings.FirstOrDefault(s => s.Name == nameof(DigitalGain))?.Value ?? DigitalGain.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    EulaAccepted = Convert.ToBoolean(settings.FirstOrDefault(s => s.Name == nameof(EulaAccepted))?.Value);
                    ShowExportOfRawStatisticsOption = Convert.ToBoolean(settings.FirstOrDefault(s => s.Name == nameof(ShowExportOfRawStatisticsOption))?.Value);
                    // Missing entry gives 1. A present value goes through Convert.ToSByte, so only
                    // -128 to 127 parse; larger text throws OverflowException and ends Load. The
                    // result is widened to short.
                    CurrentDecimalPlaces = !settings.Any(s => s.Name == nameof(CurrentDecimalPlaces)) ? (short)1 : Convert.ToSByte(settings.FirstOrDefault(s => s.Name == nameof(CurrentDecimalPlaces))?.Value);
                    // Missing entry gives the enum value 0; an unknown name throws. The setter
                    // applies the theme and raises ThemeModeChanged during Load.
                    CurrentThemeMode = settings.Any(s => s.Name == nameof(CurrentThemeMode)) ? (BKThemeMode)Enum.Parse(typeof(BKThemeMode), settings.FirstOrDefault(s => s.Name == nameof(CurrentThemeMode))?.Value) : 0;

                    // Missing entry counts as true, so a file without UseAutoGain always ends with
                    // automatic gain.
                    bool useAutoGain = Convert.ToBoolean(settings.FirstOrDefault(s => s.Name == "UseAutoGain")?.Value ?? bool.TrueString);
                    // Overrides the DigitalGain just read; e.g. stored 25 with UseAutoGain=True
                    // becomes -1.
                    if (useAutoGain) DigitalGain = -1;

                    // The whole collection is rebuilt from JSON when the entry exists; otherwise
                    // the four default units remain.
                    var settingsParameter = settings.FirstOrDefault(s => s.Name == nameof(WeatherUnits));
                    if (settingsParameter != null)
                        WeatherUnits = new MvxObservableCollection<WeatherUnit>(JsonConvert.DeserializeObject<List<WeatherUnit>>(settingsParameter.Value));

                    // Present entry is deserialized, and the JSON literal null gives a null
                    // dictionary.
                    var processRunning = settings.FirstOrDefault(s => s.Name == nameof(WinWordProcessRunning));
                    if (processRunning != null) WinWordProcessRunning = JsonConvert.DeserializeObject<Dictionary<string, string>>(processRunning.Value);

                    // Empty text is skipped, and a JSON null falls back to an empty dictionary so
                    // the property is never set to null here.
                    var sidebarExpandedStatesParameter = settings.FirstOrDefault(s => s.Name == nameof(SidebarExpandedStates));
                    if (sidebarExpandedStatesParameter != null && !string.IsNullOrEmpty(sidebarExpandedStatesParameter.Value))
                        SidebarExpandedStates = JsonConvert.DeserializeObject<Dictionary<string, bool>>(sidebarExpandedStatesParameter.Value) ?? new Dictionary<string, bool>();

                    // Each weather limit keeps its current value when the entry is missing,
                    // through the invariant round trip.
                    WindDirectionLow = Convert.ToInt32(settings.FirstOrDefault(s => s.Name == nameof(WindDirectionLow))?.Value ?? WindDirectionLow.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    WindDirectionHigh = Convert.ToInt32(settings.FirstOrDefault(s => s.Name == nameof(WindDirectionHigh))?.Value ?? WindDirectionHigh.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    WindSpeedLow = Convert.ToDouble(settings.FirstOrDefault(s => s.Name == nameof(WindSpeedLow))?.Value ?? WindSpeedLow.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    WindSpeedHigh = Convert.ToDouble(settings.FirstOrDefault(s => s.Name == nameof(WindSpeedHigh))?.Value ?? WindSpeedHigh.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    RainfallLow = Convert.ToDouble(settings.FirstOrDefault(s => s.Name == nameof(RainfallLow))?.Value ?? RainfallLow.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    RainfallHigh = Convert.ToDouble(settings.FirstOrDefault(s => s.Name == nameof(RainfallHigh))?.Value ?? RainfallHigh.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

                    // The value variable is reused for each enum entry. Missing or empty gives
                    // ISO; an unknown name throws.
                    var value = settings.FirstOrDefault(s => s.Name == nameof(ToneAssessmentStandard))?.Value;
                    // Each tone setter below raises ToneAssessmentSetupChanged when the loaded
                    // value differs from the default.
                    ToneAssessmentStandard = string.IsNullOrEmpty(value) ? ToneAssesmentStandards.ISO : (ToneAssesmentStandards)Enum.Parse(typeof(ToneAssesmentStandards), value);

                    value = settings.FirstOrDefault(s => s.Name == nameof(ToneAssessmentContour))?.Value;
                    // Missing or empty gives BandpassFiltered.
                    ToneAssessmentContour = string.IsNullOrEmpty(value) ? ToneAssesmentContours.BandpassFiltered : (ToneAssesmentContours)Enum.Parse(typeof(ToneAssesmentContours), value);

                    // Band values keep their current defaults when missing, via the
                    // invariant-culture fallback.
                    ToneAssessmentLevelDifferenceLow = Convert.ToDouble(settings.FirstOrDefault(s => s.Name == nameof(ToneAssessmentLevelDifferenceLow))?.Value ?? ToneAssessmentLevelDifferenceLow.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    ToneAssessmentSelectedBandrangeLowLow = Convert.ToDouble(settings.FirstOrDefault(s => s.Name == nameof(ToneAssessmentSelectedBandrangeLowLow))?.Value ?? ToneAssessmentSelectedBandrangeLowLow.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    ToneAssessmentSelectedBandrangeLowHigh = Convert.ToDouble(settings.FirstOrDefault(s => s.Name == nameof(ToneAssessmentSelectedBandrangeLowHigh))?.Value ?? ToneAssessmentSelectedBandrangeLowHigh.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

                    ToneAssessmentLevelDifferenceMid = Convert.ToDouble(settings.FirstOrDefault(s => s.Name == nameof(ToneAssessmentLevelDifferenceMid))?.Value ?? ToneAssessmentLevelDifferenceMid.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    ToneAssessmentSelectedBandrangeMidLow = Convert.ToDouble(settings.FirstOrDefault(s => s.Name == nameof(ToneAssessmentSelectedBandrangeMidLow))?.Value ?? ToneAssessmentSelectedBandrangeMidLow.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    ToneAssessmentSelectedBandrangeMidHigh = Convert.ToDouble(settings.FirstOrDefault(s => s.Name == nameof(ToneAssessmentSelectedBandrangeMidHigh))?.Value ?? ToneAssessmentSelectedBandrangeMidHigh.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

                    ToneAssessmentLevelDifferenceHigh = Convert.ToDouble(settings.FirstOrDefault(s => s.Name == nameof(ToneAssessmentLevelDifferenceHigh))?.Value ?? ToneAssessmentLevelDifferenceHigh.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    ToneAssessmentSelectedBandrangeHighLow = Convert.ToDouble(settings.FirstOrDefault(s => s.Name == nameof(ToneAssessmentSelectedBandrangeHighLow))?.Value ?? ToneAssessmentSelectedBandrangeHighLow.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    ToneAssessmentSelectedBandrangeHighHigh = Convert.ToDouble(settings.FirstOrDefault(s => s.Name == nameof(ToneAssessmentSelectedBandrangeHighHigh))?.Value ?? ToneAssessmentSelectedBandrangeHighHigh.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    ToneSeekCriterion = Convert.ToDouble(settings.FirstOrDefault(s => s.Name == nameof(ToneSeekCriterion))?.Value ?? ToneSeekCriterion.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

                    // Missing or empty gives ECMADraft, the field's own default.
                    value = settings.FirstOrDefault(s => s.Name == nameof(ToneAssessmentStandardFFT))?.Value;
                    ToneAssessmentStandardFFT = string.IsNullOrEmpty(value) ? ToneAssesmentStandards.ECMADraft : (ToneAssesmentStandards)Enum.Parse(typeof(ToneAssesmentStandards), value);

                    MinimumDuration = Convert.ToDouble(settings.FirstOrDefault(s => s.Name == nameof(MinimumDuration))?.Value ?? MinimumDuration.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    ToneSearchSelectedBandrangeLow = Convert.ToDouble(settings.FirstOrDefault(s => s.Name == nameof(ToneSearchSelectedBandrangeLow))?.Value ?? ToneSearchSelectedBandrangeLow.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    ToneSearchSelectedBandrangeHigh = Convert.ToDouble(settings.FirstOrDefault(s => s.Name == nameof(ToneSearchSelectedBandrangeHigh))?.Value ?? ToneSearchSelectedBandrangeHigh.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    MinimumKI = Convert.ToInt32(settings.FirstOrDefault(s => s.Name == nameof(MinimumKI))?.Value ?? MinimumKI.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

                    // A missing entry leaves the three names seeded in the constructor in place.
                    var list = settings.FirstOrDefault(s => s.Name == nameof(HiddenMeasurementTableParameters))?.Value;
                    if (list != null) HiddenMeasurementTableParameters = new MvxObservableCollection<string>(JsonConvert.DeserializeObject<List<string>>(list));

                    // Enum.TryParse returns false for null or unknown text, so these scalings fall
                    // back to Logarithmic instead of throwing.
                    FFTYScaling = Enum.TryParse(settings.FirstOrDefault(s => s.Name == nameof(FFTYScaling))?.Value, out FFTYScalings fftYScaling) ? fftYScaling : FFTYScalings.Logarithmic;
                    FFTXScaling = Enum.TryParse(settings.FirstOrDefault(s => s.Name == nameof(FFTXScaling))?.Value, out AxisScalings fftXScaling) ? fftXScaling : AxisScalings.Logarithmic;
                    YAxisScaling = Enum.TryParse(settings.FirstOrDefault(s => s.Name == nameof(YAxisScaling))?.Value, out AxisScalings yAxisScaling) ? yAxisScaling : AxisScalings.Logarithmic;
                    // int.TryParse uses the current culture; a missing or unreadable entry falls
                    // back to the literal default.
                    FFTSpan = int.TryParse(settings.FirstOrDefault(s => s.Name == nameof(FFTSpan))?.Value, out var fftSpan) ? fftSpan : 25600;
                    FFTLines = int.TryParse(settings.FirstOrDefault(s => s.Name == nameof(FFTLines))?.Value, out var fftLines) ? fftLines : 6400;
                    NoHarmonics = int.TryParse(settings.FirstOrDefault(s => s.Name == nameof(NoHarmonics))?.Value, out var noHarmonics) ? noHarmonics : 10;
                    NoSidebands = int.TryParse(settings.FirstOrDefault(s => s.Name == nameof(NoSidebands))?.Value, out var noSidebands) ? noSidebands : 10;
                    // Uses the current culture both here and when Save writes it.
                    SidebandsWidth = double.TryParse(settings.FirstOrDefault(s => s.Name == nameof(SidebandsWidth))?.Value, out var sidebandsWidth) ? sidebandsWidth : 200;
                }

                // Use our fallback value
                if (settings != null && settings.Count > 0 && settings.FirstOrDefault(s => s.Name == nameof(CurrentLanguage)) != null)
                    CurrentLanguage = settings.FirstOrDefault(s => s.Name == nameof(CurrentLanguage))?.Value;
                else
                    CurrentLanguage = CultureInfo.CurrentUICulture.Name;

                // Use our fallback value
                if (UpdateUrl == null)
                {
                    // Built from the UpdateServer and UpdateTrack app settings joined by a slash;
                    // missing keys concatenate as empty strings, so with neither set the result is
                    // "/".
                    UpdateUrl = ConfigurationManager.AppSettings["UpdateServer"] + "/" + ConfigurationManager.AppSettings["UpdateTrack"];
                }
                // From here on lines run even with no file: settings?. yields null and the
                // fallback string decides. With no file, Prefer10ms and ImpulseDecimation end up
                // true.
                Prefer10ms = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(Prefer10ms))?.Value ?? bool.TrueString);
                ImpulseDecimation = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(ImpulseDecimation))?.Value ?? bool.TrueString);
                // The setter also writes the value to IAppDetails when resolvable, and ItPolicies
                // can force it to false.
                ConnectionOptionsHttp = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(ConnectionOptionsHttp))?.Value ?? bool.FalseString);
                // Missing entry gives true; the setter forwards the value to ItPolicies.
                AllowDataSharing = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(AllowDataSharing))?.Value ?? bool.TrueString);
                UseEngineeringUnit = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(UseEngineeringUnit))?.Value ?? bool.FalseString);
                UseImperialUnits = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(UseImperialUnits))?.Value ?? bool.FalseString);
                ShowStandardDeviation = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(ShowStandardDeviation))?.Value ?? bool.FalseString);
                // Missing or non-integer text gives 0; an unchanged 0 raises no
                // UncertaintyChanged.
                Situation = int.TryParse(settings?.FirstOrDefault(s => s.Name == nameof(Situation))?.Value, out var situation) ? situation : 0;
                Coverage = int.TryParse(settings?.FirstOrDefault(s => s.Name == nameof(Coverage))?.Value, out var coverage) ? coverage : 0;
                ReportSettingsIncludePartitionGeometries = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(ReportSettingsIncludePartitionGeometries))?.Value ?? bool.FalseString);
                // Auto-properties: plain assignment, no notification. A missing entry gives null.
                LogoFile = settings?.FirstOrDefault(s => s.Name == nameof(LogoFile))?.Value;
                SignatureFile = settings?.FirstOrDefault(s => s.Name == nameof(SignatureFile))?.Value;
                ReportSettingsSignature = settings?.FirstOrDefault(s => s.Name == nameof(ReportSettingsSignature))?.Value;
                ReportSettingsTestInstitute = settings?.FirstOrDefault(s => s.Name == nameof(ReportSettingsTestInstitute))?.Value;
                // Missing entries give false for the report and export flags that follow.
                UseLogoFile = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(UseLogoFile))?.Value ?? bool.FalseString);
                UseSignatureFile = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(UseSignatureFile))?.Value ?? bool.FalseString);
                ReportSettingsIncludeMethodEquipment = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(ReportSettingsIncludeMethodEquipment))?.Value ?? bool.FalseString);
                ReportSettingsIncludeResultSummary = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(ReportSettingsIncludeResultSummary))?.Value ?? bool.FalseString);
                ReportSettingsUseBitmaps = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(ReportSettingsUseBitmaps))?.Value ?? bool.FalseString);
                ExportL1 = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(ExportL1))?.Value ?? bool.FalseString);
                ExportL2 = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(ExportL2))?.Value ?? bool.FalseString);
                ExportB2 = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(ExportB2))?.Value ?? bool.FalseString);
                ExportBck = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(ExportBck))?.Value ?? bool.FalseString);
                ExportT2Spectra = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(ExportT2Spectra))?.Value ?? bool.FalseString);
                ExportT2Decay = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(ExportT2Decay))?.Value ?? bool.FalseString);
                ExportSPC = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(ExportSPC))?.Value ?? bool.FalseString);
                ExportSetup = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(ExportSetup))?.Value ?? bool.FalseString);
                ExportResult = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(ExportResult))?.Value ?? bool.FalseString);
                ExportAnnotations = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(ExportAnnotations))?.Value ?? bool.FalseString);
                ExportAsSeparate = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(ExportAsSeparate))?.Value ?? bool.FalseString);
                // Replaces the initial empty dictionary only when the entry exists.
                var expandedStates = settings?.FirstOrDefault(s => s.Name == nameof(PropertyPanelExpandedStates))?.Value;
                if (expandedStates != null) PropertyPanelExpandedStates = JsonConvert.DeserializeObject<Dictionary<string, bool>>(expandedStates);
                // Missing or unknown text gives Rms.
                VibrationUnit = Enum.TryParse(settings?.FirstOrDefault(s => s.Name == nameof(VibrationUnit))?.Value, out VibrationUnitType vibrationUnit) ? vibrationUnit : VibrationUnitType.Rms;
                // Missing entry gives true, so a fresh install hides cursor values even though the
                // field default is false.
                ReportSettingsHideCursorValues = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(ReportSettingsHideCursorValues))?.Value ?? bool.TrueString);
                ShowMainProfileView = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(ShowMainProfileView))?.Value ?? bool.TrueString);
                ShowMainSpectrumView = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(ShowMainSpectrumView))?.Value ?? bool.TrueString);
                ShowMainTableView = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(ShowMainTableView))?.Value ?? bool.TrueString);
                // Empty or missing gives HTML; an unknown name throws. The setter raises
                // ReportFormatChanged on a change.
                var format = settings?.FirstOrDefault(s => s.Name == nameof(ReportFormat))?.Value;
                ReportFormat = string.IsNullOrEmpty(format) ? ReportViewModel.Format.HTML : (ReportViewModel.Format)Enum.Parse(typeof(ReportViewModel.Format), format);
                ResidualSettingsCorrectForResidual = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(ResidualSettingsCorrectForResidual))?.Value ?? bool.TrueString);
                var residualCorrectionStandard = settings?.FirstOrDefault(s => s.Name == nameof(ResidualCorrectionStandard))?.Value;
                // Empty or missing gives BkCorrectChart, matching the field default.
                ResidualCorrectionStandard = string.IsNullOrEmpty(residualCorrectionStandard) ? ResidualCorrectionStandards.BkCorrectChart : (ResidualCorrectionStandards)Enum.Parse(typeof(ResidualCorrectionStandards), residualCorrectionStandard);
                // Missing entries keep the current field values through the invariant round trip.
                MinimumLevelDifference = Convert.ToDouble(settings?.FirstOrDefault(s => s.Name == nameof(MinimumLevelDifference))?.Value ?? MinimumLevelDifference.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                MaximumLevelDifference = Convert.ToDouble(settings?.FirstOrDefault(s => s.Name == nameof(MaximumLevelDifference))?.Value ?? MaximumLevelDifference.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                ResidualMaximumCorrection = Convert.ToDouble(settings?.FirstOrDefault(s => s.Name == nameof(ResidualMaximumCorrection))?.Value ?? ResidualMaximumCorrection.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                // Missing entry keeps 3600.
                TimeBlocksDuration = Convert.ToInt32(settings?.FirstOrDefault(s => s.Name == nameof(TimeBlocksDuration))?.Value ?? TimeBlocksDuration.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

                //
                // AppAO specific settings
                //
                Percentile = Convert.ToDouble(settings?.FirstOrDefault(s => s.Name == nameof(Percentile))?.Value ?? Percentile.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                // Missing entry gives true.
                CalculateBackgroundSound = Convert.ToBoolean(settings?.FirstOrDefault(s => s.Name == nameof(CalculateBackgroundSound))?.Value ?? bool.TrueString);
                var backgroundSumMethodString = settings?.FirstOrDefault(s => s.Name == nameof(BackgroundSumMethod))?.Value;
                // Empty or missing gives Linear; an unknown name throws and stops the remaining
                // lines.
                BackgroundSumMethod = string.IsNullOrEmpty(backgroundSumMethodString) ? SumMethods.Linear : (SumMethods)Enum.Parse(typeof(SumMethods), backgroundSumMethodString);
                // Missing entries keep 25200, 68400 and 82800, the seconds for 7:00, 19:00 and
                // 23:00.
                LdenDayStart = Convert.ToInt32(settings?.FirstOrDefault(s => s.Name == nameof(LdenDayStart))?.Value ?? LdenDayStart.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                LdenEveningStart = Convert.ToInt32(settings?.FirstOrDefault(s => s.Name == nameof(LdenEveningStart))?.Value ?? LdenEveningStart.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                LdenNightStart = Convert.ToInt32(settings?.FirstOrDefault(s => s.Name == nameof(LdenNightStart))?.Value ?? LdenNightStart.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                // The penalty setters call Save, which returns at once here.
                LdenEveningPenalty = Convert.ToDouble(settings?.FirstOrDefault(s => s.Name == nameof(LdenEveningPenalty))?.Value ?? LdenEveningPenalty.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                LdenNightPenalty = Convert.ToDouble(settings?.FirstOrDefault(s => s.Name == nameof(LdenNightPenalty))?.Value ?? LdenNightPenalty.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            }
            catch
            {
                // ignored
            }
            finally
            {
                // Cleared in finally so Save works again even after a failed load.
                Loading = false;
            }
        }

        /// <summary>
        /// Writes the complete settings list on every call, so each saving setter rewrites the
        /// whole file. It returns without doing anything while Load is running.
        /// </summary>
        public void Save()
        {
            // Prevents a setter called from Load from overwriting the file with partly loaded
            // values.
            if (Loading) return;

            // Sends an analytics event with a subset of the settings first; when no analytics
            // service is set the null-conditional call skips it.
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Information, "SavingSettings", new
            {
                CurrentLanguage, CurrentThemeMode, ExportType = ExportType.ToString(), OpenFileExplorerAfterExport, OpenExcelAfterExport, UseExcelMasterFile, UseInvariantExportLanguage, ExportFastLoggingData, ExportAnnotationsAndSignalRecordings, ExportConvertToWav, ExportMergeAudioFiles, RestoreBounds, Maximized, LeftSidePanelWidth, RightSidePanelWidth, DigitalGain, WindDirectionLow, WindDirectionHigh, WindSpeedLow, WindSpeedHigh, RainfallLow, RainfallHigh
            }));

            // Negative gain is the auto-gain marker, as handled by Load.
            bool useAutoGain = DigitalGain < 0;
            // Entries are looked up by name in Load with FirstOrDefault, so their order here does
            // not matter and a duplicate name would be shadowed by its first occurrence. A new
            // setting needs an entry here and a read in Load with the same nameof key.
            // AllowDataSharing stores the raw field so the user's choice survives a policy block.
            var settings = new List<SettingsParameter>
            {
                new() { Name = nameof(Version), Value = Version.ToString() },
                new() { Name = nameof(CurrentLanguage), Value = CurrentLanguage },
                new() { Name = nameof(CurrentThemeMode), Value = CurrentThemeMode.ToString() },
                new() { Name = nameof(CurrentDecimalPlaces), Value = CurrentDecimalPlaces.ToString() },
                new() { Name = nameof(ExportType), Value = ExportType.ToString() },
                new() { Name = nameof(ExcelFormat), Value = ExcelFormat.ToString() },
                new() { Name = nameof(OpenFileExplorerAfterExport), Value = OpenFileExplorerAfterExport.ToString() },
                new() { Name = nameof(OpenExcelAfterExport), Value = OpenExcelAfterExport.ToString() },
                new() { Name = nameof(UseExcelMasterFile), Value = UseExcelMasterFile.ToString() },
                new() { Name = nameof(ExcelMasterFile), Value = ExcelMasterFile },
                new() { Name = nameof(ExportFolder), Value = ExportFolder },
                new() { Name = nameof(ExportReportFolder), Value = ExportReportFolder },
                new() { Name = nameof(UseInvariantExportLanguage), Value = UseInvariantExportLanguage.ToString() },
                new() { Name = nameof(ExportFastLoggingData), Value = ExportFastLoggingData.ToString() },
                new() { Name = nameof(ExportImpulseAnalysis), Value = ExportImpulseAnalysis.ToString() },
                new() { Name = nameof(ExportAnnotationsAndSignalRecordings), Value = ExportAnnotationsAndSignalRecordings.ToString() },
                new() { Name = nameof(ExportConvertToWav), Value = ExportConvertToWav.ToString() },
                new() { Name = nameof(ExportMergeAudioFiles), Value = ExportMergeAudioFiles.ToString() },
                new() { Name = nameof(FFplayPath), Value = FFplayPath },
                new() { Name = nameof(FFmpegPath), Value = FFmpegPath },
                new() { Name = nameof(ProjectFolder), Value = ProjectFolder },
                new() { Name = nameof(RestoreBounds), Value = RestoreBounds.ToString(CultureInfo.InvariantCulture) },
                new() { Name = nameof(Maximized), Value = Maximized.ToString() },
                new() { Name = nameof(LastIPAddress), Value = LastIPAddress },
                new() { Name = nameof(UsbIpAddress), Value = UsbIpAddress },
                new() { Name = nameof(LeftSidePanelWidth), Value = LeftSidePanelWidth.ToString(CultureInfo.InvariantCulture) },
                new() { Name = nameof(RightSidePanelWidth), Value = RightSidePanelWidth.ToString(CultureInfo.InvariantCulture) },
                new() { Name = nameof(DigitalGain), Value = useAutoGain ? "25" : DigitalGain.ToString(CultureInfo.InvariantCulture) },
                new() { Name = nameof(EulaAccepted), Value = EulaAccepted.ToString() },
                new() { Name = nameof(ShowExportOfRawStatisticsOption), Value = ShowExportOfRawStatisticsOption.ToString() },
                new() { Name = nameof(WeatherUnits), Value = JsonConvert.SerializeObject(WeatherUnits) },
                new() { Name = "UseAutoGain", Value = useAutoGain.ToString() },
                new() { Name = nameof(WinWordProcessRunning), Value = JsonConvert.SerializeObject(WinWordProcessRunning) },
                new() { Name = nameof(SidebarExpandedStates), Value = JsonConvert.SerializeObject(SidebarExpandedStates) },
                new() { Name = nameof(WindDirectionLow), Value = WindDirectionLow.ToString(CultureInfo.InvariantCulture) },
                new() { Name = nameof(WindDirectionHigh), Value = WindDirectionHigh.ToString(CultureInfo.InvariantCulture) },
                new() { Name = nameof(WindSpeedLow), Value = WindSpeedLow.ToString(CultureInfo.InvariantCulture) },
                new() { Name = nameof(WindSpeedHigh), Value = WindSpeedHigh.ToString(CultureInfo.InvariantCulture) },
                new() { Name = nameof(RainfallLow), Value = RainfallLow.ToString(CultureInfo.InvariantCulture) },
                new() { Name = nameof(RainfallHigh), Value = RainfallHigh.ToString(CultureInfo.InvariantCulture) },
                new() { Name = nameof(ToneAssessmentStandard), Value = ToneAssessmentStandard.ToString() },
                new() { Name = nameof(ToneAssessmentContour), Value = ToneAssessmentContour.ToString() },
                new() { Name = nameof(ToneAssessmentLevelDifferenceLow), Value = ToneAssessmentLevelDifferenceLow.ToString(CultureInfo.InvariantCulture) },
                new() { Name = nameof(ToneAssessmentSelectedBandrangeLowLow), Value = ToneAssessmentSelectedBandrangeLowLow.ToString(CultureInfo.InvariantCulture) },
                new() { Name = nameof(ToneAssessmentSelectedBandrangeLowHigh), Value = ToneAssessmentSelectedBandrangeLowHigh.ToString(CultureInfo.InvariantCulture) },
                new() { Name = nameof(ToneAssessmentLevelDifferenceMid), Value = ToneAssessmentLevelDifferenceMid.ToString(CultureInfo.InvariantCulture) },
                new() { Name = nameof(ToneAssessmentSelectedBandrangeMidLow), Value = ToneAssessmentSelectedBandrangeMidLow.ToString(CultureInfo.InvariantCulture) },
                new() { Name = nameof(ToneAssessmentSelectedBandrangeMidHigh), Value = ToneAssessmentSelectedBandrangeMidHigh.ToString(CultureInfo.InvariantCulture) },
                new() { Name = nameof(ToneAssessmentLevelDifferenceHigh), Value = ToneAssessmentLevelDifferenceHigh.ToString(CultureInfo.InvariantCulture) },
                new() { Name = nameof(ToneAssessmentSelectedBandrangeHighLow), Value = ToneAssessmentSelectedBandrangeHighLow.ToString(CultureInfo.InvariantCulture) },
                new() { Name = nameof(ToneAssessmentSelectedBandrangeHighHigh), Value = ToneAssessmentSelectedBandrangeHighHigh.ToString(CultureInfo.InvariantCulture) },
                new() { Name = nameof(ToneSeekCriterion), Value = ToneSeekCriterion.ToString(CultureInfo.InvariantCulture) },
                new() { Name = nameof(ToneAssessmentStandardFFT), Value = ToneAssessmentStandardFFT.ToString() },
                new() { Name = nameof(MinimumDuration), Value = MinimumDuration.ToString(CultureInfo.InvariantCulture) },
                new() { Name = nameof(ToneSearchSelectedBandrangeLow), Value = ToneSearchSelectedBandrangeLow.ToString(CultureInfo.InvariantCulture) },
                new() { Name = nameof(ToneSearchSelectedBandrangeHigh), Value = ToneSearchSelectedBandrangeHigh.ToString(CultureInfo.InvariantCulture) },
                new() { Name = nameof(HiddenMeasurementTableParameters), Value = JsonConvert.SerializeObject(HiddenMeasurementTableParameters) },
                new() { Name = nameof(Prefer10ms), Value = Prefer10ms.ToString() },
                new() { Name = nameof(MinimumKI), Value = MinimumKI.ToString(CultureInfo.InvariantCulture) },
                new() { Name = nameof(FFTYScaling), Value = FFTYScaling.ToString() },
                new() { Name = nameof(FFTXScaling), Value = FFTXScaling.ToString() },
                new() { Name = nameof(YAxisScaling), Value = YAxisScaling.ToString() },
                new() { Name = nameof(ImpulseDecimation), Value = ImpulseDecimation.ToString() },
                new() { Name = nameof(ConnectionOptionsHttp), Value = ConnectionOptionsHttp.ToString() },
                new() { Name = nameof(AllowDataSharing), Value = _allowDataSharing.ToString() },
                new() { Name = nameof(UseEngineeringUnit), Value = UseEngineeringUnit.ToString() },
                new() { Name = nameof(UseImperialUnits), Value = UseImperialUnits.ToString() },
                new() { Name = nameof(ShowStandardDeviation), Value = ShowStandardDeviation.ToString() },
                new() { Name = nameof(Situation), Value = Situation.ToString(CultureInfo.InvariantCulture) },
                new() { Name = nameof(Coverage), Value = Coverage.ToString(CultureInfo.InvariantCulture) },
                new() { Name = nameof(ReportSettingsIncludePartitionGeometries), Value = ReportSettingsIncludePartitionGeometries.ToString() },
                new() { Name = nameof(LogoFile), Value = LogoFile },
                new() { Name = nameof(SignatureFile), Value = SignatureFile },
                new() { Name = nameof(ReportSettingsSignature), Value = ReportSettingsSignature },
                new() { Name = nameof(ReportSettingsTestInstitute), Value = ReportSettingsTestInstitute },
                new() { Name = nameof(UseLogoFile), Value = UseLogoFile.ToString() },
                new() { Name = nameof(UseSignatureFile), Value = UseSignatureFile.ToString() },
                new() { Name = nameof(ReportSettingsIncludeMethodEquipment), Value = ReportSettingsIncludeMethodEquipment.ToString() },
                new() { Name = nameof(ReportSettingsIncludeResultSummary), Value = ReportSettingsIncludeResultSummary.ToString() },
                new() { Name = nameof(ReportSettingsUseBitmaps), Value = ReportSettingsUseBitmaps.ToString() },
                new() { Name = nameof(ExportL1), Value = ExportL1.ToString() },
                new() { Name = nameof(ExportL2), Value = ExportL2.ToString() },
                new() { Name = nameof(ExportB2), Value = ExportB2.ToString() },
                new() { Name = nameof(ExportBck), Value = ExportBck.ToString() },
                new() { Name = nameof(ExportT2Spectra), Value = ExportT2Spectra.ToString() },
                new() { Name = nameof(ExportT2Decay), Value = ExportT2Decay.ToString() },
                new() { Name = nameof(ExportSPC), Value = ExportSPC.ToString() },
                new() { Name = nameof(ExportSetup), Value = ExportSetup.ToString() },
                new() { Name = nameof(ExportResult), Value = ExportResult.ToString() },
                new() { Name = nameof(ExportAnnotations), Value = ExportAnnotations.ToString() },
                new() { Name = nameof(ExportAsSeparate), Value = ExportAsSeparate.ToString() },
                new() { Name = nameof(PropertyPanelExpandedStates), Value = JsonConvert.SerializeObject(PropertyPanelExpandedStates) },
                new() { Name = nameof(VibrationUnit), Value = VibrationUnit.ToString() },
                new() { Name = nameof(ReportFormat), Value = ReportFormat.ToString() },
                new() { Name = nameof(FFTLines), Value = FFTLines.ToString() },
                new() { Name = nameof(FFTSpan), Value = FFTSpan.ToString() },
                new() { Name = nameof(NoHarmonics), Value = NoHarmonics.ToString() },
                new() { Name = nameof(NoSidebands), Value = NoSidebands.ToString() },
                new() { Name = nameof(SidebandsWidth), Value = SidebandsWidth.ToString() },
                new() { Name = nameof(ReportSettingsHideCursorValues), Value = ReportSettingsHideCursorValues.ToString() },
                new() { Name = nameof(ShowMainProfileView), Value = ShowMainProfileView.ToString() },
                new() { Name = nameof(ShowMainSpectrumView), Value = ShowMainSpectrumView.ToString()},
                new() { Name = nameof(ShowMainTableView), Value = ShowMainTableView.ToString() },
                new() { Name = nameof(ResidualSettingsCorrectForResidual), Value = ResidualSettingsCorrectForResidual.ToString() },
                new() { Name = nameof(ResidualCorrectionStandard), Value = ResidualCorrectionStandard.ToString() },
                new() { Name = nameof(MinimumLevelDifference), Value = MinimumLevelDifference.ToString(CultureInfo.InvariantCulture)},
                new() { Name = nameof(MaximumLevelDifference), Value = MaximumLevelDifference.ToString(CultureInfo.InvariantCulture)},
                new() { Name = nameof(ResidualMaximumCorrection), Value = ResidualMaximumCorrection.ToString(CultureInfo.InvariantCulture)},
                new() { Name = nameof(TimeBlocksDuration), Value = TimeBlocksDuration.ToString(CultureInfo.InvariantCulture)},

                //
                // AppAO specific settings
                //
                new() { Name = nameof(Percentile), Value = Percentile.ToString(CultureInfo.InvariantCulture)},
                new () { Name = nameof(CalculateBackgroundSound), Value = CalculateBackgroundSound.ToString()},
                new () { Name = nameof(BackgroundSumMethod), Value = BackgroundSumMethod.ToString()},
                new() { Name = nameof(LdenDayStart), Value = LdenDayStart.ToString(CultureInfo.InvariantCulture) },
                new() { Name = nameof(LdenEveningStart), Value = LdenEveningStart.ToString(CultureInfo.InvariantCulture) },
                new() { Name = nameof(LdenNightStart), Value = LdenNightStart.ToString(CultureInfo.InvariantCulture)},
                new() { Name = nameof(LdenEveningPenalty), Value = LdenEveningPenalty.ToString(CultureInfo.InvariantCulture)},
                new() { Name = nameof(LdenNightPenalty), Value = LdenNightPenalty.ToString(CultureInfo.InvariantCulture)}
            };
            // SaveXML swallows any failure, so Save gives callers no indication when writing
            // fails.
            SaveXML(SettingsFile, settings);
        }
    }
}
