/*
 * Backs the application's main menu, holding the option, about and demo-data state a view binds to
 * and writing most option changes straight through to the shared IProgramSettings as soon as they
 * are set. The constructor reads each stored setting back through the same setters, so the view
 * starts in step with the settings. Demo data flows from the selected DemoDataItem into a
 * background HTTP download to the temp folder, shown in a progress dialog and then published as an
 * Open command message. When the settings report a language change, the weather units, theme names
 * and demo items are rebuilt so their localized text follows. DemoDataItems must exist before any
 * theme is selected, because the theme setter refreshes their images.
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
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Messages;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.ViewModels;

namespace PRIROLOR.EnviroNoiseApp.WPF.ViewModels
{
    public class MainMenuViewModel : MvxNotifyPropertyChanged
    {
        private readonly IMvxTextProvider _textProvider;
        /// <summary>
        /// Each command field is created on the first read of its property and then reused, so
        /// bindings always see the same command instance.
        /// </summary>
        private MvxCommand _showEulaCommand;
        private MvxCommand _showReleaseNotesCommand;
        private MvxCommand<WeatherUnit> _changedWeatherUnitCommand;
        /// <summary>
        /// Opened in the system's default handler by ShowEditionDetails.
        /// </summary>
        private const string EditionDetailsUrl = "https://updates.example/PC_programs_details/readme.html";
        private MvxCommand _showEditionDetailsCommand;
        private MvxCommand _showSBOMCommand;
        private bool _isCheckedOptions;
        private bool _isCheckedAbout;
        private bool _isCheckedOpen;
        private bool _isCheckedDemodata;
        private string _localizableString;
        /// <summary>
        /// Each demo URL becomes the Url of one DemoDataItem in BuildDemoDataItems; the last
        /// segment of its path, unescaped, becomes the downloaded file name.
        /// </summary>
        private const string AssessmentsDemoDownloadUrl = "https://updates.example/EnviroNoise_Partner/demodata/The%20factory.enp";
        private const string MarkersDemoDownloadUrl = "https://updates.example/EnviroNoise_Partner/demodata/Nordhavn.enp";
        private MvxObservableCollection<DemoDataItem> _demoDataItems;
        private DemoDataItem _selectedDemoDataItem;
        private ICommand _downloadAssessmentsDemoCommand;
        private LanguageEntry _selectedLanguage;
        private AppThemeEntry _selectedThemeMode;
        private string _appVersion;
        private string _appProductVersion;
        private MvxObservableCollection<WeatherUnit> _weatherUnits;
        private MvxObservableCollection<AppThemeEntry> _themeModes;
        private short _selectedDecimalPlaces;
        private bool _prefer10ms;
        private bool _impulseDecimation;
        private bool _connectionOptionsHttp;
        private bool _useEngineeringUnit;
        private VibrationUnitItem _vibrationUnit;

        /// <summary>
        /// Static, so one client is shared by every instance and every download.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        public IMvxCommand ShowEulaCommand { get => _showEulaCommand ?? (_showEulaCommand = new MvxCommand(new Action(ShowEula)));  }
        public IMvxCommand ShowReleaseNotesCommand { get => _showReleaseNotesCommand ?? (_showReleaseNotesCommand = new MvxCommand(new Action(ShowReleaseNotes)));  }
        public IMvxCommand ChangedWeatherUnitCommand { get => _changedWeatherUnitCommand ?? 
                (_changedWeatherUnitCommand = new MvxCommand<WeatherUnit>(new Action<WeatherUnit>(ChangedWeatherUnit))); }
        public IMvxCommand ShowEditionDetailsCommand { get => _showEditionDetailsCommand ?? (_showEditionDetailsCommand = new MvxCommand(new Action(ShowEditionDetails))); }
        public IMvxCommand ShowSBOMCommand { get => _showSBOMCommand ?? (_showSBOMCommand = new MvxCommand(new Action(ShowSBOM))); }

        public bool IsCheckedOptions { get => _isCheckedOptions; set => SetProperty(ref _isCheckedOptions, value); }
        public bool IsCheckedAbout { get => _isCheckedAbout; set => SetProperty(ref _isCheckedAbout, value); }
        public bool IsCheckedOpen { get => _isCheckedOpen; set => SetProperty(ref _isCheckedOpen, value); }
        public bool IsCheckedDemodata { get => _isCheckedDemodata; set => SetProperty(ref _isCheckedDemodata, value); }

        public MvxObservableCollection<DemoDataItem> DemoDataItems { get => _demoDataItems; set => SetProperty(ref _demoDataItems, value); }

        public DemoDataItem SelectedDemoDataItem { get => _selectedDemoDataItem; set => SetProperty(ref _selectedDemoDataItem, value); }

        public ICommand DownloadAssessmentsDemoCommand
        {
            get
            {
                return _downloadAssessmentsDemoCommand ?? (_downloadAssessmentsDemoCommand
                    = new DelegateCommand<object>(OnDownloadAssessmentsDemoCommand));
            }
        }

        /// <summary>
        /// The parameter wins when it is a string; any other value, including null, falls back to
        /// the selected item's Url. A blank result ends the call with no dialog shown.
        /// </summary>
        public void OnDownloadAssessmentsDemoCommand(object url)
        {
            string? urlString = url as string;
            if (url is not string) urlString = SelectedDemoDataItem?.Url;
            if (string.IsNullOrWhiteSpace(urlString)) return;

            var uri = new Uri(urlString);
            // Unescaping turns the URL path's last segment, for example "The%20factory.enp", into
            // the local name "The factory.enp".
            string fileName = Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath));
            if (string.IsNullOrWhiteSpace(fileName)) fileName = "DemoData.enp";

            // Download to Temp and open directly (no Downloads-selection or Downloads-changed flow).
            string downloadsFolder = Path.GetTempPath();
            string destinationPath = Path.Combine(downloadsFolder, fileName);

            var progressService = Mvx.IoCProvider.Resolve<IProgressService>();
            Exception? downloadError = null;

            // The discard means nothing awaits this task here; results come back only through
            // downloadError, the progress service and the file on disk.
            _ = Task.Factory.StartNew(async () =>
            {
                try
                {
                    Directory.CreateDirectory(downloadsFolder);

                    // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                    // in chunks below rather than buffered whole.
                    using (var response = await _httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead))
                    {
                        response.EnsureSuccessStatusCode();

                        var totalBytes = response.Content.Headers.ContentLength;
                        var type = ProgressDialogType.InstallDemodata;
                        // Without a Content-Length header the dialog shows no percentage, and the
                        // loop below skips reporting.
                        progressService.SetIsIndetermined(!totalBytes.HasValue, type);

                        using (var contentStream = await response.Content.ReadAsStreamAsync())
                        using (var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            var buffer = new byte[81920];
                            long totalRead = 0;
                            int read;
                            while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                // A cancel is checked before each write, so at most the chunk just
                                // read is dropped and the partial file is removed after the
                                // streams close.
                                if (progressService.IsCancelling) break;

                                await fileStream.WriteAsync(buffer, 0, read);
                                totalRead += read;

                                if (totalBytes.HasValue && totalBytes.Value > 0)
                                    progressService.Report((int)(totalRead * 100 / totalBytes.Value), type);
                            }
                        }
                    }

                    // Deleting happens after both using blocks, when the file stream has been
                    // closed.
                    if (progressService.IsCancelling)
                        TryDeleteFile(destinationPath);
                }
                catch (Exception ex)
                {
                    // Any failure, including a non-success status from EnsureSuccessStatusCode, is
                    // kept for the UI code below and the partial file is removed.
                    downloadError = ex;
                    TryDeleteFile(destinationPath);
                }
                finally
                {
                    // Runs on success, cancel and failure alike, so the dialog is closed whatever
                    // the outcome.
                    progressService.Close();
                }
            });

            // The checks after this call read IsCancelling and downloadError, which the background
            // task sets before calling Close.
            progressService.ShowProgressDialog(ProgressDialogType.InstallDemodata, fileName);

            // A cancelled download ends quietly, with neither an error message nor an attempt to
            // open the file.
            if (progressService.IsCancelling)
                return;

            if (downloadError != null)
            {
                Mvx.IoCProvider.Resolve<ILogger>()?.LogError("MainMenuViewModel: OnDownloadAssessmentsDemoCommand failed: {0}", downloadError.ToString());
                EnvMessageBox.Show(_textProvider.GetText("", "", "DownloadDemoDataFailed"), _textProvider.GetText("", "", "DownloadAssessmentsDemo"));
            }
            else  // Open directly. No 'Downloads changed' / path+colon dialog.
            {
                var messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
                // The downloaded file's path is handed to whichever subscriber handles
                // ApplicationCommands.Open, with "DemoData" as the extra argument.
                messenger.Publish(new CommandMessage(this, ApplicationCommands.Open, destinationPath, "DemoData"));
            }
        }

        /// <summary>
        /// Errors while deleting are logged and swallowed, so clean-up never hides the download's
        /// own outcome.
        /// </summary>
        public static void TryDeleteFile(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) { Mvx.IoCProvider.Resolve<ILogger>()?.LogError("MainMenuViewModel: Failed to delete partial demo data file: {0}", ex.ToString()); }
        }

        public string LocalizableString { get => _localizableString; set => SetProperty(ref _localizableString, value); }

        public LanguageEntry SelectedLanguage
        {
            get => _selectedLanguage;
            set
            {
                // The setting is written before the change notification is raised.
                ProgramSettings.CurrentLanguage = value.Name;
                SetProperty(ref _selectedLanguage, value);
            }
        }

        public AppThemeEntry SelectedThemeMode
        {
            get => _selectedThemeMode;
            set
            {
                // A null selection still updates the property and refreshes images, but leaves the
                // stored theme mode unchanged.
                if (value != null) ProgramSettings.CurrentThemeMode = value.Option;

                SetProperty(ref _selectedThemeMode, value);

                // Refresh demo data images.
                RefreshDemoDataImages();
            }
        }

        public string AppVersion { get => _appVersion; set => SetProperty(ref _appVersion, value); }
        /// <summary>
        /// Fixed at true, so IsStandard is always false.
        /// </summary>
        public bool IsHardened => true;
        public bool IsStandard => !IsHardened;
        public string AppProductVersion { get => _appProductVersion; set => SetProperty(ref _appProductVersion, value); }
        public MvxObservableCollection<WeatherUnit> WeatherUnits { get => _weatherUnits; set => SetProperty(ref _weatherUnits, value); }
        public MvxObservableCollection<AppThemeEntry> ThemeModes { get => _themeModes; set => SetProperty(ref _themeModes, value); }

        /// <summary>
        /// Rebuilds the list in place with names in the current UI language; First throws unless
        /// the stored theme mode is one of the three options added here.
        /// </summary>
        private void SetAppThemeModes()
        {
            ThemeModes.Clear();
            ThemeModes.Add(new AppThemeEntry() { Name = _textProvider.GetText("", "", "Auto"), Option = BKThemeMode.Auto });
            ThemeModes.Add(new AppThemeEntry() { Name = _textProvider.GetText("", "", "Dark"), Option = BKThemeMode.Dark });
            ThemeModes.Add(new AppThemeEntry() { Name = _textProvider.GetText("", "", "Light"), Option = BKThemeMode.Light });
            
            SelectedThemeMode = ThemeModes.First(o => o.Option == ProgramSettings.CurrentThemeMode);
        }

        /// <summary>
        /// Static, so each new instance replaces the list for every user of the property.
        /// </summary>
        public static MvxObservableCollection<LanguageEntry> Languages { get; set; }
        public short SelectedDecimalPlaces
        {
            get => _selectedDecimalPlaces;
            set
            {
                ProgramSettings.CurrentDecimalPlaces = value;
                SetProperty(ref _selectedDecimalPlaces, value);
            }
        }
        public MvxObservableCollection<short> DecimalPlaces { get; set; }
        public IProgramSettings ProgramSettings { get; }

        public MainMenuViewModel(IMvxTextProvider textProvider)
        {
            _textProvider = textProvider;
            Languages = new MvxObservableCollection<LanguageEntry>();
            // Resolved before anything else in the constructor, since every setting-backed setter
            // below writes to it.
            ProgramSettings = Mvx.IoCProvider.Resolve<IProgramSettings>();
            ProgramSettings.LanguageChanged += ProgramSettings_LanguageChanged;
            // The demo items and theme list come first: the theme setter refreshes the demo images,
            // and a language change from GetSupportedUILanguages rebuilds both.
            BuildDemoDataItems();
            ThemeModes = new MvxObservableCollection<AppThemeEntry>();
            SetAppThemeModes();
            GetSupportedUILanguages();
            AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            AppProductVersion = GetInformationalVersion(Assembly.GetExecutingAssembly());
            WeatherUnits = new MvxObservableCollection<WeatherUnit>(ProgramSettings.WeatherUnits);
            DecimalPlaces = new MvxObservableCollection<short> { 0, 1, 2 };
            // Assigning through the setters writes each value straight back to ProgramSettings and
            // raises change notifications.
            SelectedDecimalPlaces = ProgramSettings.CurrentDecimalPlaces;
            Prefer10ms = ProgramSettings.Prefer10ms;
            ImpulseDecimation = ProgramSettings.ImpulseDecimation;
            ConnectionOptionsHttp = ProgramSettings.ConnectionOptionsHttp;
            UseEngineeringUnit = ProgramSettings.UseEngineeringUnit;
            UnitPossibilities = new MvxObservableCollection<VibrationUnitItem>(UnitHelper.VibrationUnitItems);
            // A stored unit not found among the helper's items falls back to the first item.
            VibrationUnit = UnitPossibilities.FirstOrDefault(x => x.Unit == ProgramSettings.VibrationUnit) ?? UnitPossibilities.First();
        }
        /// <summary>
        /// Reads false and ignores writes when no analytics service is registered; no change
        /// notification is raised.
        /// </summary>
        public bool EnableAnalytics
        {
            get => AnalyticsHelper.AnalyticsService?.IsEnabled ?? false;
            set
            {
                if (AnalyticsHelper.AnalyticsService == null) return;
                AnalyticsHelper.AnalyticsService.IsEnabled = value;
            }
        }

        /// <summary>
        /// Each Managed/Editable pair is the complement of one policy flag, so a policy-blocked
        /// option is shown as managed and locked.
        /// </summary>
        public bool IsAnalyticsManaged => ItPolicies.IsAnalyticsBlocked;
        public bool IsAnalyticsEditable => !ItPolicies.IsAnalyticsBlocked;
        public bool IsHttpManaged => ItPolicies.IsHttpBlocked;
        public bool IsHttpEditable => !ItPolicies.IsHttpBlocked;
        public bool IsDataSharingManaged => ItPolicies.IsDataSharingBlocked;
        public bool IsDataSharingEditable => !ItPolicies.IsDataSharingBlocked;
        /// <summary>
        /// Has no backing field: the value lives only in ProgramSettings, and a change notification
        /// is raised on every set, even when unchanged.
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

        public bool Prefer10ms
        {
            get => _prefer10ms;
            set
            {
                ProgramSettings.Prefer10ms = value;
                SetProperty(ref _prefer10ms, value);
            }
        }

        public bool ImpulseDecimation
        {
            get => _impulseDecimation;
            set
            {
                ProgramSettings.ImpulseDecimation = value;
                SetProperty(ref _impulseDecimation, value);
            }
        }

        public bool ConnectionOptionsHttp
        {
            get => _connectionOptionsHttp;
            set
            {
                ProgramSettings.ConnectionOptionsHttp = value;
                SetProperty(ref _connectionOptionsHttp, value);
            }
        }
        public bool UseEngineeringUnit
        {
            get => _useEngineeringUnit;
            set
            {
                ProgramSettings.UseEngineeringUnit = value;
                SetProperty(ref _useEngineeringUnit, value);
            }
        }
        public MvxObservableCollection<VibrationUnitItem> UnitPossibilities { get; set; }

        public VibrationUnitItem VibrationUnit
        {
            get => _vibrationUnit;
            set
            {
                // Unlike the other setters, this notifies first and writes the setting afterwards.
                SetProperty(ref _vibrationUnit, value);
                ProgramSettings.VibrationUnit = value.Unit;
            }
        }

        /// <summary>
        /// Raising LocalizableString makes bindings on it re-read their text; the rebuilt lists
        /// pick up names in the new language.
        /// </summary>
        private void ProgramSettings_LanguageChanged(object? sender, EventArgs e)
        {
            RaisePropertyChanged(nameof(LocalizableString));
            WeatherUnits = new MvxObservableCollection<WeatherUnit>(ProgramSettings.WeatherUnits);
            SetAppThemeModes();

            // Refresh demo data items
            BuildDemoDataItems();
        }

        /// <summary>
        /// Returns -1 when no entry has that name, since IndexOf of a missing or null entry is -1.
        /// </summary>
        private int LanguageIndex(string language)
        {
            var langEntry = Languages.FirstOrDefault(x => x.Name == language);
            return Languages.IndexOf(langEntry);
        }

        public string GetInformationalVersion(Assembly assembly)
        {
            // Keeps the text up to '+' and the six characters after it. For "1.2.3+abcdef123" that
            // gives "1.2.3+abcdef". Without a '+', the whole text is kept; with fewer than six
            // characters after it, all of them are kept.
            string productVersion = FileVersionInfo.GetVersionInfo(assembly.Location).ProductVersion;
            int plusIndex = productVersion.IndexOf('+');
            return plusIndex < 0 ? productVersion : productVersion.Substring(0, Math.Min(productVersion.Length, plusIndex + 7));
        }

        /// <summary>
        /// Lists en-US first, then one entry for each folder below the entry assembly that holds
        /// the language resource assembly, and selects the stored language or en-US.
        /// </summary>
        private void GetSupportedUILanguages()
        {
            Languages.Clear();
            string lang = "en-US"; // Default

            CultureInfo cultureInfo = CultureInfo.CreateSpecificCulture(lang);

            Languages.Add(new LanguageEntry()
            {
                Name = lang, NativeName = cultureInfo.NativeName
            });


            // Get the current directory
            string currentDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) ?? throw new ArgumentNullException("Directory is null");

            // Find all files in the current directory
            string[] files = Directory.GetFiles(currentDirectory, "DORRIBEX.LanguageResources.resources.dll", SearchOption.AllDirectories);

            foreach (string file in files)
            {

                // The culture name is the containing folder's name: a file in "de-DE" gives
                // "de-DE".
                lang = Path.GetFileNameWithoutExtension(Path.GetDirectoryName(file)) ?? throw new ArgumentNullException("Directory is null");

                // CreateSpecificCulture maps a neutral name such as "de" to a specific culture for
                // NativeName, while Name keeps the folder text.
                cultureInfo = CultureInfo.CreateSpecificCulture(lang);

                Languages.Add(new LanguageEntry()
                {
                    Name = lang, NativeName = cultureInfo.NativeName
                });

                
            }

            int languageIndex = LanguageIndex(ProgramSettings.CurrentLanguage);

            if (languageIndex != -1)
                SelectedLanguage = Languages[LanguageIndex(ProgramSettings.CurrentLanguage)];
            else SelectedLanguage = Languages[LanguageIndex("en-US")];

        }

        private void ShowEula()
        {
            EULAViewModel.OpenEula();
        }

        private void ShowReleaseNotes()
        {
            // Only a non-null notes URL is opened; otherwise the command does nothing.
            if (ReleaseNoteViewModel.NotesUrl?.ToString() != null)
            {
                var p = new Process();
                // UseShellExecute hands the URL to the system, which opens it in the default
                // handler.
                p.StartInfo = new ProcessStartInfo(ReleaseNoteViewModel.NotesUrl.ToString())
                {
                    UseShellExecute = true
                };
                p.Start();
            }
        }

        private void ChangedWeatherUnit(WeatherUnit unit)
        {
            // Matches the settings entry by Name, copies the chosen unit onto it and saves all
            // settings at once.
            var weatherUnit = ProgramSettings.WeatherUnits.FirstOrDefault(w => w.Name.Equals(unit.Name));
            weatherUnit.Unit = unit.Unit;
            ProgramSettings?.Save();
        }
        private void ShowEditionDetails()
        {
            // UseShellExecute lets the system open the URL in the default browser instead of
            // treating it as a program path.
            var psi = new ProcessStartInfo(EditionDetailsUrl)
            {
                UseShellExecute = true
            };
            Process.Start(psi);
        }

        private void ShowSBOM()
        {
            var p = new Process();
            // The file is resolved against the application folder, not the process's current
            // working directory.
            p.StartInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "sbom.json"))
            {
                UseShellExecute = true
            };
            p.Start();
        }

        private bool IsCurrentVibrationUnit(VibrationUnitItem item) => item.Unit == ProgramSettings.VibrationUnit;

        // Demo data

        private void BuildDemoDataItems()
        {
            // Remember currently selected 'by title' compare, so that it can be restored after rebuild.
            string? selectedTitle = SelectedDemoDataItem?.Title;

            // Each item carries separate icon sets for dark and light themes;
            // RefreshDemoDataImages chooses between them.
            var items = new MvxObservableCollection<DemoDataItem>
            {
                new DemoDataItem
                {
                    Title = _textProvider.GetText("", "", "DemodataAssessments"),
                    Url = AssessmentsDemoDownloadUrl,
                    LinkText = "The factory.enp",
                    DarkIcons = new[] { IconsTypes.NodeLogDataAssessmentFillLight },
                    LightIcons = new[] { IconsTypes.NodeLogDataAssessment },
                },
                new DemoDataItem
                {
                    Title = _textProvider.GetText("", "", "DemodataMarkersAnnotations"),
                    Url = MarkersDemoDownloadUrl,
                    LinkText = "Nordhavn.enp",
                    DarkIcons = new[] { IconsTypes.NodeLogDataMarkerFillLight },
                    LightIcons = new[] { IconsTypes.NodeLogDataMarker },
                }
            };


            DemoDataItems = items;

            // Restore selection by compare with title (if was selected). Fallback to first item.
            RefreshDemoDataImages();
            // Images are set before the selection, so a newly selected item already shows icons;
            // with no title match, or none selected before, the first item is chosen.
            SelectedDemoDataItem = DemoDataItems.FirstOrDefault(i => i.Title == selectedTitle)
                                   ?? DemoDataItems.First();
        }

        /// <summary>
        /// Uses the app's current dark-mode state rather than the selected theme entry, and needs
        /// DemoDataItems to be non-null.
        /// </summary>
        private void RefreshDemoDataImages()
        {
            // Demo data
            foreach (var item in DemoDataItems)
                item.RefreshImages(BKApp.IsInDarkMode);

        }

        /// <summary>
        /// A display name paired with the theme option it stands for, for the theme selector.
        /// </summary>
        public class AppThemeEntry
        {
            public string Name { get; set; }
            public BKThemeMode Option { get; set; }
        }

        /// <summary>
        /// Name is the culture name stored in settings; NativeName is the text shown to the user.
        /// </summary>
        public class LanguageEntry
        {
            public string Name { get; set; }
            public string NativeName { get; set; }
        }

        // Demo data
        public class DemoDataItem
        {
            public string Title { get; set; }
            public string Url { get; set; }
            public string LinkText { get; set; }

            public IconsTypes[] DarkIcons { get; set; }
            public IconsTypes[] LightIcons { get; set; }

            /// <summary>
            /// Get-only and cleared in place, so bindings to this collection stay attached across
            /// refreshes.
            /// </summary>
            public MvxObservableCollection<ImageSource> Images { get; } = new();

            public void RefreshImages(bool isInDarkMode)
            {
                var src = isInDarkMode ? DarkIcons : LightIcons;
                Images.Clear();
                // A null icon set leaves Images empty rather than throwing.
                if (src == null) return;

                foreach (var type in src)
                    Images.Add(Icons.GetImageSourceFromNodeTypeName(type));
            }
        }
    }
}
