/*
 * Shows and edits the post-processing parameters of the current project. The constructor replaces
 * a static collection with copies of the project's stored settings; the instance property and the
 * static accessor both return that collection, which PostProcessingDetailsViewModel reads and
 * updates. Adding and editing both navigate to the details view, deleting removes the item
 * directly, and leaving the view uploads the list when the project service is a BaProjectService.
 */
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.Core.EnviroNoise.ViewModels;
using System.Collections.Generic;
using System.Linq;

namespace DORRIBEX.Shared.Core.Ba.ViewModels
{
    public class PostProcessingViewModel : BaseViewModel
    {
        /// <summary>
        /// The uncertainty situations of the setting ProgramSettings.Situation stores by index
        /// (the menu lists situations A, B and C in this order).
        /// </summary>
        public enum Situations
        {
            Laboratory,
            Element,
            Field
        }

        /// <summary>
        /// Static so the details view model can reach the list without a reference to this
        /// instance; every getter reads the field, so all callers see the collection most recently
        /// assigned.
        /// </summary>
        private static MvxObservableCollection<PostProcessingParameter> _postProcessingParameters = new MvxObservableCollection<PostProcessingParameter>();

        public MvxObservableCollection<PostProcessingParameter> PostProcessingParameters
        {
            get { return _postProcessingParameters; }
        }

        public static IList<PostProcessingParameter> PostProcessingParametersStatic
        {
            get
            {
                return _postProcessingParameters;
            }
        }

        private readonly IProjectService _projectService;

        private readonly IMvxNavigationService _navigationService;

        public PostProcessingViewModel(IMvxTextProvider textProvider, IProjectService projectService,
            IMvxNavigationService navigationService) : base(textProvider)
        {
            _projectService = projectService;
            _navigationService = navigationService;
            Name = textProvider?.GetText(Constants.PostProcessingSetupLocalisationGroup, "", "PostProcessing");
            // A new collection replaces the old one for each new instance, so items from earlier
            // instances are dropped.
            _postProcessingParameters = new MvxObservableCollection<PostProcessingParameter>();

            // Items are copied into new PostProcessingParameter objects, so edits here do not
            // change the project's stored objects until the list is uploaded.
            var source = projectService.CurrentProject.ReadPostProcessingParametersSettings();
            foreach (var item in source)
            {
                PostProcessingParameters.Add(new PostProcessingParameter
                {
                    PostProcessingParameterType = item.PostProcessingParameterType,
                    ParameterName = item.ParameterName,
                    ParameterInternalName = item.ParameterInternalName,
                    Time = item.Time,
                    DifferenceParameterName = item.DifferenceParameterName,
                    DifferenceParameterInternalName = item.DifferenceParameterInternalName
                });
            }
        }

        public override void ViewDisappeared()
        {
            // Only a BaProjectService saves the list; with any other project service, edits are
            // not persisted when the view disappears.
            if (_projectService is Ba.Services.BaProjectService projectService)
                projectService.SetAndUploadCurrentProjectPostProcessingParameters(PostProcessingParameters.ToList());
            base.ViewDisappeared();
        }

        private MvxCommand _addCommand;
        public MvxCommand AddCommand
        {
            get
            {
                return _addCommand ?? (_addCommand = new MvxCommand(Add));
            }
        }

        private MvxCommand<PostProcessingParameter> _navigateToSelectTypeCommand;

        public IMvxCommand NavigateToSelectTypeCommand
        {
            get
            {
                return _navigateToSelectTypeCommand ?? (_navigateToSelectTypeCommand = new MvxCommand<PostProcessingParameter>(item => { NavigateToSelectType(item); }));
            }
        }

        private MvxCommand<PostProcessingParameter> _deleteCommand;

        public IMvxCommand DeleteCommand
        {
            get
            {
                return _deleteCommand ?? (_deleteCommand = new MvxCommand<PostProcessingParameter>(item =>
                {
                    PostProcessingParameters?.Remove(item);
                }));
            }
        }


        /// <summary>
        /// Passes the item's name as the details title and its ID, which Initialize uses to find
        /// the entry to copy.
        /// </summary>
        private void NavigateToSelectType(PostProcessingParameter item)
        {
            _navigationService.Navigate<PostProcessingDetailsViewModel, PostProcessingDetailsViewModelPrepareData>(
                    new PostProcessingDetailsViewModelPrepareData() { ParameterName = item.Name, Id = item.ID }
                );
        }

        /// <summary>
        /// Uses an empty Id; Initialize builds a default parameter when no list entry has that ID.
        /// </summary>
        private void Add()
        {
            var addParameterName = TextProvider.GetText(Constants.PostProcessingSetupLocalisationGroup, "", "AddParameter");
            _navigationService.Navigate<PostProcessingDetailsViewModel, PostProcessingDetailsViewModelPrepareData>(
                    new PostProcessingDetailsViewModelPrepareData() { ParameterName = addParameterName, Id = string.Empty}
                );
        }
    }
}
