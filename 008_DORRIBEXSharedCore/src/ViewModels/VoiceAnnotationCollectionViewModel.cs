/*
 * Lists the voice annotations stored in one folder, newest first, and lets the user delete them
 * after a confirmation. Init parses the folder id. Each time the view appears, the annotations are
 * reloaded from the annotation service, filtered to the voice type, sorted by time descending, and
 * wrapped in VoiceAnnotationViewModel rows. A deletion goes through an action sheet whose
 * destructive button removes the annotation through the service, drops it from the cached list and
 * rebuilds the rows. While the view is shown, a shared flag marks a modal view as visible.
 */
using Acr.UserDialogs;
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.IO;
using System;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class VoiceAnnotationCollectionViewModel : BaseViewModel
    {
        private readonly IBKUserDialogs _dialogs;
        private readonly IAudioPlayerService _audioPlayerService;
        private readonly IMultiWebXiService _webxiService;
        private readonly IUiAccessibilityService _uiaccessibilityService;
        private IAnnotationService _annotationService;
        /// <summary>
        /// Set only by Init, and Guid.Empty if Init has not run.
        /// </summary>
        private Guid _folderId;
        /// <summary>
        /// The filtered and sorted cache that the row collection is rebuilt from, so a deletion
        /// must update this list before calling UpdateVoiceAnnotations.
        /// </summary>
        private List<Models.Annotation> _voiceAnnotations;

        public ObservableCollection<VoiceAnnotationViewModel> VoiceAnnotations { get; set; } = new();

        public VoiceAnnotationCollectionViewModel(IBKUserDialogs dialogs,
            IAudioPlayerService audioPlayerService,
            IMvxTextProvider textProvider,
            IAnnotationService annotService,
            IMultiWebXiService webxiService,
            IUiAccessibilityService uiaccessibilityService) : base(textProvider)
        {
            _dialogs = dialogs;
            _audioPlayerService = audioPlayerService;
            _annotationService = annotService;
            _webxiService = webxiService;
            _uiaccessibilityService = uiaccessibilityService;
        }

        /// <summary>
        /// Throws InvalidCastException for any string that is not a GUID, including null or empty.
        /// </summary>
        public void Init(string folderId)
        {
            var successful = Guid.TryParse(folderId, out _folderId);
            if (!successful)
                throw new System.InvalidCastException("String is not guid");
        }

        public override void ViewAppeared()
        {
            // Set before loading and cleared in ViewDisappeared, so the flag covers the whole time
            // the view is visible.
            GeneralHelper.ModalViewBeingShown = true;

            LoadAnnotations();

            base.ViewAppeared();
        }

        private void LoadAnnotations()
        {
            // Reloaded on every appearance. For example, a folder with three annotations, two of
            // them voice, yields two rows with the latest time first.
            _voiceAnnotations = _annotationService.LoadAnnotationsNew(_folderId).Where(a => a.Type == AnnotationType.Voice).OrderByDescending(e => e.Time).ToList();
            UpdateVoiceAnnotations();
        }

        public override void ViewDisappeared()
        {
            GeneralHelper.ModalViewBeingShown = false;
            base.ViewDisappeared();
        }

        #region Commands
        private MvxCommand<Annotation> _deleteVoiceAnnotationCommand;
        public ICommand DeleteVoiceAnnotationCommand => _deleteVoiceAnnotationCommand ??= new MvxCommand<Annotation>(DoDeleteVoiceAnnotationCommand);

        private void DoDeleteVoiceAnnotationCommand(Annotation voiceAnnotation) => ShowVoiceAnnotationDeletePrompt(voiceAnnotation);
        #endregion Commands

        private void ShowVoiceAnnotationDeletePrompt(Annotation voiceAnnotation)
        {
            string message = GetText("DeleteVoiceAnnotationMessage");
            ActionSheetConfig sheetConfig = new ActionSheetConfig()
                .SetTitle(message)
                .SetCancel(GetText("Cancel"))
                .SetDestructive(GetText("Delete"), () => DeleteVoiceAnnotation(voiceAnnotation));
            // The dialog task is discarded. Deletion runs only from the destructive callback, so
            // Cancel changes nothing.
            _ = _dialogs.ActionSheet(sheetConfig);
        }

        private void DeleteVoiceAnnotation(Annotation voiceAnnotation)
        {
            try
            {
                Annotation annotation = voiceAnnotation;
                // Passes Guid.Empty and the file name without its extension, e.g. a value ending
                // in "clip.wav" passes "clip".
                _annotationService.RemoveAnnotation(annotation.ParentId, Guid.Empty, Path.GetFileNameWithoutExtension(annotation.Value));
                // The annotation is removed from the cache instead of reloading from the service.
                // If the service call above throws, the cache and rows stay as they were.
                _ = _voiceAnnotations.Remove(voiceAnnotation);
                UpdateVoiceAnnotations();
            }
            catch (Exception e)
            {
                Mvx.IoCProvider.Resolve<ILogger>().LogError($"VoiceAnnotationViewModel: DeleteVoiceAnnotation failed with error: {e}");
            }
        }

        public string VoiceAnnotationsText => GetText("VoiceAnnotations");

        /// <summary>
        /// Requires LoadAnnotations to have run first, because _voiceAnnotations is unset before
        /// that. It clears and refills the observable collection, then updates VoiceCount for
        /// bindings.
        /// </summary>
        public void UpdateVoiceAnnotations()
        {
            VoiceAnnotations.Clear();
            foreach(var annotation in _voiceAnnotations)
            VoiceAnnotations.Add(new VoiceAnnotationViewModel(annotation, _audioPlayerService, _webxiService, _uiaccessibilityService, TextProvider));
            VoiceCount = VoiceAnnotations.Count;
        }

        private int _voiceCount;
        public int VoiceCount
        {
            get { return _voiceCount; }
            set { SetProperty(ref _voiceCount, value); }
        }
    }
}
