/*
 * Keeps the voice-memo side bar list in step with the project. ReloadAnnotations rebuilds the list
 * from the voice annotations of each selected measurement, then adds unattached voice annotations
 * whose files exist, numbering all entries consecutively and restoring the previous selection.
 * Measurement-selection changes, added annotations and unattached-collection changes all lead to
 * that rebuild, while a removal drops one entry and renumbers the rest. The selected memo and the
 * expanded state together decide which path is passed to AnnotationSelected and
 * AnnotationDeselected. Each entry's IsPlaying flag drives a lazily resolved audio player, and the
 * player's stopped state flows back to clear that flag.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Input;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class VoiceMemosViewModel : BaseAnnotationSideBarViewModel
    {
        private readonly IHelpService _helpService;
        private readonly IUnattachedAnnotationService _unattachedAnnotationService;

        private ObservableCollection<VoiceMemoListEntry> _voiceMemos;
        private VoiceMemoListEntry _selectedMemo;
        protected readonly IMvxTextProvider _textProvider;
        private ICommand _clickHelpCommand;
        /// <summary>
        /// Resolved on the first IsPlaying change and reused after that; its StateChanged handler
        /// is attached only once.
        /// </summary>
        private IAudioPlayerService _audioPlayer;

        public ObservableCollection<VoiceMemoListEntry> VoiceMemos
        {
            get { return _voiceMemos; }
            set
            {
                SetProperty(ref _voiceMemos, value);
                // Replacing the collection can change the count, so AnyVoiceMemos is raised too;
                // code that edits the list in place raises it by hand.
                RaisePropertyChanged(() => AnyVoiceMemos);
            }
        }

        public VoiceMemoListEntry SelectedMemo
        {
            get { return _selectedMemo; }
            set
            {
                // The old memo is deselected first. The new one is highlighted only while the
                // panel is expanded, and the IsExpanded setter catches up when the panel opens.
                AnnotationDeselected(_selectedMemo?.FilePath);
                if (IsExpanded)
                {
                    AnnotationSelected(value?.FilePath);
                }
                SetProperty(ref _selectedMemo, value);
            }
        }

        public bool AnyVoiceMemos
        {
            get { return VoiceMemos != null && VoiceMemos.Count != 0; }
        }

        public override bool IsExpanded
        {
            get { return base.IsExpanded; }
            set
            {
                base.IsExpanded = value;
                // Expanding highlights the current memo and collapsing removes the highlight, so
                // the highlight follows the panel's visibility.
                if (value)
                    AnnotationSelected(SelectedMemo?.FilePath);
                else
                    AnnotationDeselected(SelectedMemo?.FilePath);
            }
        }

        public VoiceMemosViewModel(IProjectService projectService, IProgramSettings programSettings, ICopyPasteService copyPasteService, IMvxMessenger mvxMessenger, IMvxTextProvider textProvider, ISaveAndLoad saveAndLoad, IHelpService helpService, IUnattachedAnnotationService unattachedAnnotationService, IPlotService plotService)
            : base(programSettings, copyPasteService, mvxMessenger, saveAndLoad, projectService, plotService, unattachedAnnotationService)
        {
            // Created before any handler is attached, so the handlers below find a list to work
            // on.
            VoiceMemos = new ObservableCollection<VoiceMemoListEntry>();
            _textProvider = textProvider;
            if (projectService != null)
                projectService.SelectedMeasurementsChanged += ProjectService_SelectedMeasurementsChanged;
            _helpService = helpService;
            _unattachedAnnotationService = unattachedAnnotationService;
            if(_unattachedAnnotationService != null)
                _unattachedAnnotationService.CollectionChanged += UnattachedAnnotationServiceCollectionChanged;
        }

        private void UnattachedAnnotationServiceCollectionChanged(object sender, EventArgs e)
        {
            // Ignores changes while no project is open or the project is inactive; the rebuild is
            // run on the main thread because it replaces the bound collection.
            if (ProjectService.CurrentProject != null && ProjectService.CurrentProject.Active)
                InvokeOnMainThread(() => ReloadAnnotations(sender, e));            
        }
        #region Overrides
        protected override void ShowAnnotationChanged(ShowAnnotationMessage message)
        {
            base.ShowAnnotationChanged(message);
            var (type, file) = message.Annotation;
            if (type != AnnotationType.Voice)
                return;
            IsExpanded = true;
            // Sets IsSelected on entries whose path equals the shown file and clears it on all
            // others.
            VoiceMemos.ToList().ForEach(x => { x.IsSelected = x.FilePath.Equals(file); });
            if (message.Doubleclicked)
            {
                // A double-click rewinds the selected memo and sets IsPlaying, which is how
                // Memo_PropertyChanged starts it from position 0.
                var item = VoiceMemos.FirstOrDefault(x => x.IsSelected);
                if (item != null)
                {
                    item.PositionInSeconds = 0;
                    item.IsPlaying = true;
                }
            }
        }

        protected virtual void ProjectService_SelectedMeasurementsChanged(object sender, EventArgs e)
        {
            ReloadAnnotations(sender, e);
        }

        protected void ValidateAnnotations()
        {
            // Numbers follow list order; after the second of three memos is removed, the remaining
            // two become 1 and 2.
            for (int i = 0; i < VoiceMemos.Count; i++)
            {
                VoiceMemos[i].CommentaryNumber = i + 1;
            }            
        }

        public void ReleaseResources()
        {
            foreach (var entry in VoiceMemos)
            {
                // Clearing IsPlaying lets Memo_PropertyChanged stop the player if this entry owns
                // it, before the entry leaves the list.
                entry.IsPlaying = false;
                entry.FilePath = null;
            }
            VoiceMemos.Clear();
            RaisePropertyChanged(() => AnyVoiceMemos);
        }

        protected override void AddedAnnotations(object sender, AnnotationType e)
        {
            // Any added annotation type leads to a full rebuild, unlike removals, which drop a
            // single entry.
            ReloadAnnotations(sender, null);
        }

        protected override void RemovedAnnotations(object sender, (AnnotationType type, string file) e)
        {
            base.RemovedAnnotations(sender, e);
            // The base handling runs for every type; only voice removals touch this list.
            if (e.type != AnnotationType.Voice)
                return;       
            var memo = VoiceMemos.FirstOrDefault(n => n.FilePath == e.file);
            if (memo != null)
            {
                InvokeOnMainThread(() => VoiceMemos.Remove(memo));
                ValidateAnnotations();
                RaisePropertyChanged(() => AnyVoiceMemos);
            }
        }

        protected override void VisualizeAnnotationCutted(object sender, object e)
        {
            // At most one memo in the list ends up marked as cut; an argument that is not a memo
            // only clears the marks.
            foreach (VoiceMemoListEntry mem in VoiceMemos)
                mem.IsCut = false;
            if(e is not VoiceMemoListEntry sel)
                return;
            sel.IsCut = true;        
        }

        protected override void ReloadAnnotations(object sender, EventArgs e)
        {
            base.ReloadAnnotations(sender, e);
            // Captured before ReleaseResources, which sets each old entry's FilePath to null.
            string previouslySelectedPath = SelectedMemo?.FilePath;
            var newMemos = new ObservableCollection<VoiceMemoListEntry>();
            // One counter runs across all measurements and then the unattached memos: two memos on
            // the first measurement get 1 and 2, one on the next gets 3, and one unattached memo
            // gets 4.
            int voiceCtrNum = 1;

            string additionalInformation = string.Empty;
            // foreach meas, add attached memos for this measurement
            foreach (var selectedMeasurement in ProjectService.SelectedMeasurements.ToList())
            {
                // The abbreviation text followed by a two-digit number, so measurement 5 ends in
                // 05.
                additionalInformation = $"{_textProvider.GetText("", "", "MeasurementAbbreviation")}{selectedMeasurement.MeasurementNumber:00}";

                // ProfileTime is kept only when it differs from the creation time; otherwise
                // DateTime.MinValue is stored.
                selectedMeasurement.AnnotationsMetadata
                    .Where(x => x.Type == AnnotationType.Voice)
                    .Select(x => new VoiceMemoListEntry
                    {
                        FilePath = x.File,
                        MeasurementNumber = selectedMeasurement.MeasurementNumber,
                        CommentaryNumber = voiceCtrNum++,
                        CommentaryPrefix = _textProvider.GetText("", "", "Voice"),
                        AdditionalInformation = additionalInformation,
                        CreationDate = x.Time,
                        ProfileTime = x.Time != x.ProfileTime ? x.ProfileTime : DateTime.MinValue
                    }).ToList().ForEach(x => newMemos.Add(x));
            }

            // add unattached memos
            additionalInformation = _textProvider.GetText("", "", "Unattached") ?? "";
            // Unattached memos whose file is no longer on disk are left out; those kept get
            // MeasurementNumber 0.
            var unattachedAnnotationCollection = _unattachedAnnotationService.UnattachedAnnotationCollection.Where(x => x.Type == AnnotationType.Voice && File.Exists(x.File));
            unattachedAnnotationCollection.Select(x => new VoiceMemoListEntry
            {
                FilePath = x.File,
                MeasurementNumber = 0,
                CommentaryNumber = voiceCtrNum++,
                CommentaryPrefix = _textProvider.GetText("", "", "Voice"),
                AdditionalInformation = additionalInformation,
                CreationDate = x.Time,
                ProfileTime = x.Time != x.ProfileTime ? x.ProfileTime : DateTime.MinValue
            }).ToList().ForEach(x => newMemos.Add(x)); ;

            // Old entries are released only after the new list is fully built, and handlers are
            // attached before the list is published.
            ReleaseResources();
            foreach (var memo in newMemos)
                memo.PropertyChanged += Memo_PropertyChanged;
            VoiceMemos = newMemos;

            // restore value that was selected previously
            if (VoiceMemos.Count > 0)
            {
                // Falls back to the first memo when the old path is gone, so a non-empty list ends
                // up with a selection.
                var memoToSelect = VoiceMemos.FirstOrDefault(x => x.FilePath == previouslySelectedPath)
                    ?? VoiceMemos[0]; //fallback to first memo
                SelectedMemo = memoToSelect;
            }
            RaisePropertyChanged(() => AnyVoiceMemos);
        }

        /// <summary>
        /// A memo's play button plays its file through the app's audio player service, from the
        /// memo's position; releasing the button, or playing another memo, stops it.
        /// </summary>
        private void Memo_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only IsPlaying changes raised by memo entries are handled; other property changes
            // are ignored.
            if (e.PropertyName != nameof(VoiceMemoListEntry.IsPlaying) || sender is not VoiceMemoListEntry memo)
                return;
            if (_audioPlayer == null)
            {
                _audioPlayer = Mvx.IoCProvider.Resolve<IAudioPlayerService>();
                _audioPlayer.StateChanged += AudioPlayer_StateChanged;
            }

            if (memo.IsPlaying)
            {
                // Stopped first, so the memo playing until now is told so before the new one owns
                // the player.
                _audioPlayer.Stop();
                _audioPlayer.IsMeasurementPlayback = false;
                // The memo is passed as the playing context, which later tells the stop branch and
                // AudioPlayer_StateChanged who owns playback; if the file is refused, the button
                // is released again.
                if (_audioPlayer.SetDataSource(memo.FilePath, memo))
                {
                    // Seconds become milliseconds, so 2.5 seconds starts playback at 2500.
                    _audioPlayer.CurrentPosition = (int)(memo.PositionInSeconds * 1000);
                    _audioPlayer.Play();
                }
                else
                    memo.IsPlaying = false;
            }
            else if (_audioPlayer.PlayingContext == memo)
                _audioPlayer.Stop();
        }

        /// <summary>The end of the file (or a stop from elsewhere) releases the memo's play button.</summary>
        private void AudioPlayer_StateChanged(object sender, AudioPlayerServiceStateEventArgs e)
        {
            // A playing context that is not a memo is left alone.
            if (e.State == AudioPlayerState.Stopped && _audioPlayer.PlayingContext is VoiceMemoListEntry memo)
                memo.IsPlaying = false;
        }

        protected override void DeleteAnnotation(object sender)
        {
            // Both overrides unwrap the memo to its file path and pass it to the path-based
            // overload.
            if (sender is not VoiceMemoListEntry memo)
                return;
            DeleteAnnotation(memo.FilePath);
        }

        protected override void ResetAnnotationTime(object sender)
        {
            if (sender is not VoiceMemoListEntry memo)
                return;
            ResetAnnotationTime(memo.FilePath);
        }

        public ICommand ClickHelpCommand
        {
            // The command is created on first access and cached afterwards.
            get { return _clickHelpCommand ?? (_clickHelpCommand = new MvxCommand(() => { _helpService.ShowHelp(HelpIdEnums.ENP_voice_memos_attached); })); }
        }
        #endregion
    }
}
