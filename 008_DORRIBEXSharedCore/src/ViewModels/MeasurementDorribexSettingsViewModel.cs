/*
 * Backs a measurement settings screen that lists two entries, each opening a configuration group
 * page through navigation. Prepare builds the entries from the first and last subgroups of the
 * first top-level configuration group. EditValueAsync runs an entry's GetValue, which navigates
 * and awaits the page's result, then applies a non-null result and rebuilds the list.
 * Independently, configuration-changed events whose node path mentions AudioRecording copy quality
 * flags into the project app setup and upload the project. The constructor subscribes to these
 * events and ViewDestroy unsubscribes when the view is finishing.
 */
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using MvvmCross.Plugin.Messenger;
using MvvmCross.Navigation;
using DORRIBEX.Shared.Core.Ba.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using DORRIBEX.Shared.Core.Models;
using PRIROLOR.Platform.Communication.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class MeasurementDorribexSettingsViewModel : BaseViewModel
    {
        #region Fields
        readonly IBaProjectService _projectService;
        readonly IMvxNavigationService _navigationService;
        readonly IWebXiService _webXiService;
        ProjectAppSetup AppSetup;

        /// <summary>
        /// Holds the two groups the entries open. The entry lambdas read this field when invoked,
        /// not when built, so each rebuild changes which groups they navigate to.
        /// </summary>
        List<DORRIBEXConfigurationGroup> dorriBexConfigurationGroups;

        #endregion

        #region Commands

        IMvxAsyncCommand<TextValue> _EditValueCommand;
        public IMvxAsyncCommand<TextValue> EditValueCommand
        {
            // Creates the command on first access and returns that same instance afterwards.
            get { return _EditValueCommand ?? (_EditValueCommand = new MvxAsyncCommand<TextValue>(EditValueAsync)); }
        }

        #endregion

        bool _isEditing;
        public bool IsEditing { get => _isEditing; set => SetProperty(ref _isEditing, value); }

        /// <summary>
        /// Starts empty so that bindings made before Prepare see an empty collection.
        /// </summary>
        public MvxObservableCollection<TextValue> TextValues { get; private set; } = new();

        //Constructore
        public MeasurementDorribexSettingsViewModel(IMvxTextProvider textProvider, IBaProjectService projectService,
            IMvxNavigationService navigationService, IWebXiService webXiService) : base(textProvider)
        {
            _projectService = projectService;
            _navigationService = navigationService;
            _webXiService = webXiService;

            // Removing before adding keeps this instance subscribed at most once.
            _webXiService.OnConfigurationChanged -= _webXiService_OnConfigurationChanged;
            _webXiService.OnConfigurationChanged += _webXiService_OnConfigurationChanged;

            //Assings the Title
            Name = this["MeasurementSettings"];
        }

        void _webXiService_OnConfigurationChanged(object sender, NodeEventArgs e)
        {
            var node = e.Node;
            // Only AudioRecording nodes are handled; changes to any other path are ignored.
            if (node.Path.Contains("AudioRecording"))
            {
                DORRIBEXConfigurationItem item = _webXiService.DORRIBEXConfiguration.FindItems(node.Path).FirstOrDefault();
                // Item values become booleans through Convert.ToBoolean, so a value of "True"
                // stores true under ListenQuality or AnalysisQuality.
                if (item.Name.Contains("AudioRecordingListenQuality"))
                    _projectService.UpdateAppSetup("ListenQuality", Convert.ToBoolean(item.Value));
                else if (item.Name.Contains("AudioRecordingAnalysisQuality"))
                    _projectService.UpdateAppSetup("AnalysisQuality", Convert.ToBoolean(item.Value));

                // The upload runs for every AudioRecording change, including items whose name
                // matches neither quality setting.
                _projectService.UploadProjectToSlm(_projectService.CurrentProject);

            }


        }

        #region LifeMembers

        /// <summary>
        /// called by the framework before Initialize and Start
        /// Use to set up things that require parameters from the view framework!
        /// </summary>
        public override void Prepare()
        {
            InitializeList();
        }

        /// <summary>
        /// called by the framework when the view is destroyed
        /// </summary>
        public override void ViewDestroy(bool viewFinishing = true)
        {
            // The handler is kept when the view is torn down without finishing, so updates
            // continue while the view model lives.
            if (viewFinishing)
                _webXiService.OnConfigurationChanged -= _webXiService_OnConfigurationChanged;
            base.ViewDestroy(viewFinishing);
        }
        #endregion

        /// <summary>
        /// Creates the initial lists of configuration groups and entries
        /// which by default are binded in the view
        /// </summary>
        private void InitializeList()
        {
            // Falls back to the default app setup when no project is open.
            AppSetup = _projectService.CurrentProject?.AppSetup ?? _projectService.DefaultProjectAppSetup;

            dorriBexConfigurationGroups = new List<DORRIBEXConfigurationGroup>();
            // With subgroups [A, B, C], the list holds A and C; B gets no entry. If there is only
            // one subgroup, both entries open the same group.
            var g = _webXiService.DORRIBEXConfiguration.Groups.FirstOrDefault();
            dorriBexConfigurationGroups.Add(g.Groups.FirstOrDefault());
            dorriBexConfigurationGroups.Add(g.Groups.LastOrDefault());

            MvxObservableCollection<TextValue> textValues = new MvxObservableCollection<TextValue>()
            {
                new TextValue()
                {
                    Name = this["Input"],
                    Value = "",
                    ValueType = typeof(string),
                    SetValue = (value) => { },
                    GetValue = async (TextValue value) =>
                    {
                    var group = dorriBexConfigurationGroups.FirstOrDefault();
                    // The group is located by its name, and the value the group page returns on
                    // closing becomes this GetValue's result.
                    return await _navigationService.Navigate<DORRIBEXConfigurationGroup,DORRIBEXConfigurationGroupPrepareData>(new DORRIBEXConfigurationGroupPrepareData() { Name = group.GroupName });
                    }
                },

                new TextValue()
                {
                    Name = this["AudioRecording"],
                    Value = "",
                    ValueType = typeof(string),
                    SetValue = (value) => { },
                    GetValue = async (TextValue value) =>
                    {
                        var group = dorriBexConfigurationGroups.LastOrDefault();
                        return await _navigationService.Navigate<DORRIBEXConfigurationGroup,DORRIBEXConfigurationGroupPrepareData>(new DORRIBEXConfigurationGroupPrepareData() { Name = group.GroupName });
                    }
                },
            };


            // TextValues has no change notification of its own, so the new collection is announced
            // explicitly.
            TextValues = textValues;
            RaisePropertyChanged(nameof(TextValues));
        }


        private async Task EditValueAsync(TextValue value)
        {
            // A null result leaves the entry and the list unchanged.
            var result = await value.GetValue(value).ConfigureAwait(false);
            if (result == null)
                return;

            value.SetValue(result);
            // Rebuilding re-reads the configuration groups and the app setup after the edit.
            InitializeList();

        }
    }
}
