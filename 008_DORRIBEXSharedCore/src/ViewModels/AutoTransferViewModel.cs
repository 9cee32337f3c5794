/*
 * Shows the auto-transfer setting as three localized labels and keeps the project's auto-transfer
 * mode in step with the label the user picks. The constructor fills the label list before it reads
 * the current mode, because the mode's integer value is used as an index into that list. Picking a
 * label through the command updates the bound selection and writes that label's position back as
 * the new mode.
 */
using Cheesebaron.MvxPlugins.Settings;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using System.Threading.Tasks;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.Core.ViewModels

{
    public class AutoTransferViewModel : BaseViewModel
    {
        #region FIELDS
        public IProjectService ProjectService;
        public IMeasureToolbarService MeasToolbarService;
        public IMultiWebXiService WebXIService;
        private readonly ISettings _settings;
        
        private IMvxAsyncCommand<string> _stringSelectedCommand;

        /// <summary>
        /// The command is created on first access and the same instance is reused afterwards.
        /// </summary>
        public IMvxAsyncCommand<string> AutoTransferModeSelectedCommand => _stringSelectedCommand ?? (_stringSelectedCommand = new MvxAsyncCommand<string>(UpdateAutoTransferModeSetting));
        #endregion

        #region PROPERTIES
        public MvxObservableCollection<string> Strings { get; } = new();
        private string _selectedAutoTransferMode;

        public string SelectedAutoTransferMode
        {
            get => _selectedAutoTransferMode;
            set => SetProperty(ref _selectedAutoTransferMode, value);
        }

        private string _description;
        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        #endregion

        #region CONSTRUCTOR
        public AutoTransferViewModel(IMvxTextProvider textProvider,
            IProjectService projectService,
            IMeasureToolbarService measToolbarService,
            IMultiWebXiService webXIService,
            ISettings settings)
            : base(textProvider)
        {
            ProjectService = projectService;
            MeasToolbarService = measToolbarService;
            WebXIService = webXIService;
            _settings = settings;
            Name = TextProvider.GetText("", "", "AutoTransfer");
            // This must run before the next line, which indexes Strings; an empty list would throw
            // there.
            LocalizeTableElements();
            // Sets the backing field directly, so no change notification is raised during
            // construction. For example, a mode value of 2 selects the third label,
            // AutoTransferPrompt.
            _selectedAutoTransferMode = Strings[(int)ProjectService.GetAutoTransferMode()];
            Description = TextProvider.GetText("", "", "AutoTransferDescription");
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// The order of the Adds sets the mapping from labels to modes as 0, 1 and 2, and Clear
        /// stops a repeated call from duplicating labels.
        /// </summary>
        private void LocalizeTableElements()
        {
            Strings.Clear();
            Strings.Add(TextProvider.GetText("", "", "AutoTransferYes"));
            Strings.Add(TextProvider.GetText("", "", "AutoTransferNo"));
            Strings.Add(TextProvider.GetText("", "", "AutoTransferPrompt"));
        }

        /// <summary>
        /// Nothing is awaited, so this runs synchronously. If a label is missing from Strings,
        /// IndexOf returns -1, and that value is cast to the mode.
        /// </summary>
        private async Task UpdateAutoTransferModeSetting(string newAutoTransferMode)
        {
            SelectedAutoTransferMode = newAutoTransferMode;
            // The label's index in Strings is the mode's integer value, as in the constructor.
            ProjectService.SetAutoTransferMode((AutoTransferMode)Strings.IndexOf(newAutoTransferMode));
        }

        #endregion
    }
}
