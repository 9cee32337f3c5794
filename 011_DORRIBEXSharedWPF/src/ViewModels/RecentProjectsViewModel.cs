/*
 * Shows the project service's recent-project paths as a bindable list, and turns user actions into
 * service calls or messenger messages. Initialize rebuilds the list from scratch when the view
 * model is built, whenever the service reports a change to its RecentProjects property, and after
 * the list is cleared. Each rebuild swaps in a new collection and raises change notification so
 * bindings pick it up. Opening a project is not done here: the path is published as an Open
 * command message for any subscriber that handles it.
 */
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using MvvmCross;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Services;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Input;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class RecentProjectsViewModel : ViewModelBase
    {
        #region fields

        private readonly IProjectService _projectService;
        private readonly IMvxMessenger _messenger;
        private string _localizableString;

        #endregion fields

        #region Commands 
        public MvxCommand<string> OpenCommand { get; }
        public MvxCommand ClearListCommand { get; }
        #endregion Commands

        #region Collections

        public MvxObservableCollection<ProjectItem> RecentProjects { get; private set; }

        #endregion Colletions

        #region properties

        public MvxCommand BrowseCommand { get; set; }

        public string SelectedProject { get; set; }

        #endregion properties

        #region constructors

        public RecentProjectsViewModel(IMvxMessenger messenger, IProjectService projectService)
        {
            OpenCommand = new MvxCommand<string>(Open);
            ClearListCommand = new MvxCommand(ClearList);

            _projectService = projectService;
            // The handler is attached before the first Initialize, so later list changes in the
            // service lead to a rebuild here.
            _projectService.PropertyChanged += ProjectServicePropertyChanged;
            _messenger = messenger;
            Initialize();

            // Settings come from the IoC container rather than the constructor, and a language
            // change only re-raises LocalizableString so bound text refreshes.
            var settings = Mvx.IoCProvider.Resolve<IProgramSettings>();
            settings.LanguageChanged += (s, e) => RaisePropertyChanged(nameof(LocalizableString));
        }

        #endregion constructors

        #region eventhandling

        private void ProjectServicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IProjectService.RecentProjects))
            {
                Initialize();
            }
        }

        #endregion eventhandling

        #region private methods

        private void Initialize()
        {
            var projectList = _projectService.RecentProjects;
            var projectItemList = new List<ProjectItem>();

            foreach (var projectPath in projectList)
            {
                // Example: "x\\a.enp" has extension ".enp" and maps to EasyNet, while "x\\a.enr"
                // or a path with no extension maps to EasyReport. The comparison is
                // case-sensitive, so ".ENP" also maps to EasyReport.
                var projectItem = new ProjectItem(projectPath, Path.GetExtension(projectPath) == ".enp" ? BkApplication.EasyNet : BkApplication.EasyReport);

                projectItemList.Add(projectItem);
            }

            // A new collection replaces the old one instead of being edited in place, so the
            // notification below is what makes bound views show the new list.
            RecentProjects = new MvxObservableCollection<ProjectItem>(projectItemList);
            RaisePropertyChanged(nameof(RecentProjects));
        }

        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }
        
        #region commands

        /// <summary>
        /// The sender passed to the message is a fresh object, not this view model.
        /// </summary>
        private void Open(string filePath) =>
            _messenger.Publish(new CommandMessage(new object(), ApplicationCommands.Open, filePath));

        private void ClearList()
        {
            _projectService.ClearRecentList();
            // Called directly so the shown list empties after clearing without depending on a
            // change notification from the service.
            Initialize();
        }

        #endregion commands

        #endregion private methods
    }
}
