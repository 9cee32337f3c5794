/*
 * Backs the application's main menu: its options, about, open and demo-data panels. Most option
 * setters write the new value straight into the shared IProgramSettings before raising the change,
 * so the settings object holds the current choice rather than this view model. The constructor
 * fills the localized lists for theme, uncertainty situation and coverage, demo data and UI
 * languages in a fixed order, and the settings' LanguageChanged event rebuilds them in the new
 * language. The demo-data command downloads a file into the temp folder in the background behind a
 * progress dialog, then either warns or publishes an Open command message carrying the saved path.
 * The remaining commands hand an address or a local file to the operating-system shell.
 */
using PRIROLOR.BuildingAcoustics.WPF.Services;
using PRIROLOR.BuildingAcoustics.WPF.Views;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Messages;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.ViewModels;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace PRIROLOR.BuildingAcoustics.WPF.ViewModels
{
    /// <summary>
    /// In the settings-backed setters, the ProgramSettings write comes before SetProperty, so the
    /// stored setting is written even when SetProperty finds the value unchanged and raises
    /// nothing.
    /// </summary>
    public class MainMenuViewModel : MvxNotifyPropertyChanged
    {
        /// <summary>
        /// Localized texts for titles, theme names and message boxes come from this provider;
        /// SetUncertainty resolves its own provider from the IoC container instead.
        /// </summary>
        private readonly IMvxTextProvider _textProvider;

        private MvxCommand _showEulaCommand;
        private MvxCommand _showReleaseNotesCommand;
        private const string EditionDetailsUrl = "https://updates.example/updates/PC_programs_details/readme.html";
        private MvxCommand _showEditionDetailsCommand;
        private MvxCommand _showSBOMCommand;
        /// <summary>
        /// Each command is created on its first read and cached in its field, so bindings always
        /// get the same instance.
        /// </summary>
        public IMvxCommand ShowEulaCommand => _showEulaCommand ??= new MvxCommand(ShowEula);
        public IMvxCommand ShowReleaseNotesCommand => _showReleaseNotesCommand ??= new MvxCommand(ShowReleaseNotes);
        public IMvxCommand ShowEditionDetailsCommand => _showEditionDetailsCommand ??= new MvxCommand(ShowEditionDetails);
        public IMvxCommand ShowSBOMCommand => _showSBOMCommand ??= new MvxCommand(ShowSBOM);

        /// <summary>
        /// These panel flags only store a value and raise a change; nothing in this class reads
        /// them.
        /// </summary>
        private bool _isCheckedOptions;
        private bool _isCheckedAbout;
        private bool _isCheckedOpen;
        private bool _isCheckedDemodata;
        public bool IsCheckedOptions
        {
            get { return _isCheckedOptions; }
            set
            {
                SetProperty(ref _isCheckedOptions, value, nameof(IsCheckedOptions));
            }
        }

        public bool IsCheckedAbout
        {
            get { return _isCheckedAbout; }
            set
            {
                SetProperty(ref _isCheckedAbout, value, nameof(IsCheckedAbout));
            }
        }

        public bool IsCheckedOpen
        {
            get { return _isCheckedOpen; }
            set
            {
                SetProperty(ref _isCheckedOpen, value, nameof(IsCheckedOpen));
            }
        }

        public bool IsCheckedDemodata
        {
            get { return _isCheckedDemodata; }
            set
            {
                SetProperty(ref _isCheckedDemodata, value, nameof(IsCheckedDemodata));
            }
        }

        private string _localizableString;

        /// <summary>
        /// Used as the Url of the single demo item built in BuildDemoDataItems.
        /// </summary>
        const string DemoDataDownloadUrl = "https://updates.example/updates/BuildingAcoustics_Partner/demodata/Sample%20Building.ba";

        private MvxObservableCollection<DemoDataItem> _demoDataItems;
        public MvxObservableCollection<DemoDataItem> DemoDataItems
        {
            get { return _demoDataItems; }
            set { SetProperty(ref _demoDataItems, value, nameof(DemoDataItems)); }
        }

        private DemoDataItem? _selectedDemoDataItem;
        public DemoDataItem? SelectedDemoDataItem
        {
            get { return _selectedDemoDataItem; }
            set { SetProperty(ref _selectedDemoDataItem, value, nameof(SelectedDemoDataItem)); }
        }

        /// <summary>
        /// One entry in the demo-data list. Images holds the icons for the current theme and stays
        /// empty until RefreshImages runs.
        /// </summary>
        public class DemoDataItem
        {
            public string Title { get; set; }
            public string Url { get; set; }
            public string LinkText { get; set; }
            public IconsTypes[]? DarkIcons { get; set; }
            public IconsTypes[]? LightIcons { get; set; }
            public MvxObservableCollection<ImageSource> Images { get; } = new();

            /// <summary>
            /// Picks the dark or light icon set, clears Images, and converts each icon type to an
            /// image. A null set leaves Images empty, and calling it again replaces rather than
            /// appends.
            /// </summary>
            public void RefreshImages(bool isInDarkMode)
            {
                IconsTypes[]? iconsToUse = isInDarkMode ? DarkIcons : LightIcons;
                Images.Clear();
                if (iconsToUse == null)
                    return;
                foreach (var name in iconsToUse)
                    Images.Add(Icons.GetImageSourceFromNodeTypeName(name));
            }
        }

        /// <summary>
        /// A single static client is shared by every instance and every download.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        private IMvxCommand? _downloadDemoDataCommand;
        /// <summary>
        /// MvxCommand&lt;object&gt; passes the binding's CommandParameter to OnDownloadDemoData.
        /// </summary>
        public IMvxCommand DownloadDemoDataCommand => _downloadDemoDataCommand ??= new MvxCommand<object>(OnDownloadDemoData);

        public void OnDownloadDemoData(object url)
        {
            // A string command parameter takes precedence; any other parameter, or none, falls
            // back to the selected item's Url. A missing or blank URL does nothing.
            string? resolvedUrl = url as string ?? SelectedDemoDataItem?.Url;
            if (string.IsNullOrWhiteSpace(resolvedUrl))
                return;

            // The URL must be absolute: the Uri constructor throws for a relative or malformed
            // string, and this happens before any dialog is shown.
            Uri uri = new Uri(resolvedUrl);
            // The last path segment is unescaped to form the file name. For example, a path ending
            // in "/My%20File.ba" gives "My File.ba". A URL whose path ends in "/" has no file name
            // and uses the default.
            string fileName = Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath));
            if (string.IsNullOrWhiteSpace(fileName))
                fileName = "DemoData.ba";

            // The file goes into the user's temp folder, not a downloads folder.
            string downloadsFolder = Path.GetTempPath();
            string destinationPath = Path.Combine(downloadsFolder, fileName);

            IProgressService progressService = Mvx.IoCProvider.Resolve<IProgressService>();
            Exception? downloadError = null;

            // The download runs on a background task. Its errors are stored in downloadError
            // instead of being thrown, so the code after the dialog can choose between the warning
            // and the open message.
            Task.Factory.StartNew(async () =>
            {
                try
                {
                    Directory.CreateDirectory(downloadsFolder);
                    using HttpResponseMessage response = await _httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();
                    // ContentLength is null when the server sends no length. The download still
                    // completes, but no progress is reported.
                    long? totalBytes = response.Content.Headers.ContentLength;
                    using Stream contentStream = await response.Content.ReadAsStreamAsync();
                    // FileMode.Create overwrites an earlier download with the same name in the
                    // temp folder.
                    using var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
                    byte[] buffer = new byte[81920];
                    long totalRead = 0;
                    int read;
                    while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, read);
                        totalRead += read;
                        // The percentage is computed in long arithmetic before the cast. For
                        // example, 40960 bytes read of 163840 gives 4096000 / 163840 = 25.
                        if (totalBytes.HasValue && totalBytes.Value > 0)
                            progressService.Report((int)(totalRead * 100 / totalBytes.Value));
                    }
                }
                catch (Exception ex)
                {
                    // The using declarations belong to the try block, so the response, content and
                    // file streams are already disposed when this runs. That lets the partly
                    // written file be deleted.
                    downloadError = ex;
                    TryDeleteFile(destinationPath);
                }
                finally
                {
                    // Close sits in finally so the progress dialog is told to close after success
                    // and after failure alike.
                    progressService.Close();
                }
            });

            // The background task is started before this call, so Report and Close can reach the
            // dialog it opens. The file name is the dialog's task text.
            progressService.ShowProgressDialog(type: ProgressDialogType.Custom, taskText: fileName);

            // The outcome is read from downloadError once ShowProgressDialog returns. On success,
            // nothing is opened directly here.
            if (downloadError != null)
            {
                EnvMessageBox.Show(MainWindow.TheMainWindow!, _textProvider.GetText("","","DownloadDemoDataFailed"), _textProvider.GetText("", "", "DownloadDemoDataFailedTitle"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
            }
            else
            {
                // The saved path travels in an Open command message, tagged "DemoData", to
                // whichever messenger subscriber handles it.
                Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new CommandMessage(this, ApplicationCommands.Open, destinationPath, "DemoData"));
            }
        }

        /// <summary>
        /// Deletes the file if it exists and swallows any exception, so a failed cleanup never
        /// replaces the download error that caused it.
        /// </summary>
        public static void TryDeleteFile(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception) { }
        }

        /// <summary>
        /// Replaces the whole collection instead of clearing it, so bindings receive a new
        /// DemoDataItems value.
        /// </summary>
        private void BuildDemoDataItems()
        {
            // Preserve the selected item before replacing the collection.
            string? selectedTitle = SelectedDemoDataItem?.Title;
            DemoDataItems = new MvxObservableCollection<DemoDataItem>
            {
                new DemoDataItem
                {
                    Title         = _textProvider.GetText("", "", "DemoDataSoundInsulation"),
                    Url           = DemoDataDownloadUrl,
                    LinkText      = "Sample Building.ba",
                    DarkIcons     = [ IconsTypes.DataBackup16px_dark ],
                    LightIcons   = [ IconsTypes.DataBackup16px_light ]
                }
            };
            // The new items start with empty Images, so the icons must be filled here.
            RefreshDemoDataImages();
            // Matching is by Title. After a language change the titles are rewritten, so the old
            // title finds no match and the first item is selected.
            SelectedDemoDataItem = DemoDataItems.FirstOrDefault(i => i.Title == selectedTitle)
                                ?? DemoDataItems.First();
        }

        private void RefreshDemoDataImages()
        {
            // The dark-mode flag is read once and applied to every item.
            bool isInDarkMode = BKApp.IsInDarkMode;
            foreach (var item in DemoDataItems)
                item.RefreshImages(isInDarkMode);
        }

        public string LocalizableString
        {
            get { return _localizableString; }
            set
            {
                SetProperty(ref _localizableString, value, nameof(LocalizableString));
            }
        }

        public class LanguageEntry
        {
            public string Name { get; set; }
            public string NativeName { get; set; }
        }        

        /// <summary>
        /// The language name is written to ProgramSettings before the change is raised. The
        /// constructor comment notes that a language change rebuilds the localized lists.
        /// </summary>
        public LanguageEntry SelectedLanguage
        {
            get { return _selectedLanguage; }
            set
            {
                ProgramSettings.CurrentLanguage = value.Name;                
                SetProperty(ref _selectedLanguage, value, nameof(SelectedLanguage));
            }
        }

        public class AppThemeEntry
        {
            public string Name { get; set; }
            public BKThemeMode Option { get; set; }
        }

        /// <summary>
        /// A null value is stored without touching the setting. Every assignment, including null,
        /// refreshes the demo icons for the current dark-mode state.
        /// </summary>
        public AppThemeEntry? SelectedThemeMode
        {
            get { return _selectedThemeMode; }
            set
            {
                if (value != null)
                    ProgramSettings.CurrentThemeMode = value.Option;
                SetProperty(ref _selectedThemeMode, value, nameof(SelectedThemeMode));
                RefreshDemoDataImages();
            }
        }

        public string AppVersion
        {
            get { return _appVersion; }
            set
            {
                SetProperty(ref _appVersion, value);
            }
        }

      public string AppProductVersion
        {
            get { return _appProductVersion; }
            set
            {
                SetProperty(ref _appProductVersion, value);
            }
        }
        /// <summary>
        /// IsHardened is always true, so IsStandard is always false.
        /// </summary>
        public bool IsHardened => true;
        public bool IsStandard => !IsHardened;

        /// <summary>
        /// Static, so all instances share it; each constructor replaces it with a new, empty
        /// collection.
        /// </summary>
        public static MvxObservableCollection<LanguageEntry> Languages { get; set; }
        private LanguageEntry _selectedLanguage;
        private AppThemeEntry? _selectedThemeMode;
        private string _appVersion;
        private string _appProductVersion;
        private MvxObservableCollection<AppThemeEntry> _themeModes;
        private short _selectedDecimalPlaces;
        private bool _showStandardDeviation;
        private bool _useImperialUnits;
        public MvxObservableCollection<AppThemeEntry> ThemeModes
        {
            get => _themeModes;
            set => SetProperty(ref _themeModes, value, nameof(ThemeModes));
        }

        /// <summary>
        /// Refills the same collection in place. First throws if the stored theme mode is not one
        /// of Auto, Dark or Light. Setting SelectedThemeMode also refreshes the demo icons.
        /// </summary>
        private void SetAppThemeModes()
        {
            ThemeModes.Clear();
            ThemeModes.Add(new AppThemeEntry { Name = _textProvider.GetText("", "", "Auto"), Option = BKThemeMode.Auto });
            ThemeModes.Add(new AppThemeEntry { Name = _textProvider.GetText("", "", "Dark"), Option = BKThemeMode.Dark });
            ThemeModes.Add(new AppThemeEntry { Name = _textProvider.GetText("", "", "Light"), Option = BKThemeMode.Light });
            // Set selected setting
            SelectedThemeMode = ThemeModes.First(o => o.Option == ProgramSettings.CurrentThemeMode);
        }

        public short SelectedDecimalPlaces
        {
            get { return _selectedDecimalPlaces; }
            set
            {
                ProgramSettings.CurrentDecimalPlaces = value;
                SetProperty(ref _selectedDecimalPlaces, value, nameof(SelectedDecimalPlaces));
            }
        }

        public bool ShowStandardDeviation
        {
            get { return _showStandardDeviation; }
            set
            {
                ProgramSettings.ShowStandardDeviation = value;
                SetProperty(ref _showStandardDeviation, value, nameof(ShowStandardDeviation));
            }
        }

        public bool UseImperialUnits
        {
            get { return _useImperialUnits; }
            set
            {
                ProgramSettings.UseImperialUnits = value;
                SetProperty(ref _useImperialUnits, value, nameof(UseImperialUnits));
            }
        }

        public MvxObservableCollection<short> DecimalPlaces { get; set; }

        /// <summary>
        /// Resolved once in the constructor and never replaced.
        /// </summary>
        public IProgramSettings ProgramSettings { get; }

        public MainMenuViewModel(IMvxTextProvider textProvider)
        {
            _textProvider = textProvider;
            Languages = new MvxObservableCollection<LanguageEntry>();
            ProgramSettings = Mvx.IoCProvider.Resolve<IProgramSettings>();
            ProgramSettings.LanguageChanged += ProgramSettings_LanguageChanged;
            ThemeModes = new MvxObservableCollection<AppThemeEntry>();
            // The demo items come before the theme (its setter refreshes their images), and both
            // lists and the uncertainty before GetSupportedUILanguages, whose language change
            // rebuilds them.
            BuildDemoDataItems();
            SetAppThemeModes();
            // SetUncertainty keeps the saved situation on its first fill; it is read before and
            // selected again after it.
            int situation = ProgramSettings.Situation;
            SetUncertainty();
            SelectedSituation = Situations[situation];
            GetSupportedUILanguages();
            AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            AppProductVersion = GetInformationalVersion(Assembly.GetExecutingAssembly());
            // The stored CurrentDecimalPlaces is assigned next without any check that it is one of
            // 0, 1 or 2.
            DecimalPlaces = new MvxObservableCollection<short> { 0, 1, 2 };
            SelectedDecimalPlaces = ProgramSettings.CurrentDecimalPlaces;
            ShowStandardDeviation = ProgramSettings.ShowStandardDeviation;
            UseImperialUnits = ProgramSettings.UseImperialUnits;
            // Each of these assignments also writes the value it read back into ProgramSettings
            // through the setter.
            ConnectionOptionsHttp = ProgramSettings.ConnectionOptionsHttp;
        }

        /// <summary>
        /// With no analytics service, this reads false and ignores writes. It raises no property
        /// change itself.
        /// </summary>
        public bool EnableAnalytics
        {
            get
            {
                return AnalyticsHelper.AnalyticsService?.IsEnabled ?? false;
            }
            set
            {
                if (AnalyticsHelper.AnalyticsService is null)
                    return;
                AnalyticsHelper.AnalyticsService.IsEnabled = value;
            }
        }

        /// <summary>
        /// Static and shared across instances. Only SetUncertainty fills it, so it must run before
        /// SelectedSituation is set.
        /// </summary>
        public static MvxObservableCollection<string> Situations { get; set; }
        private string _selectedSituation;
        public string SelectedSituation
        {
            get { return _selectedSituation; }
            set
            {
                // Only the position is stored, not the localized text, so the choice survives a
                // language change that rewrites the texts.
                ProgramSettings.Situation = Situations.IndexOf(value);
                SetProperty(ref _selectedSituation, value, nameof(SelectedSituation));
            }
        }
        public static MvxObservableCollection<string> Coverages { get; set; }
        private string _selectedCoverage;
        public string SelectedCoverage
        {
            get { return _selectedCoverage; }
            set
            {
                // Stores the position in Coverages, as with Situation.
                ProgramSettings.Coverage = Coverages.IndexOf(value);
                SetProperty(ref _selectedCoverage, value, nameof(SelectedCoverage));
            }
        }

        /// <summary>
        /// Each Managed/Editable pair is always the opposite of the other, both read from the same
        /// policy flag.
        /// </summary>
        public bool IsAnalyticsManaged => ItPolicies.IsAnalyticsBlocked;
        public bool IsAnalyticsEditable => !ItPolicies.IsAnalyticsBlocked;
        public bool IsHttpManaged => ItPolicies.IsHttpBlocked;
        public bool IsHttpEditable => !ItPolicies.IsHttpBlocked;
        public bool IsDataSharingManaged => ItPolicies.IsDataSharingBlocked;
        public bool IsDataSharingEditable => !ItPolicies.IsDataSharingBlocked;

        /// <summary>
        /// Has no backing field: it reads and writes ProgramSettings directly and raises the change
        /// by name.
        /// </summary>
        public bool AllowDataSharing
        {
            get { return ProgramSettings.AllowDataSharing; }
            set
            {
                ProgramSettings.AllowDataSharing = value;
                RaisePropertyChanged("AllowDataSharing");
            }
        }

        private bool _connectionOptionsHttp;
        public bool ConnectionOptionsHttp
        {
            get { return _connectionOptionsHttp; }
            set
            {
                ProgramSettings.ConnectionOptionsHttp = value;
                SetProperty(ref _connectionOptionsHttp, value, nameof(ConnectionOptionsHttp));
            }
        }

        /// <summary>
        /// Situations is cleared and refilled in place, keeping the selected position. Coverages is
        /// rebuilt as a new collection each call.
        /// </summary>
        private void SetUncertainty()
        {
            IMvxTextProvider textProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
            Situations ??= new MvxObservableCollection<string>();
            // The index is captured before Clear, since clearing loses the current text; with no
            // match the stored index is kept.
            int previousSituation = Situations.Contains(SelectedSituation) ? Situations.IndexOf(SelectedSituation) : this.ProgramSettings.Situation;
            Situations?.Clear();
            Situations.Add(textProvider.GetText("", "", "SituationA"));
            Situations.Add(textProvider.GetText("", "", "SituationB"));
            Situations.Add(textProvider.GetText("", "", "SituationC"));
            this.ProgramSettings.Situation = previousSituation;
            // The stored Situation must be 0, 1 or 2, the three positions added above.
            SelectedSituation = Situations[this.ProgramSettings.Situation];

            Coverages = new MvxObservableCollection<string>();
            // The comma is replaced by the invariant decimal separator ".", so for example "1,96"
            // becomes "1.96" whatever the user's culture.
            Coverages.Add("1,00".Replace(",", CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator));
            Coverages.Add("1,28".Replace(",", CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator));
            Coverages.Add("1,65".Replace(",", CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator));
            Coverages.Add("1,96".Replace(",", CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator));
            Coverages.Add("2,58".Replace(",", CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator));
            Coverages.Add("3,29".Replace(",", CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator));
            // The stored Coverage must lie between 0 and 5, the six entries above.
            SelectedCoverage = Coverages[this.ProgramSettings.Coverage];
        }

        /// <summary>
        /// Raising LocalizableString makes bindings to it read it again. The three lists are then
        /// rebuilt with texts in the new language. The theme list is rebuilt before the demo items,
        /// and BuildDemoDataItems refreshes its own new items' icons.
        /// </summary>
        private void ProgramSettings_LanguageChanged(object? sender, EventArgs e)
        {
            RaisePropertyChanged("LocalizableString");
            SetAppThemeModes();
            SetUncertainty();
            BuildDemoDataItems();
        }

        /// <summary>
        /// Returns -1 when no entry has that name, because IndexOf of the null from FirstOrDefault
        /// finds nothing.
        /// </summary>
        private int LanguageIndex(string language)
        {
            return Languages.IndexOf(Languages.FirstOrDefault(x => x.Name == language));
        }

        public string GetInformationalVersion(Assembly assembly)
        {
            // Keeps the product version up to '+' plus six characters after it. Example:
            // "1.2.3+abcdef1234" gives "1.2.3+abcdef". Without a '+', the whole version is kept;
            // with fewer than six characters after it, all of them are kept.
            string productVersion = FileVersionInfo.GetVersionInfo(assembly.Location).ProductVersion;
            int plusIndex = productVersion.IndexOf('+');
            return plusIndex < 0 ? productVersion : productVersion.Substring(0, Math.Min(productVersion.Length, plusIndex + 7));
        }

        /// <summary>
        /// en-US is always added first. Each satellite resource assembly found under the entry
        /// assembly's folder, at any depth, then adds the culture named by its folder.
        /// </summary>
        private void GetSupportedUILanguages()
        {
            Languages.Clear();
            string name = "en-US";
            CultureInfo culture = CultureInfo.CreateSpecificCulture(name);
            Languages.Add(new LanguageEntry() { Name = name, NativeName = culture.NativeName });

            string current = Path.GetDirectoryName(Assembly.GetEntryAssembly()!.Location) ?? throw new ArgumentNullException("Directory is null");
            var files = Directory.GetFiles(current, "DORRIBEX.LanguageResources.resources.dll", SearchOption.AllDirectories);

            foreach (var file in files)
            {
                // The satellite's folder name is the culture name, for example
                // "de-DE\DORRIBEX.LanguageResources.resources.dll" gives "de-DE".
                name = Path.GetFileNameWithoutExtension(Path.GetDirectoryName(file)) ?? throw new ArgumentNullException("Directory is null");
                // CreateSpecificCulture throws for a folder name that is not a culture name.
                culture = CultureInfo.CreateSpecificCulture(name);
                Languages.Add(new LanguageEntry() { Name = name, NativeName = culture.NativeName });
            }

            // The saved language is selected if it is listed; otherwise en-US at index 0. Either
            // assignment also writes CurrentLanguage.
            if (LanguageIndex(ProgramSettings.CurrentLanguage) != -1)
                SelectedLanguage = Languages[LanguageIndex(ProgramSettings.CurrentLanguage)];
            else
                SelectedLanguage = Languages[LanguageIndex("en-US")];
        }

        // ── Eula ────────────────────────────────────────────────────────────

        private void ShowEula() =>
            EULAViewModel.OpenEula();

        // ── ReleaseNotes ──────────────────────────────────────────────

        private void ShowReleaseNotes()
        {
            // Nothing happens when no release-notes address is set.
            if (ReleaseNoteViewModel.NotesUrl?.ToString() != null)
            {
                Process proc = new Process();
                // UseShellExecute lets the shell open the address with the default handler;
                // without it, .NET would try to run the address as a program.
                proc.StartInfo = new ProcessStartInfo(ReleaseNoteViewModel.NotesUrl.ToString())
                {
                    UseShellExecute = true
                };
                proc.Start();
            }
        }

        // ── Edition details ────────────────────────────────────────────
        private void ShowEditionDetails()
        {
            // Opens the fixed edition-details address with the shell's default handler.
            ProcessStartInfo psi = new ProcessStartInfo(EditionDetailsUrl) { UseShellExecute = true };
            Process.Start(psi);
        }

        // ── SBOM ──────────────────────────────────────────────────────
        private void ShowSBOM()
        {
            // The shell opens the file whether or not it exists; a missing file makes Start throw.
            Process proc = new Process();
            // The file in the application folder, opened with the shell's default handler for .json.
            proc.StartInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "sbom.json"))
            {
                UseShellExecute = true
            };
            proc.Start();
        }
    }
}
