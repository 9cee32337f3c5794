/*
 * Lists the three app theme choices as localized strings and tracks which one is selected. The
 * list is filled in a fixed Auto, Light, Dark order, and the initial selection is found by
 * indexing it with the numeric value of the stored app theme. Choosing an entry through the async
 * command sets the selected string that the view binds to.
 */
using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class ThemeSelectorViewModel : BaseViewModel
    {
        /// <summary>
        /// Created lazily on first access of ThemeModeSelectedCommand and reused afterwards.
        /// </summary>
        private MvxAsyncCommand<string> _stringSelectedCommand;
        private string _selectedThemeMode;
        private string _description;
        public IMvxAsyncCommand<string> ThemeModeSelectedCommand => _stringSelectedCommand ?? (_stringSelectedCommand = new MvxAsyncCommand<string>(UpdateThemeModeSetting));

        public IProjectService ProjectService;
        public IMeasureToolbarService MeasToolbarService;
        public IMultiWebXiService WebXIService;

        public string SelectedThemeMode
        {
            get => _selectedThemeMode;
            set => SetProperty(ref _selectedThemeMode, value);
        }

        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        /// <summary>
        /// Its order is relied on by the constructor, so index 0, 1 and 2 must match the app theme
        /// enum's values.
        /// </summary>
        public MvxObservableCollection<string> Strings { get; } = new MvxObservableCollection<string>();

        public ThemeSelectorViewModel(
            IMvxTextProvider textProvider,
            IProjectService projectService,
            IMeasureToolbarService measToolbarService,
            IMultiWebXiService webXIService)
            : base(textProvider)
        {
            this.ProjectService = projectService;
            this.MeasToolbarService = measToolbarService;
            this.WebXIService = webXIService;
            // Looks the title up with empty namespace and type names, the same way as each list
            // entry.
            Name = TextProvider.GetText("", "", "AppTheme");
            LocalizeTableElements();
            // Assigns the field directly, so no change notification is raised during construction.
            // An enum value outside 0 to 2 would index past the list.
            _selectedThemeMode = Strings[(int)projectService.GetAppTheme()];
        }

        private void LocalizeTableElements()
        {
            // Clearing first lets the method run again without duplicating entries.
            Strings.Clear();
            Strings.Add(TextProvider.GetText("", "", "Auto"));
            Strings.Add(TextProvider.GetText("", "", "Light"));
            Strings.Add(TextProvider.GetText("", "", "Dark"));
        }

        private async Task UpdateThemeModeSetting(string newThemeMode)
        {
            // Stores the chosen localized string, not an enum value; SetProperty notifies bindings
            // only when it differs.
            SelectedThemeMode = newThemeMode;
        }
    }
}
