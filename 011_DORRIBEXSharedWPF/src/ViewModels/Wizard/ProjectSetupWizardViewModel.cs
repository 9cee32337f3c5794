/*
 * Runs a four-tab project setup wizard (Name, Setup, Rooms, Partitions) over the current project
 * of the project service. The constructor builds one child view model per tab, fills the name,
 * image and partition data from the project, and then selects the Name tab. Choosing a tab
 * refreshes that tab's table and passes it the view as parent window. A ParameterChanged message
 * rebuilds the room and partition lists from the project. The help command opens the help page of
 * the current tab, and the action command closes the wizard by setting DialogResult to true.
 */
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Models;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using CommandHandler = DORRIBEX.Shared.WPF.Models.CommandHandler;
namespace DORRIBEX.Shared.WPF.ViewModels.Wizard
{
    public class ProjectSetupWizardViewModel : BaseViewModel
    {
        private readonly IMvxMessenger _messenger;
        private readonly IBaProjectService _projectService;
        private readonly IProgramSettings _programSettings;
        private readonly IHelpService _helpService;
        private ICommand _clickHelpCommand;
        private ProjectSetupNameViewModel _projectSetupNameViewModel;
        private ProjectSetupRoomsViewModel _projectSetupRoomsViewModel;
        private ProjectSetupPartitionsViewModel _projectSetupPartitionsViewModel;
        private ProjectSetupSetupViewModel _projectSetupSetupViewModel;
        private readonly IProject _project;

        private ObservableCollection<string> _tabTasks = new MvxObservableCollection<string>();
        public ObservableCollection<string> TabTasks
        {
            get => _tabTasks;
            set => SetProperty(ref _tabTasks, value);
        }

        private string _selectedTabTask = null;
        /// <summary>
        /// Tabs are told apart by comparing the selected text with this["..."], so those texts must
        /// differ from each other. The tab's refresh runs before the new value is stored.
        /// </summary>
        public string SelectedTabTask
        {
            get => _selectedTabTask;
            set
            {
                if (value == this["Rooms"])
                {
                    ProjectSetupRoomsViewModel.SetupRoomsViewModel.RefreshTable();
                    // The cast through object compiles whatever MyView's static type is, but at
                    // run time MyView must be a Window or the cast throws.
                    ProjectSetupRoomsViewModel.ParentWindow = (Window)(object)MyView;
                }
                else if(value == this["Partitions"])
                {
                    ProjectSetupPartitionsViewModel.SetupPartitionViewModel.RefreshTable();
                    ProjectSetupPartitionsViewModel.ParentWindow = (Window)(object)MyView;
                }
                else if (value == this["Setup"])
                {
                    ProjectSetupSetupViewModel.ParentWindow = (Window)(object)MyView;
                    ProjectSetupSetupViewModel.SetSelectedMeasurementOrder(false, true);
                }

                SetProperty(ref _selectedTabTask, value);
            }
        }

        public ICommand ClickHelpCommand => _clickHelpCommand ?? (_clickHelpCommand = new CommandHandler(() =>
        {
            // Any selection that is not Name, Rooms or Partitions, null included, opens the Setup
            // help page.
            if (SelectedTabTask == this["Name"])
                _helpService.ShowHelp(HelpIdEnums.BAP_createproject_name);
            else if (SelectedTabTask == this["Rooms"])
                _helpService.ShowHelp(HelpIdEnums.BAP_createproject_rooms);
            else if (SelectedTabTask == this["Partitions"])
                _helpService.ShowHelp(HelpIdEnums.BAP_createproject_partitions);
            else
                _helpService.ShowHelp(HelpIdEnums.BAP_createproject_setup);
        }, true));
        public ProjectSetupNameViewModel ProjectSetupNameViewModel => _projectSetupNameViewModel;
        public ProjectSetupRoomsViewModel ProjectSetupRoomsViewModel => _projectSetupRoomsViewModel;
        public ProjectSetupPartitionsViewModel ProjectSetupPartitionsViewModel => _projectSetupPartitionsViewModel;
        public ProjectSetupSetupViewModel ProjectSetupSetupViewModel => _projectSetupSetupViewModel;
        private string _localizableString;
        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }
        public string ProjectName
        {
            // Both the name and the image are kept only in the name child view model, which must
            // exist before these setters run.
            get => ProjectSetupNameViewModel.ProjectName;
            set => ProjectSetupNameViewModel.ProjectName = value;
        }
        public string ProjectImage
        {
            get => ProjectSetupNameViewModel.ImageFile;
            set => ProjectSetupNameViewModel.ImageFile = value;
        }
        private bool? _dialogResult;
        public bool? DialogResult
        {
            get => _dialogResult;
            set => SetProperty(ref _dialogResult, value);
        }
        private ICommand _clickActionCommand;
        public ICommand ClickActionCommand
        {
            get
            {
                return _clickActionCommand ?? (_clickActionCommand = new MvxCommand(() =>
                {
                    // The wizard is closed only through DialogResult. This command never sets it
                    // to false.
                    DialogResult = true;
                }));
            }
        }
        public ProjectSetupWizardViewModel(IMvxTextProvider textProvider, IMvxMessenger messenger, IBaProjectService projectService, IProgramSettings programSettings, IHelpService helpService) 
            : base(textProvider)
        {
            _messenger = messenger;
            // The handler is subscribed with a strong reference, so the messenger keeps this view
            // model reachable while the subscription lasts.
            _messenger?.Subscribe<ParameterChangedMessage>(OnParameterChanged, MvxReference.Strong);//Callback

            _projectService = projectService;
            _programSettings = programSettings;
            _project = _projectService.CurrentProject;
            _projectSetupNameViewModel = new ProjectSetupNameViewModel(textProvider);
            // A project still named with the "Untitled" text shows an empty name field, so the
            // user starts with a blank name.
            ProjectName = _project.Name == GetText("Untitled") ? string.Empty : _project.Name;
            // The image path is built from the settings file's folder, the GetSlmPath result for
            // the creation time, and the stored image name. It is empty when the project has no
            // image.
            ProjectImage = string.IsNullOrEmpty(_project.OriginalProjectImage) ? string.Empty : Path.Combine(Path.GetDirectoryName(_project.SettingsFile),Project.GetSlmPath(_project.CreationTime), _project.OriginalProjectImage);

            _projectSetupRoomsViewModel = new ProjectSetupRoomsViewModel(textProvider, _projectService, _messenger, programSettings);
            _projectSetupPartitionsViewModel = new ProjectSetupPartitionsViewModel(textProvider, _projectService, messenger, _programSettings);
            _projectSetupPartitionsViewModel.SetupPartitionViewModel.Partitions.Clear();
            // Partitions with the RoomBackgroundNoiseLeq or RoomBackgroundNoiseRasti test type are
            // left out here and in OnParameterChanged, so the wizard never lists them.
            _projectSetupPartitionsViewModel.SetupPartitionViewModel.Partitions.AddRange(_project.Partitions.Where(p => p.TestType != SuppTask.RoomBackgroundNoiseLeq && p.TestType != SuppTask.RoomBackgroundNoiseRasti).ToList());
            // Rooms are added without clearing first, so this relies on the list being empty when
            // the child view model is created.
            _projectSetupPartitionsViewModel.SetupPartitionViewModel.Rooms.AddRange(_project.Rooms.ToList());

            _projectSetupPartitionsViewModel.SetupPartitionViewModel.RefreshTable();
            _projectSetupSetupViewModel = new ProjectSetupSetupViewModel(textProvider, _projectService, messenger);
            // InitializeTabTask selects the Name tab, and that branch of the setter touches no
            // child view model. _helpService is assigned after this call but is only read when
            // help is clicked.
            InitializeTabTask();
            _helpService = helpService;
        }
        private void OnParameterChanged(ParameterChangedMessage parameterChangedMessage)
        {
            var project = _projectService.CurrentProject;
            if (project != null)
            {
                // Room and partition changes are handled alike, because partitions depend on
                // rooms. Every other parameter type is ignored.
                switch(parameterChangedMessage.ParameterType)
                {
                    case ParameterChanged.RoomChanged:
                    case ParameterChanged.PartitionChanged:
                        ProjectSetupRoomsViewModel.SetupRoomsViewModel.Rooms.Clear();
                        ProjectSetupRoomsViewModel.SetupRoomsViewModel.Rooms.AddRange(project.Rooms.ToList());
                        ProjectSetupRoomsViewModel.SetupRoomsViewModel.RefreshTable();
                        ProjectSetupPartitionsViewModel.SetupPartitionViewModel.Rooms.Clear();
                        // Both tab lists are cleared and refilled from the project, then each
                        // table is refreshed to show the new contents.
                        foreach (var room in project.Rooms)
                            ProjectSetupPartitionsViewModel.SetupPartitionViewModel.Rooms.Add(room);
                        ProjectSetupPartitionsViewModel.SetupPartitionViewModel.Partitions.Clear();
                        ProjectSetupPartitionsViewModel.SetupPartitionViewModel.Partitions.AddRange(project.Partitions.Where(p => p.TestType != SuppTask.RoomBackgroundNoiseLeq && p.TestType != SuppTask.RoomBackgroundNoiseRasti).ToList());
                        ProjectSetupPartitionsViewModel.SetupPartitionViewModel.RefreshTable();
                        break;
                }
            }

        }

        private void InitializeTabTask()
        {
            // Clearing first lets the tabs be rebuilt without duplicates. Their order here is the
            // order in which they are shown.
            TabTasks.Clear();
            TabTasks.Add(this["Name"]);
            TabTasks.Add(this["Setup"]);
            TabTasks.Add(this["Rooms"]);
            TabTasks.Add(this["Partitions"]);
            SelectedTabTask = this["Name"];
        }

    }
}
