/*
 * Drives an annotation side bar with four mutually exclusive tabs (maps, gallery, voice memos and
 * notes), mapped to indexes 0 to 3. A tab's Set...Selected setter records its index and calls
 * ExpansionSelector, which clears the other three flags, expands the matching child view model,
 * collapses the rest and raises notifications for every property. ShowAnnotationMessage messages
 * switch to the tab matching the annotation type, and a change of selected measurements reapplies
 * the current index. The setters ignore false when no other flag is set, so one tab always stays
 * selected.
 */
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Services;
using System;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class CollectedAnnotationViewModel : BaseAnnotationSideBarViewModel
    {
        private readonly IProgramSettings _programSettings;
        private readonly IProjectService _projectService;
        /// <summary>
        /// 0 is Maps, 1 Gallery, 2 Voice and 3 Notes, as ExpansionSelector reads it.
        /// </summary>
        private int _selectedAnnotationIndex = 0;

        private MapsViewModel _mapsViewModel;
        private GalleryViewModel _galleryViewModel;
        private NotesViewModel _notesViewModel;
        private VoiceMemosViewModel _voiceMemosViewModel;

        /// <summary>
        /// Selected index menu item
        /// </summary>
        public int SelectedAnnotationIndex
        {
            get { return _selectedAnnotationIndex; }
            set { SetProperty(ref _selectedAnnotationIndex, value); }
        }

        private bool _setMapsSelected = false;
        /// <summary>
        /// When Value is false and others options selected is false does nothing. else set Selected idex to 0
        /// </summary>
        public bool SetMapsSelected
        {
            get { return _setMapsSelected; }
            set
            {
                // With Maps alone selected, setting this false returns here and Maps stays true;
                // false is accepted only while another flag is set.
                if (!value && !SetGallerySelected && !SetVoiceSelected && !SetNotesSelected)
                    return;

                // The new flag is stored before ExpansionSelector clears the others; that order
                // lets those clears pass their guards, since this flag is already true.
                SetProperty(ref _setMapsSelected, value);
                // A true value reapplies the expansion even when the flag was already set, because
                // the SetProperty result isn't checked.
                if (value)
                {
                    SelectedAnnotationIndex = 0;
                    ExpansionSelector(SelectedAnnotationIndex);
                }
            }
        }

        private bool _setGallerySelected = false;
        /// <summary>
        /// When Value is false and others options selected is false does nothing. else set Selected idex to 1
        /// </summary>
        public virtual bool SetGallerySelected
        {
            get { return _setGallerySelected; }
            set
            {
                if (!value && !SetMapsSelected && !SetVoiceSelected && !SetNotesSelected)
                    return;

                // Same order as for Maps: store first, then let ExpansionSelector clear the
                // others.
                SetProperty(ref _setGallerySelected, value);
                if (value)
                {
                    SelectedAnnotationIndex = 1;
                    ExpansionSelector(SelectedAnnotationIndex);
                }
            }
        }

        private bool _setVoiceSelected = false;
        /// <summary>
        /// When Value is false and others options selected is false does nothing. else set Selected idex to 2
        /// </summary>
        public virtual bool SetVoiceSelected
        {
            get { return _setVoiceSelected; }
            set
            {
                if (!value && !SetMapsSelected && !SetGallerySelected && !SetNotesSelected)
                    return;

                // Same order as for Maps: store first, then let ExpansionSelector clear the
                // others.
                SetProperty(ref _setVoiceSelected, value);
                if (value)
                {
                    SelectedAnnotationIndex = 2;
                    ExpansionSelector(SelectedAnnotationIndex);
                }
            }
        }

        private bool _setNotesSelected = false;
        /// <summary>
        /// When Value is false and others options selected is false does nothing. else set Selected idex to 3
        /// </summary>
        public virtual bool SetNotesSelected
        {
            get { return _setNotesSelected; }
            set
            {
                if (!value && !SetMapsSelected && !SetVoiceSelected && !SetGallerySelected)
                    return;

                // Same order as for Maps: store first, then let ExpansionSelector clear the
                // others.
                SetProperty(ref _setNotesSelected, value);
                if (value)
                {
                    SelectedAnnotationIndex = 3;
                    ExpansionSelector(SelectedAnnotationIndex);
                }
            }
        }

        public CollectedAnnotationViewModel(IProgramSettings programSettings, ICopyPasteService copyPasteService, IMvxMessenger mvxMessenger,
            ISaveAndLoad saveAndLoad, IProjectService projectService, IPlotService plotService, IUnattachedAnnotationService unattachedAnnotationService) : 
            base(programSettings, copyPasteService, mvxMessenger, saveAndLoad, projectService, plotService, unattachedAnnotationService)
        {
            // The field is written directly so no ExpansionSelector runs during construction; it
            // would read MapsViewModel, which is not created on demand and is still null here.
            _setMapsSelected = true;

            _projectService = projectService;
            _programSettings = programSettings;

            // Removing before adding keeps this instance's handler attached once.
            _projectService.SelectedMeasurementsChanged -= _projectService_SelectedMeasurementsChanged;
            _projectService.SelectedMeasurementsChanged += _projectService_SelectedMeasurementsChanged;

            _programSettings.LanguageChanged -= _programSettings_LanguageChanged;
            _programSettings.LanguageChanged += _programSettings_LanguageChanged;

            IsExpanded = true;
        }

        private void _projectService_SelectedMeasurementsChanged(object sender, EventArgs e)
        {
            // Reapplies the current tab's expansion states to the child view models.
            ExpansionSelector(SelectedAnnotationIndex);
        }

        protected void _programSettings_LanguageChanged(object sender, System.EventArgs e)
        {
            RaisePropertyChanged(() => LocalizableString);
        }
        /// <summary>
        /// ViewModel for Maps
        /// </summary>
        public MapsViewModel MapsViewModel
        {
            // Unlike the other three, this is not created on demand; it must be assigned before
            // ExpansionSelector runs, since every case sets its IsExpanded.
            get { return _mapsViewModel; }
            set { SetProperty(ref _mapsViewModel, value); }
        }

        /// <summary>
        /// ViewModel for Gallery
        /// </summary>
        public virtual GalleryViewModel GalleryViewModel
        {
            // Built through IoC on first read; because ExpansionSelector touches all three lazily
            // built children, the first tab switch creates them.
            get { return _galleryViewModel ??= Mvx.IoCProvider.IoCConstruct<GalleryViewModel>(); }
            set { SetProperty(ref _galleryViewModel, value); }
        }

        /// <summary>
        /// ViewModel for Notes
        /// </summary>
        public virtual NotesViewModel NotesViewModel
        {
            get { return _notesViewModel ??= Mvx.IoCProvider.IoCConstruct<NotesViewModel>(); }
            set { SetProperty(ref _notesViewModel, value); }
        }

        /// <summary>
        /// ViewModel for Voice Memos
        /// </summary>
        public virtual VoiceMemosViewModel VoiceMemosViewModel
        {
            get { return _voiceMemosViewModel ??= Mvx.IoCProvider.IoCConstruct<VoiceMemosViewModel>(); }
            set { SetProperty(ref _voiceMemosViewModel, value); }
        }

        /// <summary>
        /// Recive a ShowAnnotationMessage and Deciede wich Annotation shoud be showed
        /// </summary>
        /// <param name="message"></param>
        protected override void ShowAnnotationChanged(ShowAnnotationMessage message)
        {
            // The base call refreshes the reset-time command when the message names the selected
            // annotation.
            base.ShowAnnotationChanged(message);

            switch (message.Annotation.Item1)
            {
                case AnnotationType.Gallery:
                case AnnotationType.GalleryVideo:
                    SetGallerySelected = true;
                    break;
                case AnnotationType.Voice:
                    SetVoiceSelected = true;
                    break;
                case AnnotationType.Note:
                    SetNotesSelected = true;
                    break;
                // Other types keep the current tab; no message type selects Maps.
                default:
                    break;
            }
            // The panel is expanded for every message, even when the tab doesn't change.
            this.IsExpanded = true;
        }

        /// <summary>
        /// Receives the selectedIndex from the menu and call ViewModel.ExpansionSelector for the selected ViewModels
        /// </summary>
        /// <param name="selectedIndex"></param>
        public void ExpansionSelector(int selectedIndex)
        {
            switch (selectedIndex)
            {
                case 0: //Maps
                    // Clearing with false never re-enters ExpansionSelector, because the setters
                    // call it only for true.
                    SetGallerySelected = false;
                    SetVoiceSelected = false;
                    SetNotesSelected = false;

                    this.MapsViewModel.IsExpanded = true;
                    this.GalleryViewModel.IsExpanded = false;
                    this.VoiceMemosViewModel.IsExpanded = false;
                    this.NotesViewModel.IsExpanded = false;

                    break;
                case 1: //Gallery
                    SetMapsSelected = false;
                    SetVoiceSelected = false;
                    SetNotesSelected = false;

                    this.GalleryViewModel.IsExpanded = true;
                    this.VoiceMemosViewModel.IsExpanded = false;
                    this.NotesViewModel.IsExpanded = false;
                    this.MapsViewModel.IsExpanded = false;

                    break;
                case 2: //Voice
                    SetMapsSelected = false;
                    SetGallerySelected = false;
                    SetNotesSelected = false;

                    this.GalleryViewModel.IsExpanded = false;
                    this.VoiceMemosViewModel.IsExpanded = true;
                    this.NotesViewModel.IsExpanded = false;
                    this.MapsViewModel.IsExpanded = false;

                    break;
                case 3: //Notes
                    SetMapsSelected = false;
                    SetGallerySelected = false;
                    SetVoiceSelected = false;

                    this.GalleryViewModel.IsExpanded = false;
                    this.VoiceMemosViewModel.IsExpanded = false;
                    this.NotesViewModel.IsExpanded = true;
                    this.MapsViewModel.IsExpanded = false;
                    break;
                default:
                    // Indices outside 0 to 3 expand Maps as case 0 does, but neither set
                    // SetMapsSelected nor change SelectedAnnotationIndex.
                    SetGallerySelected = false;
                    SetVoiceSelected = false;
                    SetNotesSelected = false;

                    this.GalleryViewModel.IsExpanded = false;
                    this.VoiceMemosViewModel.IsExpanded = false;
                    this.NotesViewModel.IsExpanded = false;
                    this.MapsViewModel.IsExpanded = true;

                    break;
            }

            // Refreshes bindings of all four flags and the index after the individual setters have
            // run.
            RaiseAllPropertiesChanged();
        }
    }
}
