/*
 * Shows the list of open-source libraries read as JSON from a repository, with localized title and
 * column headers, and opens a library's links in the browser. Each deserialized library entry gets
 * this view model as Parent, which lets its string indexer fetch localized text through the
 * parent's text provider. Loading and localizing happen once in the constructor, and only when a
 * repository is given and reports itself usable.
 */
using Cheesebaron.MvxPlugins.DeviceInfo;

using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.WebBrowser;
using MvvmCross.ViewModels;

using Newtonsoft.Json;

using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;

using System.Security.Cryptography;

namespace DORRIBEX.Shared.Core.ViewModels
{
    /// <summary>
    /// One library entry; its text properties are filled by JSON deserialization, matched by
    /// property name.
    /// </summary>
    public class OpenSourceLibraryContext
    {
        public string Authors { get; set; }

        public string License { get; set; }

        public string LicenseUrl { get; set; }

        public string ProjectUrl { get; set; }

        public string ProjectName { get; set; }

        public string Copyright { get; set; }

        public OpenSourceLicenseViewModel Parent { get; set; }

        public OpenSourceLibraryContext(OpenSourceLicenseViewModel parent)
        {
            Parent = parent;
        }

        /// <summary>
        /// Lets bindings fetch a localized string by key; returns null while Parent or its
        /// TextProvider is null.
        /// </summary>
        public string this[string key]
        {
            get
            {
                return Parent?.TextProvider?.GetText("", "", key);
            }
        }

    }

    public class OpenSourceLicenseViewModel : BaseViewModel
    {
        private MvxObservableCollection<OpenSourceLibraryContext> _sourceLibraries;
        private readonly IMvxWebBrowserTask _webBrowserTask;
        private readonly IDeviceInfo _deviceInfo;
        private MvxCommand<string> _openUrlCommand;
        private string _projectNameHeader;
        private string _title;
        private string _authorsHeader;
        private string _copyrightHeader;
        private string _licenseHeader;
        private string _licenseUrlHeader;
        private string _projectUrlHeader;
        public virtual IMvxCommand OpenUrlCommand => _openUrlCommand ?? (_openUrlCommand = new MvxCommand<string>(DoOpenUrlCommand));

        public MvxObservableCollection<OpenSourceLibraryContext> SourceLibraries
        {
            get => _sourceLibraries;
            set => SetProperty(ref _sourceLibraries, value);
        }

        public string ProjectNameHeader
        {
            get => _projectNameHeader;
            set => SetProperty(ref _projectNameHeader, value);
        }

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public string AuthorsHeader
        {
            get => _authorsHeader;
            set => SetProperty(ref _authorsHeader, value);
        }

        public string CopyrightHeader
        {
            get => _copyrightHeader;
            set => SetProperty(ref _copyrightHeader, value);
        }

        public string LicenseHeader
        {
            get => _licenseHeader;
            set => SetProperty(ref _licenseHeader, value);
        }

        public string LicenseUrlHeader
        {
            get => _licenseUrlHeader;
            set => SetProperty(ref _licenseUrlHeader, value);
        }

        public string ProjectUrlHeader
        {
            get => _projectUrlHeader;
            set => SetProperty(ref _projectUrlHeader, value);
        }

        public IMultiWebXiService WebXIService { get; }

        public OpenSourceLicenseViewModel(IOpenSourceRepository openSourceRepository,
            IDeviceInfo deviceInfo, IMvxTextProvider textProvider, 
            IMvxWebBrowserTask webBrowserTask, IMultiWebXiService webXIService) : base(textProvider)
        {
            _webBrowserTask = webBrowserTask;
            _deviceInfo = deviceInfo;
            
            WebXIService = webXIService;

            // With no repository, SourceLibraries stays null and the title and headers are never
            // set.
            if (openSourceRepository == null) return;
            // An empty collection is kept when the repository is not usable, so the list binds to
            // no entries instead of null.
            SourceLibraries = new MvxObservableCollection<OpenSourceLibraryContext>();
            if (openSourceRepository.IsUsable())
            {
                var json = openSourceRepository.GetJson();
                // Replaces the empty collection with the deserialized one, so Parent has to be
                // assigned again on every entry below.
                SourceLibraries =
                    JsonConvert.DeserializeObject<MvxObservableCollection<OpenSourceLibraryContext>>(json);
                //need to insert the parent right here so that the
                //localization can work
                foreach (var osl in SourceLibraries)
                {
                    osl.Parent = this;
                }
                // Runs only on the usable-repository path, so the title and headers stay unset
                // otherwise.
                Localize();
            }
        }

        void Localize()
        {
            // Without a text provider every header keeps its previous value.
            if (TextProvider != null)
            {
                Title = TextProvider.GetText("", "", "OpenSourceLicenses");
                ProjectNameHeader = TextProvider.GetText("", "", "ProjectNameHeader");
                AuthorsHeader = TextProvider.GetText("", "", "AuthorsHeader");
                CopyrightHeader = TextProvider.GetText("", "", "CopyrightHeader");
                LicenseHeader = TextProvider.GetText("", "", "LicenseHeader");
                LicenseUrlHeader = TextProvider.GetText("", "", "LicenseUrlHeader");
                ProjectUrlHeader = TextProvider.GetText("", "", "ProjectUrlHeader");
            }
        }

        private void DoOpenUrlCommand(string s)
        {
            // The bound string goes straight to the browser task as the page address.
            _webBrowserTask.ShowWebPage(s);
        }

    }

}
