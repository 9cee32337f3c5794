/*
 * Main-menu view model for a WPF app that exposes settings, about information and a demo-data
 * download to data binding. Settings properties write through to the shared IProgramSettings
 * service when they are set, and the constructor loads their starting values from that service.
 * The language list comes from satellite resource assemblies found under the entry assembly's
 * folder. The demo-data command streams a file into the temp folder on a background task while a
 * progress dialog is shown. When the download finishes without error or cancel, it publishes an
 * Open command message for the downloaded file.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;

using PRIROLOR.Platform.Presentation.WPFStyles;

using DevExpress.Mvvm;

using Microsoft.Extensions.Logging;

using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;

using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Messages;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.ViewModels;

namespace PRIROLOR.BaseApp.WPF.ViewModels
{
    public class MainMenuViewModel : MvxNotifyPropertyChanged
    {
        /// <summary>
        /// Static, so every instance of this view model and every download share one client.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        private readonly IMvxTextProvider _textProvider;
        private MvxCommand _showEulaCommand;
        private MvxCommand _showReleaseNotesCommand;
        private const string EditionDetailsUrl = "https://downloads.example/updates/PC_programs_details/readme.html";
        private MvxCommand _showEditionDetailsCommand;
        private MvxCommand _showSBOMCommand;
        private bool _isCheckedOptions;
        private bool _isCheckedAbout;
        private bool _isCheckedOpen;
        private bool _isCheckedDemodata;

        public class LanguageEntry
        {
            public string Name { get; set; }
            public string NativeName { get; set; }
        }

        /// <summary>
        /// Each command is created on first read and cached in its field, so bindings always
        /// receive the same instance.
        /// </summary>
        public IMvxCommand ShowEulaCommand => _showEulaCommand ?? (_showEulaCommand = new MvxCommand(ShowEula));
        public IMvxCommand ShowReleaseNotesCommand => _showReleaseNotesCommand ?? (_showReleaseNotesCommand = new MvxCommand(ShowReleaseNotes));
        public IMvxCommand ShowEditionDetailsCommand => _showEditionDetailsCommand ?? (_showEditionDetailsCommand = new MvxCommand(ShowEditionDetails));
        public IMvxCommand ShowSBOMCommand => _showSBOMCommand ?? (_showSBOMCommand = new MvxCommand(ShowSBOM));

        public bool IsCheckedOptions
        {
            get => _isCheckedOptions;
            set => this.SetProperty(ref _isCheckedOptions, value);
        }

        public bool IsCheckedAbout
        {
            get => _isCheckedAbout;
            set => this.SetProperty(ref _isCheckedAbout, value);
        }

        public bool IsCheckedOpen
        {
            get => _isCheckedOpen;
            set => this.SetProperty(ref _isCheckedOpen, value);
        }

        public bool IsCheckedDemodata
        {
            get => _isCheckedDemodata;
            set => this.SetProperty(ref _isCheckedDemodata, value);
        }

        public MvxObservableCollection<DemoDataItem> DemoDataItems
        {
            get => _demoDataItems;
            set
            {
                this.SetProperty(ref _demoDataItems, value);
            }

        }

        private MvxObservableCollection<DemoDataItem> _demoDataItems = new MvxObservableCollection<DemoDataItem>();

        public class DemoDataItem
        {
            public string Title { get; set; }
            public string Url { get; set; }
            public string LinkText { get; set; }
            public IconsTypes[] DarkIcons { get; set; }
            public IconsTypes[] LightIcons { get; set; }
            public MvxObservableCollection<ImageSource> Images { get; } = new MvxObservableCollection<ImageSource>();

            /// <summary>
            /// Picks the dark or light icon set and rebuilds Images from it. When the chosen set is
            /// null, Images is left empty rather than holding the previous theme's icons.
            /// </summary>
            public void RefreshImages(bool isInDarkMode)
            {
                IconsTypes[] source = isInDarkMode ? DarkIcons : LightIcons;
                Images.Clear();
                if (source == null) return;

                foreach (IconsTypes icon in source)
                    Images.Add(Icons.GetImageSourceFromNodeTypeName(icon));
            }
        }

        private const string MeasurementsDemoDownloadUrl = "https://downloads.example/updates/Noise_Partner/demodata/Nordhavn.np";

        public DemoDataItem SelectedDemoDataItem
        {
            get => _selectedDemoDataItem;
            set
            {
                this.SetProperty(ref _selectedDemoDataItem, value);
            }
        }

        private DemoDataItem _selectedDemoDataItem;

        public ICommand DownloadAssessmentsDemoCommand
        {
            get
            {
                return _downloadAssessmentsDemoCommand ?? (_downloadAssessmentsDemoCommand = new DelegateCommand<object>(OnDownloadAssessmentsDemoCommand));
            }
        }

        private ICommand _downloadAssessmentsDemoCommand;

        /// <summary>
        /// The command parameter is used when it is a string; any other value, including null,
        /// falls back to the selected item's Url. A blank result does nothing. For
        /// ".../demodata/Nordhavn.np" the file name is "Nordhavn.np". A path ending in "/" gives an
        /// empty name, which becomes "DemoData.np". FileMode.Create overwrites an existing temp
        /// file of the same name.
        /// </summary>
        public void OnDownloadAssessmentsDemoCommand(object url)
        {
            string urlString = url as string;
            if (url is not string)
            {
                urlString = SelectedDemoDataItem?.Url;
            }
            if (string.IsNullOrWhiteSpace(urlString)) return;

            Uri uri = new Uri(urlString);
            string fileName = Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath));
            if (string.IsNullOrWhiteSpace(fileName)) fileName = "DemoData.np";

            string downloadsFolder = Path.GetTempPath();

            string destinationPath = Path.Combine(downloadsFolder, fileName);

            IProgressService progressService = Mvx.IoCProvider.Resolve<IProgressService>();

            // Written by the background lambda and read after ShowProgressDialog returns. Close is
            // called in that lambda's finally on success, failure and cancel alike.
            Exception downloadError = null;

            Task.Factory.StartNew(async () =>
            {
                try
                {
                    Directory.CreateDirectory(downloadsFolder);

                    // ResponseHeadersRead lets the body be streamed in chunks instead of being
                    // buffered whole. A non-success status throws into the catch below.
                    using (HttpResponseMessage response = await _httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead))
                    {
                        response.EnsureSuccessStatusCode();

                        long? totalBytes = response.Content.Headers.ContentLength;

                        // Without a Content-Length header the dialog is made indeterminate, and
                        // the totalBytes > 0 test below then suppresses percent reports.
                        progressService.SetIsIndetermined(totalBytes == null, ProgressDialogType.InstallDemodata);

                        using (Stream contentStream = await response.Content.ReadAsStreamAsync())
                        using (FileStream fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            byte[] buffer = new byte[81920];
                            long totalRead = 0;
                            int read;
                            while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                // Cancel is checked before each write, so the last chunk read is
                                // dropped. The partial file is then deleted after the streams are
                                // disposed.
                                if (progressService.IsCancelling) break;
                                await fileStream.WriteAsync(buffer, 0, read);
                                totalRead += read;
                                // Percent is computed in long arithmetic. For example, 500,000 of
                                // 2,000,000 bytes gives 50,000,000 / 2,000,000 = 25.
                                if (totalBytes > 0)
                                    progressService.Report((int)((totalRead * 100) / totalBytes), ProgressDialogType.InstallDemodata);
                            }
                        }
                    }

                    if (progressService.IsCancelling)
                        TryDeleteFile(destinationPath);
                }
                catch (Exception ex)
                {
                    downloadError = ex;
                    TryDeleteFile(destinationPath);
                }
                finally
                {
                    progressService.Close();
                }
            });

            progressService.ShowProgressDialog(ProgressDialogType.InstallDemodata, fileName);

            // A cancelled download ends here with neither an error box nor an Open message.
            if (progressService.IsCancelling) return;

            if (downloadError != null)
            {
                Mvx.IoCProvider.Resolve<ILogger>()?.LogError("MainMenuViewModel: OnDownloadAssessmentsDemoCommand failed: {0}", downloadError.ToString());
                DORRIBEX.Shared.WPF.Helpers.EnvMessageBox.Show(_textProvider.GetText("", "", "DownloadDemoDataFailed"), _textProvider.GetText("", "", "DownloadAssessmentsDemo"));
            }
            else
            {
                Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new CommandMessage(this, ApplicationCommands.Open, destinationPath, "DemoData"));
            }
        }

        /// <summary>
        /// Deletion failures are logged and swallowed, so cleanup never replaces the download error
        /// that triggered it.
        /// </summary>
        public static void TryDeleteFile(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex)
            {
                Mvx.IoCProvider.Resolve<ILogger>()?.LogError("MainMenuViewModel: Failed to delete partial demo data file: {0}", ex.ToString());
            }
        }

        public string LocalizableString
        {
            get => _localizableString;
            set => this.SetProperty(ref _localizableString, value);
        }

        private string _localizableString;

        /// <summary>
        /// The value must not be null, because its Name is written to the settings before the field
        /// is set.
        /// </summary>
        public LanguageEntry SelectedLanguage
        {
            get => _selectedLanguage;
            set
            {
                ProgramSettings.CurrentLanguage = value.Name;
                this.SetProperty(ref _selectedLanguage, value);
            }
        }

        /// <summary>
        /// Besides persisting the mode, the demo icons are rebuilt for the current dark or light
        /// state.
        /// </summary>
        public BKThemeMode SelectedThemeMode
        {
            get => _selectedThemeMode;
            set
            {
                ProgramSettings.CurrentThemeMode = value;
                this.SetProperty(ref _selectedThemeMode, value);
                RefreshDemoDataImages();
            }
        }

        public string AppVersion
        {
            get => _appVersion;
            set
            {
                this.SetProperty(ref _appVersion, value);
            }
        }

        public bool IsHardened => true;

        public bool IsStandard => !IsHardened;

        public string AppProductVersion
        {
            get => _appProductVersion;
            set
            {
                this.SetProperty(ref _appProductVersion, value);
            }
        }

        public MvxObservableCollection<LanguageEntry> Languages { get; set; }

        public MvxObservableCollection<BKThemeMode> ThemeModes
        {
            get => _themeModes;
            set => this.SetProperty(ref _themeModes, value);
        }

        private MvxObservableCollection<BKThemeMode> _themeModes = new MvxObservableCollection<BKThemeMode>(Enum.GetValues(typeof(BKThemeMode)).Cast<BKThemeMode>());

        public IProgramSettings ProgramSettings { get; }

        /// <summary>
        /// Order matters here. ProgramSettings must be resolved before the theme, language and unit
        /// setters run, because each of them writes to it. _textProvider must be set before
        /// BuildDemoDataItems reads titles from it. The theme setter's refresh runs over the
        /// still-empty demo list; icons are loaded when BuildDemoDataItems runs at the end.
        /// </summary>
        public MainMenuViewModel(IMvxTextProvider textProvider)
        {
            _textProvider = textProvider;
            IsCheckedOptions = true;
            Languages = new MvxObservableCollection<LanguageEntry>();
            ProgramSettings = Mvx.IoCProvider.Resolve<IProgramSettings>();
            ProgramSettings.LanguageChanged += ProgramSettings_LanguageChanged;
            SelectedThemeMode = ProgramSettings.CurrentThemeMode;
            GetSupportedUILanguages();
            AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            AppProductVersion = GetInformationalVersion(Assembly.GetExecutingAssembly());

            ConnectionOptionsHttp = ProgramSettings.ConnectionOptionsHttp;
            UseEngineeringUnit = ProgramSettings.UseEngineeringUnit;

            // Falls back to the first available unit when the saved unit is not in the list. This
            // requires UnitPossibilities to be non-empty.
            VibrationUnit = UnitPossibilities.FirstOrDefault(x => x.Unit == ProgramSettings.VibrationUnit) ?? UnitPossibilities.First();
            BuildDemoDataItems();
        }

        /// <summary>
        /// Raising LocalizableString lets bound localized text re-read itself. Demo items are
        /// rebuilt because their titles come from the text provider.
        /// </summary>
        private void ProgramSettings_LanguageChanged(object sender, EventArgs e)
        {
            RaisePropertyChanged(nameof(LocalizableString));
            BuildDemoDataItems();
        }

        /// <summary>
        /// Returns -1 when no entry matches, because IndexOf of a null item finds nothing in a list
        /// of non-null entries.
        /// </summary>
        private int LanguageIndex(string language)
        {
            return Languages.IndexOf(Languages.FirstOrDefault(x => x.Name == language));
        }

        public string GetInformationalVersion(Assembly assembly)
        {
            // Keeps the product version up to the '+' and 6 characters after it. Example:
            // "1.2.3+abcdef0123" becomes "1.2.3+abcdef". Without a '+', the whole version is kept;
            // with fewer than 6 characters after it, all of them are kept.
            string productVersion = FileVersionInfo.GetVersionInfo(assembly.Location).ProductVersion;
            int plusIndex = productVersion.IndexOf('+');
            return plusIndex < 0 ? productVersion : productVersion.Substring(0, Math.Min(productVersion.Length, plusIndex + 7));
        }

        // Load any satellite assemblies (DLLs) with a name that
        // indicates that they are language resources
        private void GetSupportedUILanguages()
        {
            // "en-US" is always the first entry, even when no satellite assemblies exist. A folder
            // named "en-US" holding a satellite would add a second "en-US" entry; LanguageIndex
            // returns the first one.
            Languages.Clear();

            var defaultLanguage = "en-US";
            var defaultCultureInfo = CultureInfo.CreateSpecificCulture(defaultLanguage);

            Languages.Add(new LanguageEntry() { Name = defaultLanguage, NativeName = defaultCultureInfo.NativeName });

            string baseFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) ?? throw new ArgumentNullException("Directory is null");

            // Specify the base folder in which to look for new cultures and for
            // any satellite assemblies that might be located within that culture subfolder.

            string[] filenames = Directory.GetFiles(
                baseFolder,
                "DORRIBEX.LanguageResources.resources.dll",
                SearchOption.AllDirectories);

            foreach (var filename in filenames)
            {
                // The culture name is taken from the folder that holds the satellite assembly,
                // e.g. "...\de-DE\DORRIBEX.LanguageResources.resources.dll" gives "de-DE". An invalid
                // folder name makes CreateSpecificCulture throw.
                defaultLanguage = Path.GetFileNameWithoutExtension(Path.GetDirectoryName(filename)) ?? throw new ArgumentNullException("Directory is null");
                defaultCultureInfo = CultureInfo.CreateSpecificCulture(defaultLanguage);

                Languages.Add(new LanguageEntry() { Name = defaultLanguage, NativeName = defaultCultureInfo.NativeName });
            }

            // Restores the saved language when it is in the list; otherwise "en-US" (index 0) is
            // selected. Either way the setter writes the choice back to
            // ProgramSettings.CurrentLanguage.
            if(LanguageIndex(ProgramSettings.CurrentLanguage) != -1)
                SelectedLanguage = Languages[LanguageIndex(ProgramSettings.CurrentLanguage)];
            else
                SelectedLanguage = Languages[LanguageIndex("en-US")];

        }

        private void ShowEula()
        {
            EULAViewModel.OpenEula();
        }

        private void ShowReleaseNotes()
        {
            // Nothing opens when NotesUrl is null.
            if (ReleaseNoteViewModel.NotesUrl?.ToString() is string url)
            {
                Process notes = new Process();
                // UseShellExecute hands the URL to the shell, which opens it with the default
                // handler.
                notes.StartInfo = new ProcessStartInfo(ReleaseNoteViewModel.NotesUrl.ToString()) { UseShellExecute = true };
                notes.Start();
            }
        }

        private void ShowEditionDetails()
        {
            Process.Start(new ProcessStartInfo(EditionDetailsUrl) { UseShellExecute = true });
        }

        private void ShowSBOM()
        {
            Process sbom = new Process();
            // Opened through the shell from the application folder, not the current working
            // directory.
            sbom.StartInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "sbom.json")) { UseShellExecute = true };
            sbom.Start();
        }

        public bool EnableAnalytics
        {
            // Without an analytics service the value reads as false and writes are ignored.
            get => AnalyticsHelper.AnalyticsService?.IsEnabled ?? false;
            set
            {
                if (AnalyticsHelper.AnalyticsService is null) return;

                AnalyticsHelper.AnalyticsService.IsEnabled = value;
            }
        }

        /// <summary>
        /// Each Managed/Editable pair reads the same policy flag, so exactly one member of a pair
        /// is true.
        /// </summary>
        public bool IsAnalyticsManaged => ItPolicies.IsAnalyticsBlocked;

        public bool IsAnalyticsEditable => !ItPolicies.IsAnalyticsBlocked;

        public bool IsHttpManaged => ItPolicies.IsHttpBlocked;

        public bool IsHttpEditable => !ItPolicies.IsHttpBlocked;

        public bool IsDataSharingManaged => ItPolicies.IsDataSharingBlocked;

        public bool IsDataSharingEditable => !ItPolicies.IsDataSharingBlocked;

        /// <summary>
        /// The value lives only in ProgramSettings, so the change notification is raised by hand
        /// instead of through SetProperty.
        /// </summary>
        public bool AllowDataSharing
        {
            get => ProgramSettings.AllowDataSharing;
            set
            {
                ProgramSettings.AllowDataSharing = value;
                RaisePropertyChanged(nameof(AllowDataSharing));
            }
        }

        /// <summary>
        /// Rebuilding replaces the whole collection. The previous selection is matched by title;
        /// when no new item has that title (for example after the title text changed with the
        /// language), the first item is selected.
        /// </summary>
        private void BuildDemoDataItems()
        {
            string selectedTitle = SelectedDemoDataItem?.Title;

            DemoDataItems = new MvxObservableCollection<DemoDataItem>
            {
                new DemoDataItem
                {
                    Title = _textProvider.GetText("", "", "DemodataMeasurementsAnnotations"),
                    Url = MeasurementsDemoDownloadUrl,
                    LinkText = "Nordhavn.np",
                    DarkIcons  = new[] { IconsTypes.IconMultiplePointReportTemplateDemo },
                    LightIcons = new[] { IconsTypes.IconMultiplePointReportTemplateDemoBlack }
                }
            };

            RefreshDemoDataImages();

            SelectedDemoDataItem = DemoDataItems.FirstOrDefault(i => i.Title == selectedTitle)
                                ?? DemoDataItems.First();
        }

        void RefreshDemoDataImages()
        {
            foreach (var item in DemoDataItems)
                item.RefreshImages(BKApp.IsInDarkMode);
        }


        /// <summary>
        /// The value is written to ProgramSettings on every set, before SetProperty, even when it
        /// is unchanged.
        /// </summary>
        public bool ConnectionOptionsHttp
        {
            get => _connectionOptionsHttp;
            set
            {
                ProgramSettings.ConnectionOptionsHttp = value;
                this.SetProperty(ref _connectionOptionsHttp, value);
            }
        }

        public bool UseEngineeringUnit
        {
            get => _useEngineeringUnit;
            set
            {
                ProgramSettings.UseEngineeringUnit = value;
                this.SetProperty(ref _useEngineeringUnit, value);
            }
        }

        public MvxObservableCollection<VibrationUnitItem> UnitPossibilities { get; set; } = new MvxObservableCollection<VibrationUnitItem>(UnitHelper.VibrationUnitItems);

        /// <summary>
        /// Unlike the other settings, the field is set first and value.Unit is stored afterwards.
        /// The value must not be null.
        /// </summary>
        public VibrationUnitItem VibrationUnit
        {
            get => _vibrationUnit;
            set
            {
                this.SetProperty(ref _vibrationUnit, value);
                ProgramSettings.VibrationUnit = value.Unit;
            }
        }

        private BKThemeMode _selectedThemeMode;
        private LanguageEntry _selectedLanguage;
        private string _appVersion;
        private string _appProductVersion;
        private bool _connectionOptionsHttp;
        private bool _useEngineeringUnit;
        private VibrationUnitItem _vibrationUnit;
    }
}
