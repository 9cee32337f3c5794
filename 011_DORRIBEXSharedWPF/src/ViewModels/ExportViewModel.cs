/*
 * Drives an export dialog that writes the chosen measurements either to an Excel workbook,
 * optionally built on a master template, or to a text file, and can also write building acoustics
 * partition results. The constructors load the last choices from IProgramSettings, fill the format
 * and master file lists and pick output names that do not clash with files already in the export
 * folder. The destination is kept as a folder plus one file name per format, and
 * AdjustExportFoldersAndNames either rebuilds ExportFileFullName from these parts or splits a
 * typed path back into them. ClickActionCommand builds an ExcelExport or TextExport into
 * OfficeTask, sets DialogResult and starts DoExportAsync in the background. DoExportAsync runs the
 * task and may then open the result.
 */
namespace DORRIBEX.Shared.WPF.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Forms;
    using System.Windows.Input;
    using ExcelWriter;
    using Helpers;
    using Microsoft.Extensions.Logging;
    using Models;
    using MvvmCross;
    using MvvmCross.Localization;
    using MvvmCross.ViewModels;
    using DORRIBEX.Shared.Core.Helpers;
    using DORRIBEX.Shared.Core.Models;
    using DORRIBEX.Shared.Core.Models.PostProcessing;
    using DORRIBEX.Shared.Core.Services;
    using DORRIBEX.Shared.Core.ViewModels;
    using DORRIBEX.Shared.WPF.Enums;
    using DORRIBEX.Shared.WPF.Services;

    /// <summary>
    /// Built through one of two constructors: the measurement-only one, or the building acoustics
    /// one, which chains to it and adds partition models and section flags. Most properties raise
    /// change notification through SetProperty, but some methods write backing fields directly,
    /// which changes values without notifying bindings.
    /// </summary>
    public class ExportViewModel : BaseViewModel
    {
        /// <summary>
        /// Cached result of ExcelVersion, shared by all instances. Zero means no version has been
        /// read yet or the read failed, so ExcelVersion tries again on every call while the value
        /// stays zero.
        /// </summary>
        private static double ExcelVersionNumber;
        private ICommand _clickActionCommand;
        private ICommand _clickDestinationBrowseCommand;
        private ICommand _clickMasterBrowseCommand;
        private ICommand _clickHelpCommand;
        private readonly IHelpService _helpService;
        private readonly IAppDetails _appDetails;
        private readonly IProgramSettings _programSettings;
        /// <summary>
        /// The measurements handed to the export task, also scanned for fast data and for audio
        /// files.
        /// </summary>
        private readonly List<Measurement> _measurements;
        private readonly IProjectService _projectService;
        /// <summary>
        /// Building acoustics section choices. Only the building acoustics constructor loads them
        /// from the settings, and ClickActionCommand reads them only when ExportModels is not null.
        /// </summary>
        private bool _exportSetup, _exportResult, _exportL1, _exportL2, _exportB2, _exportBck, _exportT2Spectra, _exportT2Decay, _exportSPC, _exportAnnotations, _exportAsSeparate;
        /// <summary>
        /// The launch choice is kept per format: _launchExcel applies after an Excel export and
        /// _launchExplorer after a text export. PerformPostAction shows and edits the one that
        /// belongs to the current ExportType.
        /// </summary>
        private bool _launchExcel;
        private bool _launchExplorer;
        /// <summary>
        /// Localized captions for the post-action checkbox, swapped in by SelectedExportFormat when
        /// the format changes.
        /// </summary>
        private readonly string _launchExcelText;
        private readonly string _launchExplorerText;
        private string _localizableString;
        private ExportType _exportType;
        /// <summary>
        /// The folder is kept apart from the two file names, so switching the format keeps each
        /// name. _exportFileFullName holds the combined path, which the user can also type
        /// directly.
        /// </summary>
        private string _exportFolder;
        private string _masterFolder;
        private string _exportFileFullName;
        private string _exportExcelFileName;
        private string _exportTextFileName;
        private string _masterFileName;
        private string _exportText;
        private string _destinationFileText;
        private string _masterFileText;
        private string _masterFileFilter;
        private string _destinationFileFilter;
        private string _destinationFileFilterText;
        private bool _isExcelAvailable;
        private bool _useMasterFile;
        private bool _useInvariantExportLanguage;
        private bool _showExportFastLoggingData;
        private bool _exportFastLoggingData;
        private bool _exportImpulseAnalysis;
        private bool _exportStatisticalLoggingData;
        private bool _showStatisticalLoggingData;
        private bool _exportAnnotationsAndSignalRecordings;
        private bool _exportConvertToWav;
        private bool _exportMergeAudioFiles;
        private string _performPostActionText;
        private bool _performPostAction;
        private bool _anyFlacFiles;
        private bool? _dialogResult;
        private string _selectedExportFormat;
        private string _selectedMasterFile;
        private string _selectedExcelFormat;

        /// <summary>
        /// True when the host application is the Enviro variant. It chooses the help topic and is
        /// passed on to the export task.
        /// </summary>
        public bool IsEnviro => _appDetails.BkApplication == BkApplication.Enviro;

        public string LocalizableString
        {
            get => _localizableString;

            set => SetProperty(ref _localizableString, value);
        }

        public ExportType ExportType
        {
            get => _exportType;

            set => SetProperty(ref _exportType, value);
        }

        public string ExportFolder
        {
            get => _exportFolder;

            set => SetProperty(ref _exportFolder, value);
        }

        public string MasterFolder
        {
            get => _masterFolder;

            set => SetProperty(ref _masterFolder, value);
        }

        public string ExportFileFullName
        {
            get => _exportFileFullName;

            set => SetProperty(ref _exportFileFullName, value);
        }

        public string ExportExcelFileName
        {
            get => _exportExcelFileName;

            set => SetProperty(ref _exportExcelFileName, value);
        }

        public string ExportTextFileName
        {
            get => _exportTextFileName;

            set => SetProperty(ref _exportTextFileName, value);
        }

        public string MasterFileName
        {
            get => _masterFileName;

            set
            {
                SetProperty(ref _masterFileName, value);
            }
        }

        public string ExportText
        {
            get => _exportText;

            set => SetProperty(ref _exportText, value);
        }

        public string DestinationFileText
        {
            get => _destinationFileText;

            set => SetProperty(ref _destinationFileText, value);
        }

        public string MasterFileText
        {
            get => _masterFileText;

            set => SetProperty(ref _masterFileText, value);
        }

        public string MasterFileFilter
        {
            get => _masterFileFilter;

            set => SetProperty(ref _masterFileFilter, value);
        }

        public string DestinationFileFilter
        {
            get => _destinationFileFilter;

            set => SetProperty(ref _destinationFileFilter, value);
        }

        public string DestinationFileFilterText
        {
            get => _destinationFileFilterText;

            set => SetProperty(ref _destinationFileFilterText, value);
        }

        public bool IsExcelAvailable
        {
            get => _isExcelAvailable;

            set => SetProperty(ref _isExcelAvailable, value);
        }

        public bool UseMasterFile
        {
            get => _useMasterFile;

            set => SetProperty(ref _useMasterFile, value);
        }

        public bool UseInvariantExportLanguage
        {
            get => _useInvariantExportLanguage;

            set => SetProperty(ref _useInvariantExportLanguage, value);
        }

        public bool ShowExportFastLoggingData
        {
            get => _showExportFastLoggingData;

            set => SetProperty(ref _showExportFastLoggingData, value);
        }

        public bool ExportFastLoggingData
        {
            get => _exportFastLoggingData;

            set => SetProperty(ref _exportFastLoggingData, value);
        }

        public bool ExportImpulseAnalysis
        {
            get => _exportImpulseAnalysis;

            set => SetProperty(ref _exportImpulseAnalysis, value);
        }

        public bool ExportStatisticalLoggingData
        {
            get => _exportStatisticalLoggingData;

            set => SetProperty(ref _exportStatisticalLoggingData, value);
        }

        public bool ShowStatisticalLoggingData
        {
            get => _showStatisticalLoggingData;

            set => SetProperty(ref _showStatisticalLoggingData, value);
        }

        public bool ExportAnnotationsAndSignalRecordings
        {
            get => _exportAnnotationsAndSignalRecordings;

            set => SetProperty(ref _exportAnnotationsAndSignalRecordings, value);
        }

        public bool ExportConvertToWav
        {
            get => _exportConvertToWav;

            set => SetProperty(ref _exportConvertToWav, value);
        }

        public bool ExportMergeAudioFiles
        {
            get => _exportMergeAudioFiles;

            set => SetProperty(ref _exportMergeAudioFiles, value);
        }

        public string PerformPostActionText
        {
            get => _performPostActionText;

            set => SetProperty(ref _performPostActionText, value);
        }

        /// <summary>
        /// Checkbox for the action after the export: opening the workbook, or opening Explorer on
        /// the text file.
        /// </summary>
        public bool PerformPostAction
        {
            get => _performPostAction;

            set
            {
                SetProperty(ref _performPostAction, value);

                // Routes the value to the flag of the current format. For example, with ExportType
                // Text, checking the box sets _launchExplorer and leaves _launchExcel untouched.
                // The format must therefore be set before this property.
                if (ExportType == ExportType.Excel)
                {
                    _launchExcel = value;
                }
                else
                {
                    _launchExplorer = value;
                }
            }
        }

        public bool AnyFlacFiles
        {
            get => _anyFlacFiles;

            set => SetProperty(ref _anyFlacFiles, value);
        }

        public bool? DialogResult
        {
            get => _dialogResult;

            set => SetProperty(ref _dialogResult, value);
        }

        /// <summary>
        /// Calls ExcelVersion only to fill the shared version cache; the result is discarded.
        /// </summary>
        public static void StartExcel()
        {
            ExcelVersion();
        }

        /// <summary>
        /// Building acoustics export: the partitions' results (exportModels) beside their measurements, with
        /// the sections to write taken from the last choice stored in the program settings.
        /// </summary>
        public ExportViewModel(IMvxTextProvider textProvider, IProjectService projectService, IProgramSettings programSettings, List<ExcelExportModel> exportModels,
            List<Measurement> measurements, string projectName, IHelpService helpService, IAppDetails appDetails)
            : this(textProvider, measurements, projectName, helpService, appDetails, programSettings)
        {
            // Runs after the chained constructor has loaded the common settings, so the section
            // flags below are added on top of that state.
            _projectService = projectService;
            ExportModels = exportModels;
            _exportSetup = programSettings.ExportSetup;
            _exportResult = programSettings.ExportResult;
            _exportL1 = programSettings.ExportL1;
            _exportL2 = programSettings.ExportL2;
            _exportB2 = programSettings.ExportB2;
            _exportBck = programSettings.ExportBck;
            _exportT2Spectra = programSettings.ExportT2Spectra;
            _exportT2Decay = programSettings.ExportT2Decay;
            _exportSPC = programSettings.ExportSPC;
            _exportAnnotations = programSettings.ExportAnnotations;
            _exportAsSeparate = programSettings.ExportAsSeparate;
        }

        /// <summary>The partitions of a building acoustics export; null for a measurement export.</summary>
        public List<ExcelExportModel> ExportModels { get; }

        public bool ExportSetup { get => _exportSetup; set => SetProperty(ref _exportSetup, value); }
        public bool ExportResult { get => _exportResult; set => SetProperty(ref _exportResult, value); }
        public bool ExportL1 { get => _exportL1; set => SetProperty(ref _exportL1, value); }
        public bool ExportL2 { get => _exportL2; set => SetProperty(ref _exportL2, value); }
        public bool ExportB2 { get => _exportB2; set => SetProperty(ref _exportB2, value); }
        public bool ExportBck { get => _exportBck; set => SetProperty(ref _exportBck, value); }
        public bool ExportT2Spectra { get => _exportT2Spectra; set => SetProperty(ref _exportT2Spectra, value); }
        public bool ExportT2Decay { get => _exportT2Decay; set => SetProperty(ref _exportT2Decay, value); }
        public bool ExportSPC { get => _exportSPC; set => SetProperty(ref _exportSPC, value); }
        public bool ExportAnnotations { get => _exportAnnotations; set => SetProperty(ref _exportAnnotations, value); }
        /// <summary>Each partition to its own file instead of one workbook.</summary>
        public bool ExportAsSeparate { get => _exportAsSeparate; set => SetProperty(ref _exportAsSeparate, value); }

        /// <summary>
        /// Common constructor, where the order of steps matters. MasterFiles must exist before
        /// PopulateMasterFileDropdown fills it. The list must be filled before UpdateFileExtensions
        /// reads MasterFiles[0]. ExportFolder must be set before ChangeDublicatedFileName looks for
        /// name clashes in it.
        /// </summary>
        public ExportViewModel(IMvxTextProvider textProvider, List<Measurement> measurements, string projectName, IHelpService helpService, IAppDetails appDetails, IProgramSettings programSettings)
            : base(textProvider)
        {
            _helpService = helpService;
            _appDetails = appDetails;
            _programSettings = programSettings;
            _exportText = TextProvider.GetText(string.Empty, string.Empty, "Export");
            _launchExcelText = TextProvider.GetText(string.Empty, string.Empty, "LaunchExcel");
            _launchExplorerText = TextProvider.GetText(string.Empty, string.Empty, "LaunchExplorer");
            // The filter follows the file dialog format: a caption, then "|", then the pattern.
            DestinationFileFilterText = TextProvider.GetText(string.Empty, string.Empty, "FileFiltersTextFile") + "(*.txt) | *.txt";
            // Default names come from the project name. For example, project "Site A" gives "Site
            // A.xlsx" and "Site A.txt"; both may be renumbered below if the export folder already
            // holds them.
            _exportExcelFileName = projectName + ".xlsx";
            _exportTextFileName = projectName + ".txt";
            _measurements = measurements;
            // The saved master path is split into a name and a folder; the folder is then scanned
            // to fill the dropdown.
            _masterFileName = Path.GetFileName(_programSettings.ExcelMasterFile);
            _masterFolder = Path.GetDirectoryName(_programSettings.ExcelMasterFile);
            _exportFolder = _programSettings.ExportFolder;
            _launchExcel = _programSettings.OpenExcelAfterExport;
            _launchExplorer = _programSettings.OpenFileExplorerAfterExport;
            _useMasterFile = _programSettings.UseExcelMasterFile;
            _useInvariantExportLanguage = _programSettings.UseInvariantExportLanguage;
            _exportAnnotationsAndSignalRecordings = _programSettings.ExportAnnotationsAndSignalRecordings;
            _exportFastLoggingData = _programSettings.ExportFastLoggingData;
            _exportImpulseAnalysis = _programSettings.ExportImpulseAnalysis;
            _exportStatisticalLoggingData = _programSettings.ShowExportOfRawStatisticsOption;
            _exportConvertToWav = _programSettings.ExportConvertToWav;
            _exportMergeAudioFiles = _programSettings.ExportMergeAudioFiles;
            MasterFiles = new MvxObservableCollection<string>();
            PopulateMasterFileDropdown();
            // Any nonzero version counts as Excel being present. This decides whether the interop
            // format is offered.
            IsExcelAvailable = ExcelVersion() > 0;
            UpdateFileExtensions();
            // Renumbers each default name if a file with that base name already exists in the
            // export folder. For example, "Site A.xlsx" becomes "Site A (1).xlsx".
            ChangeDublicatedFileName(ref _exportExcelFileName);
            ChangeDublicatedFileName(ref _exportTextFileName);
            ExportFormats = new MvxObservableCollection<string>
            {
                TextProvider.GetText(string.Empty, string.Empty, "ExportFormatExcel"),
                TextProvider.GetText(string.Empty, string.Empty, "ExportFormatTSV")
            };
            // The saved type is set first, but the SelectedExportFormat setter on the next line
            // derives ExportType again from the chosen caption. That setter also updates the
            // post-action text and flag and rebuilds ExportFileFullName.
            ExportType = _programSettings.ExportType;
            SelectedExportFormat = ExportType == ExportType.Excel ? TextProvider.GetText(string.Empty, string.Empty, "ExportFormatExcel") : TextProvider.GetText(string.Empty, string.Empty, "ExportFormatTSV");
            // The fast logging option is shown only if at least one measurement has fast or fast
            // CPB data.
            ShowExportFastLoggingData = measurements.Any(c => c.AnyFastData || c.AnyFastCPBData);
            this.AnyFlacFiles = this.UpdateAnyFlacFiles();
            this.ExcelFormats = new MvxObservableCollection<string>
            {
                TextProvider.GetText(string.Empty, string.Empty, "ExcelFormatAuto"),
                TextProvider.GetText(string.Empty, string.Empty, "ExcelFormatOpenXMLDom"),
                TextProvider.GetText(string.Empty, string.Empty, "ExcelFormatOpenXMLWriter")
            };

            // The interop writer is listed only when an Excel version was found.
            if (IsExcelAvailable)
            {
                this.ExcelFormats.Add(TextProvider.GetText(string.Empty, string.Empty, "ExcelFormatInterop"));
            }

            // Maps the saved ExcelFormat to its localized caption; GetExcelFormat does the reverse
            // when exporting.
            if (this._programSettings.ExcelFormat == ExcelFormat.Auto)
            {
                this.SelectedExcelFormat = TextProvider.GetText(string.Empty, string.Empty, "ExcelFormatAuto");
            }
            else if (this._programSettings.ExcelFormat == ExcelFormat.Interop)
            {
                this.SelectedExcelFormat = TextProvider.GetText(string.Empty, string.Empty, "ExcelFormatInterop");
            }
            else if (this._programSettings.ExcelFormat == ExcelFormat.OpenXMLDom)
            {
                this.SelectedExcelFormat = TextProvider.GetText(string.Empty, string.Empty, "ExcelFormatOpenXMLDom");
            }
            else if (this._programSettings.ExcelFormat == ExcelFormat.OpenXMLWriter)
            {
                this.SelectedExcelFormat = TextProvider.GetText(string.Empty, string.Empty, "ExcelFormatOpenXMLWriter");
            }
            else
            {
                this.SelectedExcelFormat = TextProvider.GetText(string.Empty, string.Empty, "ExcelFormatAuto");    // Default, if no format is selected
            }

            // Without Excel the interop entry is not in ExcelFormats, so a saved Interop choice is
            // replaced with Auto for an Excel export.
            if (this.ExportType == ExportType.Excel && !this.IsExcelAvailable)
            {
                this.SelectedExcelFormat = TextProvider.GetText(string.Empty, string.Empty, "ExcelFormatAuto"); // Default, if no format is selected, and excel is not available
            }
        }

        /// <summary>
        /// Turns the selected caption back into an ExcelFormat by comparing it with the same
        /// localized texts used to fill ExcelFormats. Any caption that matches none of them,
        /// including null, yields Auto.
        /// </summary>
        public ExcelFormat GetExcelFormat()
        {
            if (this.SelectedExcelFormat == TextProvider.GetText(string.Empty, string.Empty, "ExcelFormatAuto"))
            {
                return ExcelFormat.Auto;
            }
            else if (this.SelectedExcelFormat == TextProvider.GetText(string.Empty, string.Empty, "ExcelFormatInterop"))
            {
                return ExcelFormat.Interop;
            }
            else if (this.SelectedExcelFormat == TextProvider.GetText(string.Empty, string.Empty, "ExcelFormatOpenXMLDom"))
            {
                return ExcelFormat.OpenXMLDom;
            }
            else if (this.SelectedExcelFormat == TextProvider.GetText(string.Empty, string.Empty, "ExcelFormatOpenXMLWriter"))
            {
                return ExcelFormat.OpenXMLWriter;
            }
            else
            {
                return ExcelFormat.Auto; // Default
            }
        }

        /// <summary> Predicts whether or not any measurement selected for export includes files encoded with Flac. </summary>
        private bool UpdateAnyFlacFiles()
        {
            // Only measurements with audio are checked. Their *.flac files are looked for in a
            // MeasurementFiles subfolder of the measurement folder, and the first match returns
            // true.
            foreach (Measurement m in this._measurements)
            {
                if (m.AnyAudio)
                {
                    string folder = Path.Combine(m.MeasurementFolder, "MeasurementFiles");

                    if (!Directory.Exists(folder))
                    {
                        return false;
                    }

                    if (Directory.GetFiles(folder, "*.flac").Any())
                    {
                        return true; // Found a flac file loaded for export
                    }
                }
            }

            return false; // None of the imported measurements has a flac file for export
        }

        /// <summary>
        /// Rebuilds the master file list. The localized "None" entry always comes first, followed
        /// by the workbooks found in MasterFolder. The previous choice is kept only if
        /// UseMasterFile was set and that name is still listed; otherwise "None" is selected and
        /// UseMasterFile is cleared.
        /// </summary>
        private void PopulateMasterFileDropdown()
        {
            string selected = this.UseMasterFile ? this.MasterFileName : null;
            this.MasterFiles.Clear();
            this.MasterFiles.Add(this.TextProvider.GetText(string.Empty, string.Empty, "None"));

            if (Directory.Exists(this.MasterFolder))
            {
                // The *.xls* pattern also matches legacy .xls files, and the length filter drops
                // them: ".xls" has 4 characters while the accepted extensions have 5.
                IEnumerable<string> masterFilter = Directory.GetFiles(this.MasterFolder, "*.xls*")
                    .Where(f => Path.GetExtension(f).Length != 4);   // Check that every extension is not equal to 4 characters, ie: .xlsx, .xlsm, .xlsb

                foreach (string file in masterFilter)
                {
                    this.MasterFiles.Add(Path.GetFileName(file));
                }
            }

            if (this.UseMasterFile && !this.MasterFiles.Contains(selected))
            {
                selected = this.MasterFiles[0];
                this.UseMasterFile = false;
            }

            // Assigning through the setter turns a null choice into the "None" entry and sets
            // UseMasterFile from the position of the choice.
            this.SelectedMasterFile = selected;
        }

        /// <summary>
        /// The combo box works on localized captions. Any caption other than the Excel one selects
        /// ExportType.Text.
        /// </summary>
        public string SelectedExportFormat
        {
            get => this._selectedExportFormat;

            set
            {
                this.SetProperty(ref this._selectedExportFormat, value);
                this.ExportType = value == this.TextProvider.GetText(string.Empty, string.Empty, "ExportFormatExcel") ? ExportType.Excel : ExportType.Text;
                this.PerformPostActionText = this.ExportType == ExportType.Excel ? this._launchExcelText : this._launchExplorerText;
                // Reads the stored flag of the new format back into the checkbox. This must follow
                // the ExportType change so that the PerformPostAction setter writes to the same
                // flag it read.
                this.PerformPostAction = this.ExportType == ExportType.Excel ? this._launchExcel : this._launchExplorer;

                // Rebuilds ExportFileFullName with the file name that belongs to the new format.
                this.AdjustExportFoldersAndNames();
            }
        }

        public string SelectedMasterFile
        {
            get => this._selectedMasterFile;

            set
            {
                // A null choice falls back to the first entry, the "None" text.
                if (value == null && this.MasterFiles.Count > 0)
                {
                    value = this.MasterFiles[0];
                }

                this.SetProperty(ref this._selectedMasterFile, value);
                this.MasterFileName = this._selectedMasterFile;
                // Index 0 is "None", so only a real workbook turns UseMasterFile on. A name that
                // is not in the list gives -1 and turns it off.
                this.UseMasterFile = this.MasterFiles.IndexOf(this._masterFileName) > 0;
            }
        }

        public string SelectedExcelFormat
        {
            get => this._selectedExcelFormat;

            set
            {
                SetProperty(ref this._selectedExcelFormat, value);
            }
        }

        public MvxObservableCollection<string> ExcelFormats { get; set; }

        public MvxObservableCollection<string> ExportFormats { get; set; }

        public MvxObservableCollection<string> MasterFiles { get; set; }

        /// <summary>
        /// Decimation settings are set from outside before the action runs. ClickActionCommand
        /// replaces ImpulseDecimation and DecimationMethod unless DecimationMethod is UseFactor.
        /// </summary>
        public bool ImpulseDecimation { get; set; }

        public DecimationMethod DecimationMethod { get; set; }

        public int DecimationFactor { get; set; }

        /// <summary>
        /// Starts the export. It first adopts any path typed into the textbox and then renumbers
        /// the file name to avoid clashes. Next it creates the export task for the chosen format
        /// and adds the building acoustics options. Finally it sets DialogResult to true and runs
        /// the export in the background. Like the other commands, it is created on first use and
        /// then cached.
        /// </summary>
        public ICommand ClickActionCommand => this._clickActionCommand ?? (this._clickActionCommand = new CommandHandler(() =>
                                              {
                                                  // Unless UseFactor is selected, impulse decimation comes
                                                  // from the program settings and the method is reset
                                                  // to its default value.
                                                  if (this.DecimationMethod != DecimationMethod.UseFactor)
                                                  {
                                                      this.ImpulseDecimation = this._programSettings.ImpulseDecimation;
                                                      this.DecimationMethod = default(DecimationMethod);
                                                  }

                                                  // Textbox wins: a typed path whose folder exists
                                                  // replaces the stored folder and name before
                                                  // anything else uses them.
                                                  this.AdjustExportFoldersAndNames(true);

                                                  if (ExportType == ExportType.Excel)
                                                  {
                                                      // The extension is fixed first, so the renumbering
                                                      // checks the name that will really be written. The
                                                      // full path is then rebuilt from the result.
                                                      this.UpdateFileExtensions();
                                                      this.ChangeDublicatedFileName(ref this._exportExcelFileName);
                                                      this.AdjustExportFoldersAndNames();

                                                      var masterFilePath = Path.Combine(this.MasterFolder, this.MasterFileName);
                                                      // A missing master workbook stops the command with a
                                                      // warning before any task is created, and
                                                      // DialogResult is left unchanged.
                                                      if (this.UseMasterFile && !File.Exists(masterFilePath))
                                                      {
                                                          System.Windows.MessageBox.Show(this.TextProvider.GetText(string.Empty,string.Empty, "MasterFileDoesNotExist"),
                                                              this.TextProvider.GetText(string.Empty,string.Empty, "Error"),
                                                              MessageBoxButton.OK, MessageBoxImage.Warning);
                                                          return;
                                                      }

                                                      // In the Excel branch, analytics are recorded only
                                                      // after the master file check has passed.
                                                      ReportAnalytics();
                                                      // Building acoustics exports pass ExportAnnotations
                                                      // as the annotations flag, while measurement exports
                                                      // pass ExportAnnotationsAndSignalRecordings. The
                                                      // master path is combined even when UseMasterFile is
                                                      // false.
                                                      this.OfficeTask = new ExcelExport(this.TextProvider, this.ExportFileFullName, this.UseMasterFile, this.UseInvariantExportLanguage
                                                          , Path.Combine(this.MasterFolder, this.MasterFileName)
                                                          , this.ExportFastLoggingData, this.ExportImpulseAnalysis, this.ExportStatisticalLoggingData
                                                          , this.ExportModels != null ? this.ExportAnnotations : this.ExportAnnotationsAndSignalRecordings, this.IsEnviro, this._programSettings.WeatherUnits, this.ExportConvertToWav, this.ExportMergeAudioFiles, 
                                                          this.GetExcelFormat(), this.IsExcelAvailable, this.ImpulseDecimation, this.DecimationMethod, this.DecimationFactor,
                                                          this._programSettings.UseEngineeringUnit);
                                                      this.OfficeTask.Name = this.TextProvider.GetText(string.Empty, string.Empty, "ExcelExportTaskTitle");
                                                  }
                                                  else
                                                  {
                                                      this.UpdateFileExtensions();
                                                      this.ReportAnalytics();
                                                      this.ChangeDublicatedFileName(ref this._exportTextFileName);
                                                      this.AdjustExportFoldersAndNames();
                                                      // The text export gets no master file or Excel
                                                      // format options; otherwise it receives the same
                                                      // data flags as the Excel task.
                                                      this.OfficeTask = new TextExport(this.TextProvider, this.ExportFileFullName, this.UseInvariantExportLanguage
                                                          , this.ExportFastLoggingData, this.ExportImpulseAnalysis, this.ExportStatisticalLoggingData,
                                                          this.ExportModels != null ? this.ExportAnnotations : this.ExportAnnotationsAndSignalRecordings, this.IsEnviro, this._programSettings.WeatherUnits, this.ExportConvertToWav, this.ExportMergeAudioFiles
                                                          , this.ImpulseDecimation, this.DecimationMethod, this.DecimationFactor, this._programSettings.UseEngineeringUnit);
                                                      this.OfficeTask.Name = this.TextProvider.GetText(string.Empty,string.Empty, "TextExportTaskTitle");
                                                  }

                                                  // Building acoustics: the partitions' results are written
                                                  // beside their measurements, in the sections chosen.
                                                  if (this.ExportModels != null && this.OfficeTask is ExcelExport partitionExport)
                                                  {
                                                      partitionExport.Partitions = this.ExportModels;
                                                      partitionExport.ExportMeasurementSetup = this.ExportSetup;
                                                      partitionExport.ExportPartitionResults = this.ExportResult;
                                                      partitionExport.ExportPartitionSPC = this.ExportSPC;
                                                      partitionExport.ExportPartitionDecays = this.ExportT2Decay;
                                                      // Each chosen section adds its functions. For
                                                      // example, ExportL1 adds L1 and LF_l1, and ExportSPC
                                                      // adds Ls, Lr and Lb besides setting
                                                      // ExportPartitionSPC.
                                                      if (this.ExportL1)
                                                          partitionExport.PartitionFunctions.UnionWith(new[] { BACalculation.SuppFunc.L1, BACalculation.SuppFunc.LF_l1 });
                                                      if (this.ExportL2)
                                                          partitionExport.PartitionFunctions.UnionWith(new[] { BACalculation.SuppFunc.L2, BACalculation.SuppFunc.LF_l2 });
                                                      if (this.ExportB2)
                                                          partitionExport.PartitionFunctions.UnionWith(new[] { BACalculation.SuppFunc.B2, BACalculation.SuppFunc.LF_b2 });
                                                      if (this.ExportT2Spectra)
                                                          partitionExport.PartitionFunctions.Add(BACalculation.SuppFunc.T2);
                                                      if (this.ExportBck)
                                                          partitionExport.PartitionFunctions.Add(BACalculation.SuppFunc.RoomBackground);
                                                      if (this.ExportSPC)
                                                          partitionExport.PartitionFunctions.UnionWith(new[] { BACalculation.SuppFunc.Ls, BACalculation.SuppFunc.Lr, BACalculation.SuppFunc.Lb });
                                                  }

                                                  // Set before the export starts. The export then runs
                                                  // on a thread pool thread, and the command returns
                                                  // without waiting for it.
                                                  DialogResult = true;

                                                  // Nothing awaits this task, so an exception from
                                                  // DoExportAsync is only logged through the ILogger
                                                  // resolved from the IoC container.
                                                  Task.Run(async () =>
                                                  {
                                                      try
                                                      {
                                                          await this.DoExportAsync().ConfigureAwait(false);
                                                      }
                                                      catch (Exception ex)
                                                      {
                                                          Mvx.IoCProvider.Resolve<ILogger>().LogError("ExportViewModel: ClickActionCommand failed with message ex: {0}", ex.ToString());
                                                      }
                                                  });
                                              }, true));

        /// <summary>
        /// Sends the chosen options and the Excel version to the analytics service, if one is set.
        /// Reading the version creates an ExcelWriter again while the cache is still zero.
        /// </summary>
        private void ReportAnalytics()
        {
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Click, "Export", new { UseMasterFile, ExportType = ExportType.ToString(),
            UseInvariantExportLanguage, ExportFastLoggingData, 
            ExportStatisticalLoggingData, ExportAnnotationsAndSignalRecordings, Version = ExcelVersion()}))  ;
        }

        /// <summary>
        /// Lets the user pick the destination in a save dialog. A path typed in the textbox is
        /// adopted first, so the dialog opens on it. After OK, the folder and the current format's
        /// file name are taken over and the full path is rebuilt.
        /// </summary>
        public ICommand ClickDestinationBrowseCommand => this._clickDestinationBrowseCommand ?? (this._clickDestinationBrowseCommand = new CommandHandler(() =>
                                                         {
                                                             this.AdjustExportFoldersAndNames(true);
                                                             // No overwrite prompt is shown. A folder that no
                                                             // longer exists leaves InitialDirectory null.
                                                             var saveFileDialog = new SaveFileDialog
                                                             {
                                                                 OverwritePrompt = false,
                                                                 InitialDirectory = Directory.Exists(this.ExportFolder) ? this.ExportFolder : null,
                                                                 FileName = this.ExportType == ExportType.Excel ? this.ExportExcelFileName : this.ExportTextFileName,
                                                                 Filter = this.ExportType == ExportType.Excel ? this.DestinationFileFilter : this.DestinationFileFilterText
                                                             };

                                                             if (saveFileDialog.ShowDialog(VisualHelpers.GetIWin32Window(System.Windows.Application.Current.MainWindow)) == System.Windows.Forms.DialogResult.OK)
                                                             {
                                                                 // An empty file name or folder leaves the stored
                                                                 // folder and names as they were.
                                                                 if (string.IsNullOrEmpty(saveFileDialog.FileName))
                                                                 {
                                                                     return;
                                                                 }

                                                                 string folder = Path.GetDirectoryName(saveFileDialog.FileName);

                                                                 if (string.IsNullOrEmpty(folder))
                                                                 {
                                                                     return;
                                                                 }

                                                                 string chosenFile = saveFileDialog.FileName;

                                                                 this.ExportFolder = folder;

                                                                 if (this.ExportType == ExportType.Excel)
                                                                 {
                                                                     this.ExportExcelFileName = Path.GetFileName(chosenFile);
                                                                     // With a master file selected, the chosen extension
                                                                     // may be replaced to match it. For example,
                                                                     // "Report.xlsx" with master "Template.xlsm" becomes
                                                                     // "Report.xlsm".
                                                                     this.UpdateFileExtensions();
                                                                 }
                                                                 else
                                                                 {
                                                                     this.ExportTextFileName = Path.GetFileName(chosenFile);
                                                                 }

                                                                 this.AdjustExportFoldersAndNames();
                                                             }
                                                         }, true));

        /// <summary>
        /// Keeps ExportFileFullName consistent with ExportFolder and the current format's file
        /// name. With textboxWins, a full name whose folder exists is split back into those parts,
        /// which are written to the backing fields without change notification. In every other case
        /// the full name is rebuilt; for example, folder "D:\Exports" and "Site A.xlsx" give
        /// "D:\Exports\Site A.xlsx".
        /// </summary>
        private void AdjustExportFoldersAndNames(bool textboxWins = false)
        {
            if (textboxWins)
            {
                string fileName = Path.GetFileName(this.ExportFileFullName);
                string directoryName = Path.GetDirectoryName(this.ExportFileFullName);

                if (!string.IsNullOrEmpty(fileName) && !string.IsNullOrEmpty(directoryName) && Directory.Exists(directoryName))
                {
                    this._exportFolder = directoryName;

                    if (this.ExportType == ExportType.Excel)
                    {
                        this._exportExcelFileName = fileName;
                    }
                    else
                    {
                        this._exportTextFileName = fileName;
                    }
                }
                else
                {
                    this.ExportFileFullName = Path.Combine(this.ExportFolder, this.ExportType == ExportType.Excel ? this._exportExcelFileName : this._exportTextFileName);
                }
            }
            else
            {
                this.ExportFileFullName = Path.Combine(this.ExportFolder, this.ExportType == ExportType.Excel ? this._exportExcelFileName : this._exportTextFileName);
            }
        }

        /// <summary>
        /// Picks a master workbook from any folder. On OK, the folder and name are taken over and
        /// UseMasterFile is set, so PopulateMasterFileDropdown rescans the new folder and keeps the
        /// chosen file selected. UpdateFileExtensions then matches the output extension to it.
        /// </summary>
        public ICommand ClickMasterBrowseCommand => this._clickMasterBrowseCommand ?? (this._clickMasterBrowseCommand = new CommandHandler(() =>
                                                    {
                                                        OpenFileDialog openFileDialog = new OpenFileDialog
                                                        {
                                                            InitialDirectory = Directory.Exists(this.MasterFolder) ? this.MasterFolder : null,
                                                            Filter = this.MasterFileFilter
                                                        };
                                                        // The current master workbook is preselected only
                                                        // when one is in use.
                                                        if (this.UseMasterFile)
                                                        {
                                                            openFileDialog.FileName = this.MasterFileName;
                                                            openFileDialog.DefaultExt = Path.GetExtension(Path.Combine(this.MasterFolder, this.MasterFileName));
                                                        }

                                                        if (openFileDialog.ShowDialog(VisualHelpers.GetIWin32Window(System.Windows.Application.Current.MainWindow)) == System.Windows.Forms.DialogResult.OK)
                                                        {
                                                            string chosenFile = openFileDialog.FileName;
                                                            this.MasterFolder = Path.GetDirectoryName(chosenFile);
                                                            this.MasterFileName = Path.GetFileName(chosenFile);
                                                            this.UseMasterFile = true;
                                                            this.PopulateMasterFileDropdown();
                                                            this.UpdateFileExtensions();
                                                        }
                                                    }, true));

        public ICommand ClickHelpCommand => this._clickHelpCommand ?? (this._clickHelpCommand = new CommandHandler(() =>
                                            {
                                                // The help topic depends on the application variant.
                                                this._helpService.ShowHelp(this._appDetails.BkApplication == BkApplication.Enviro ? HelpIdEnums.ENP_export_dialog : HelpIdEnums.NP_export_dialog);
                                            }, true));

        /// <summary>
        /// Sets the file dialog filters and the output extension for the current format. For Excel,
        /// a selected master workbook decides the output extension (.xlsx, .xlsb or .xlsm), and
        /// with "None" the output is .xlsx. A text export always gets .txt. The full path is
        /// rebuilt at the end.
        /// </summary>
        public void UpdateFileExtensions()
        {
            if (this.ExportType == ExportType.Excel)
            {
                this.MasterFileFilter = this.TextProvider.GetText(string.Empty,string.Empty, "FileFiltersExcelFile") + " (*.xlsx;*.xlsm;*.xlsb)|*.xlsx;*.xlsm;*.xlsb";
                // MasterFiles[0] is the "None" entry, which PopulateMasterFileDropdown always
                // adds.
                if (this.SelectedMasterFile != this.MasterFiles[0])
                {
                    // A master with any other extension leaves the output name and filter as they
                    // were.
                    if (Path.GetExtension(this.MasterFileName) == ".xlsx")
                    {
                        this.ExportExcelFileName = Path.ChangeExtension(this.ExportExcelFileName, ".xlsx");
                        this.DestinationFileFilter = this.TextProvider.GetText(string.Empty, string.Empty, "FileFiltersExcelFile") + " (*.xlsx)|*.xlsx";
                    }
                    else if (Path.GetExtension(this.MasterFileName) == ".xlsb")
                    {
                        this.ExportExcelFileName = Path.ChangeExtension(this.ExportExcelFileName, ".xlsb");
                        this.DestinationFileFilter = this.TextProvider.GetText(string.Empty, string.Empty, "FileFiltersExcelFile") + " (*.xlsb)|*.xlsb";
                    }
                    else if (Path.GetExtension(this.MasterFileName) == ".xlsm")
                    {
                        this.ExportExcelFileName = Path.ChangeExtension(this.ExportExcelFileName, ".xlsm");
                        this.DestinationFileFilter = this.TextProvider.GetText(string.Empty, string.Empty, "FileFiltersExcelFile") + " (*.xlsm)|*.xlsm";
                    }
                }
                else
                {
                    this.ExportExcelFileName = Path.ChangeExtension(this.ExportExcelFileName, ".xlsx");
                    this.DestinationFileFilter = this.TextProvider.GetText(string.Empty,string.Empty, "FileFiltersExcelFile") + " (*.xlsx)|*.xlsx";
                }
            }
            else
            {
                this.ExportTextFileName = Path.ChangeExtension(this.ExportTextFileName, ".txt");
            }

            this.AdjustExportFoldersAndNames();
        }

        /// <summary>
        /// Set by ClickActionCommand and executed by DoExportAsync, which also updates its Name and
        /// Progress after the run.
        /// </summary>
        public OfficeTask OfficeTask { get; set; }

        /// <summary>
        /// Runs the prepared task on the measurements and then updates its title. On failure, the
        /// title becomes the failure text, progress goes to 0 and nothing is launched. On success,
        /// the launch flag of the exported format decides whether Explorer shows the text file or
        /// the workbook is opened. A launch error is shown in a warning box.
        /// </summary>
        private async Task DoExportAsync()
        {
            await OfficeTask.ExecuteAsync(this._measurements).ConfigureAwait(false);
            if (OfficeTask.Status == OfficeTask.StatusTypes.Failure)
            {
               OfficeTask.Name = TextProvider.GetText(string.Empty, string.Empty, "ExportFailed");
               OfficeTask.Progress = 0;
               return;
            }

            if (this.OfficeTask is TextExport)
            {
                OfficeTask.Name = this.TextProvider.GetText(string.Empty,string.Empty, "TextExportTaskTitleDone");
                if (_launchExplorer)
                {
                    try
                    {
                        // The /select switch opens Explorer on the folder with the file
                        // highlighted. The path is quoted so that spaces in it are kept.
                        System.Diagnostics.Process.Start("explorer.exe", " /select,\"" + ExportFileFullName + "\"");
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show(ex.Message, this.TextProvider.GetText(string.Empty,string.Empty, "Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            else
            {
                this.OfficeTask.Name = this.TextProvider.GetText(string.Empty,string.Empty, "ExcelExportTaskTitleDone");
                if (this._launchExcel)
                {
                    try
                    {
                        System.Diagnostics.Process p = new System.Diagnostics.Process();
                        // UseShellExecute opens the workbook with the application registered for
                        // its extension.
                        p.StartInfo = new System.Diagnostics.ProcessStartInfo(this.ExportFileFullName) { UseShellExecute = true };
                        p.Start();
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show(ex.Message, this.TextProvider.GetText(string.Empty,string.Empty, "Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the installed Excel version as a number, reading it through ExcelWriter only
        /// while the cache is zero. Any failure, including one while closing the writer, leaves the
        /// result at 0, which the constructor treats as Excel not being available.
        /// </summary>
        public static double ExcelVersion()
        {
            try
            {
                if (ExcelVersionNumber == 0)
                {
                    ExcelWriter excelWriter = null;
                    try
                    {
                        excelWriter = new ExcelWriter();
                        string version = string.Empty;
                        excelWriter.GetVersion(ref version);

                        // The version text is parsed with the current culture, so its dots are
                        // first turned into the local decimal separator. For example, "16.0"
                        // becomes "16,0" under a comma culture and parses to 16. Text that cannot
                        // be parsed leaves 0.
                        double.TryParse(version.Replace(".", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator), out ExcelVersionNumber);
                    }
                    catch
                    {
                        ExcelVersionNumber = 0;
                    }
                    finally
                    {
                        try
                        {
                            // The writer is closed even after a failed read. An error while
                            // closing also resets the cached version to 0.
                            excelWriter?.Close(false);
                        }
                        catch
                        {
                            ExcelVersionNumber = 0;
                        }
                    }
                }
            }
            finally
            {
                // A full garbage collection runs on every call, even when the cached value is
                // returned without creating a writer.
                GC.Collect();
            }
            
            return ExcelVersionNumber;
        }

        /// <summary>
        /// Renumbers fileName in place until its base name is free in ExportFolder. For example,
        /// with "Site A.xlsx" taken, the first candidate is "Site A (1)"; if that is also in use,
        /// the next is "Site A (2)", each built from the original path. A name that already ends in
        /// a copy number, like "Site A (3).xlsx", has that number replaced, starting again at (1).
        /// A free name is returned unchanged.
        /// </summary>
        private void ChangeDublicatedFileName(ref string fileName)
        {
            string fileFullPath = Path.Combine(this.ExportFolder, fileName);
            string baseFileName = Path.GetFileNameWithoutExtension(fileName);
            bool newBaseFileName = this.IsBaseNameInUse(baseFileName);
            string fileFullPathCorrect = fileFullPath;
            string candidateBaseName;
            int sequenceNumber = 1;

            // The loop ends only when IsBaseNameInUse reports the candidate as free;
            // sequenceNumber grows by one on each pass.
            while (newBaseFileName)
            {
                int positionOfPoint = fileFullPath.LastIndexOf('.');

                // For checking if there is a copy number already on file name, e.g. "Project (2).flac"
                if (positionOfPoint > 1 && fileFullPath[positionOfPoint - 1] == ')')
                {
                    int positionOfParenthesis = fileFullPath.LastIndexOf("(", StringComparison.Ordinal);
                    if (positionOfParenthesis >= 0 && positionOfParenthesis < positionOfPoint)
                    {
                        // Replaces everything from the last "(" up to the dot, so "(3)" becomes
                        // "(1)" on the first pass, and keeps the extension.
                        fileFullPathCorrect = fileFullPath.Substring(0, positionOfParenthesis) + "(" + sequenceNumber + ")" + fileFullPath.Substring(positionOfPoint);
                        candidateBaseName = Path.GetFileNameWithoutExtension(fileFullPathCorrect);
                    }
                    else
                    {
                        candidateBaseName = baseFileName + " (" + sequenceNumber + ")";
                        fileFullPathCorrect = fileFullPath.Insert(positionOfPoint, " (" + sequenceNumber + ")");
                    }
                }
                else
                {
                    candidateBaseName = baseFileName + " (" + sequenceNumber + ")";
                    fileFullPathCorrect = fileFullPath.Insert(positionOfPoint, " (" + sequenceNumber + ")");
                }

                newBaseFileName = this.IsBaseNameInUse(candidateBaseName);
                sequenceNumber++;
            }

            // Only the file name goes back to the caller; the folder part is dropped.
            fileName = Path.GetFileName(fileFullPathCorrect);
        }

        /// <summary>
        /// Reports whether ExportFolder holds a file matching the base name, whatever that file's
        /// extension. A missing folder means no clash.
        /// </summary>
        private bool IsBaseNameInUse(string baseFileName)
        {
            if (!Directory.Exists(this.ExportFolder))
            {
                return false;
            }

            var listOfFiles = Directory.GetFiles(this.ExportFolder);
            foreach (var file in listOfFiles)
            {
                var fileWithoutPath = Path.GetFileName(file);
                // For a base name without a trailing ")", the result is true when a file has
                // exactly that base name, ignoring case. For a base name ending in ")", the result is true
                // when any file's name contains the base name as a substring.
                if (false == baseFileName.EndsWith(")"))
                {
                    if (string.Equals(Path.GetFileNameWithoutExtension(fileWithoutPath), baseFileName, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                else
                {
                    if (fileWithoutPath.Contains(baseFileName))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
