/*
 * Keeps a flat list of the current project's annotations, filtered to displayable types, and
 * rebuilds a grouped view of them (upload pending, unattached, attached) whenever items are added,
 * removed or reset. The constructor fills the flat list on the main thread and then wires
 * subscriptions to the project, its annotations, the current measurement's annotation metadata and
 * the meter connection quality. Collection events are routed to add, remove or clear routines, and
 * each of these ends with a full regroup through UpdateAnnotationList. Commands let the user open
 * an annotation (downloading it from the meter first when it is not local), delete it on the
 * meter, or retry a failed upload. Status values on each Annotation act as shared state between
 * these flows: an item marked Downloading, IsAttaching or IsDeleting is handled differently when
 * tapped again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.SharedEventArgs;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class AnnotationsViewModel : BaseViewModel
    {
        /// <summary>
        /// Meter connection service; Master is the connection used for connection checks,
        /// downloads, deletes and uploads.
        /// </summary>
        protected readonly IMultiWebXiService WebXiService;
        /// <summary>
        /// Text provider used for group headings and error dialog text; the other text provider
        /// goes to the base class.
        /// </summary>
        private readonly MvvmCross.Localization.IMvxTextProvider _resxTextProvider;
        private readonly IMeasurementService _measService;
        private readonly IProjectService _projectService;
        private readonly IOpenMeasurementDialogService _openMeasurementDialogService;
        private readonly IMvxNavigationService _navigationService;
        private readonly IMvxMainThreadAsyncDispatcher _mainThreadAsyncDispatcher;

        /// <summary>
        /// Backs IsConnectedToSlm; true only when the connection quality is Stable or HighLatency.
        /// </summary>
        private bool _isConnectedToSlm;

        /// <summary>
        /// Subscription to the current measurement's AnnotationsMetadata changes; disposed and
        /// replaced whenever the project's CurrentMeasurement changes.
        /// </summary>
        private IDisposable _measurementAnnotationMetadataSubscription;
        /// <summary>
        /// Subscription to the current project's PropertyChanged, used to notice a new
        /// CurrentMeasurement; replaced when the service switches projects.
        /// </summary>
        private IDisposable _projectPropertyChangedSubscription;
        /// <summary>
        /// Subscription to the current project's Annotations collection; replaced together with the
        /// project property subscription.
        /// </summary>
        private IDisposable _projectAnnotationSubscription;

        public IVisibleParametersService VisibleParametersService { get; }

        /// <summary>
        /// Last qualities reported by the meter connection; both stay at their default value until
        /// the first ConnectionQualityChanged event.
        /// </summary>
        public ConnectionQuality CurrentConnectionQuality { get; private set; }
        public ConnectionQuality PreviousConnectionQuality { get; private set; }

        /// <summary>
        /// Raised when the app goes to the background or is terminating, so views can stop any
        /// media players.
        /// </summary>
        public IMvxInteraction StopPlayersInteraction => _stopPlayersInteraction;

        private readonly IDisposable _appMessagesSubscription;

        /// <summary>
        /// Grouped list bound by the view; rebuilt from FlatAnnotationCollection by
        /// UpdateAnnotationList and holds at most three groups.
        /// </summary>
        private MvxObservableCollection<AnnotationData> _annotationsCollection = new MvxObservableCollection<AnnotationData>();

        /// <summary>
        /// annotation list container.
        /// </summary>
        public MvxObservableCollection<AnnotationData> AnnotationCollection
        {
            get => _annotationsCollection;
            private set
            {
                // Null is ignored, so the property can never be set back to null.
                if (value == null) return;

                SetProperty(ref _annotationsCollection, value);
            }
        }

        /// <summary>
        /// collection for singular annotation items
        /// </summary>
        public MvxObservableCollection<Annotation> FlatAnnotationCollection { get; } = new MvxObservableCollection<Annotation>();

        private readonly MvxInteraction _stopPlayersInteraction = new MvxInteraction();

        private MvxAsyncCommand<Annotation> _annotationSelectedCommand;
        public ICommand AnnotationSelectedCommand
        {
            // The third argument allows concurrent executions, so a second tap can run while a
            // download is still awaited; SelectedAnnotation relies on this to cancel a running
            // download.
            get => _annotationSelectedCommand ?? (_annotationSelectedCommand = new MvxAsyncCommand<Annotation>(SelectedAnnotation, null, true));
        }

        private MvxAsyncCommand<Annotation> _retryUploadCommand;
        public ICommand RetryUploadCommand
        {
            // Created without concurrent executions, so the same command cannot start a second
            // retry until the first finishes.
            get => _retryUploadCommand ?? (_retryUploadCommand = new MvxAsyncCommand<Annotation>(RetryUpload));
        }


        /// <summary>
        /// Set when navigation to a viewer starts and cleared in ViewAppeared; while true, further
        /// taps do not open another viewer.
        /// </summary>
        private bool _showingAnnotation;

        public bool IsConnectedToSlm
        {
            get => _isConnectedToSlm;
            set
            {
                SetProperty(ref _isConnectedToSlm, value);
                // Also raises AnnotationCollection so bindings that depend on connection state
                // re-evaluate the list.
                RaisePropertyChanged(nameof(AnnotationCollection));
            }
        }

        /// <summary>
        /// Raised on the main thread after a voice annotation has been downloaded from the meter.
        /// </summary>
        public EventHandler<VoiceAnnotationDownloadedEventArgs> VoiceAnnotationDowloadedEvent;

        public AnnotationsViewModel(IMeasurementService measurementService, MvvmCross.Localization.IMvxTextProvider textProvider, MvvmCross.Localization.IMvxTextProvider resxTextProvider, IProjectService projectService, IMultiWebXiService webXIService, IVisibleParametersService visibleParametersService, IMvxMessenger messenger, IOpenMeasurementDialogService openMeasurementDialogService, IMvxNavigationService navigationService, IMvxMainThreadAsyncDispatcher mainThreadAsyncDispatcher) : base(textProvider)
        {
            _resxTextProvider = resxTextProvider;

            WebXiService = webXIService;
            VisibleParametersService = visibleParametersService;
            _projectService = projectService;
            _measService = measurementService;
            _openMeasurementDialogService = openMeasurementDialogService;
            _navigationService = navigationService;
            _mainThreadAsyncDispatcher = mainThreadAsyncDispatcher;

            // Filling the flat list is queued on the main thread because it is bound by the UI;
            // the subscriptions below are set up without waiting for it.
            InvokeOnMainThread(() =>
            {
                FlatAnnotationCollection.Clear();
                AddPersistedAnnotations();
            });

            HookUpNotifications();

            _appMessagesSubscription?.Dispose();
            _appMessagesSubscription = messenger.Subscribe<AppMessages>(OnAppMessage);

            // Initial state requires an active connection plus a usable quality; later updates in
            // WebXiService_ConnectionQualityChanged look at quality alone.
            IsConnectedToSlm = WebXiService.Master.Connected && (WebXiService.Master.ConnectionQuality == ConnectionQuality.Stable || WebXiService.Master.ConnectionQuality == ConnectionQuality.HighLatency);
        }

        private void OnAppMessage(AppMessages appMessage)
        {
            if (appMessage.AppMessageType == AppMessageTypes.DidEnterBackground || appMessage.AppMessageType == AppMessageTypes.WillTerminate)
            {
                _stopPlayersInteraction?.Raise();
            }
        }

        /// <summary>
        /// Loads the project's stored annotations newest first, skips any whose Time already
        /// appears in the flat list and any non-UI type, then regroups. With no stored annotations
        /// it returns without regrouping.
        /// </summary>
        private void AddPersistedAnnotations()
        {
            if (_projectService.CurrentProject.Annotations.Count == 0) return;

            var newlyAdded = _projectService.CurrentProject.Annotations.OrderByDescending(x => x.Time).ToList();
            foreach (var item in newlyAdded)
            {
                // Duplicates are detected by Time here, while other add paths compare Name.
                var duplicate = FlatAnnotationCollection.FirstOrDefault(s => s.Time == item.Time);

                if (duplicate != null) continue;
                if (!IsUIAnnotation(item)) continue;

                FlatAnnotationCollection.Add(item);
            }

            UpdateAnnotationList();
        }


        /// <summary>
        /// A shortcut whenever we need a full refresh of the annotations list
        /// </summary>
        private void UpdateAnnotationList()
        {
            // The setter ignores null, so assigning a fresh collection only happens when the field
            // is actually null; otherwise the existing bound collection is cleared in place.
            if (AnnotationCollection == null)
                AnnotationCollection = new MvxObservableCollection<AnnotationData>();
            else
                AnnotationCollection.Clear();

            // Splits the flat list into three lists, then each list is sorted by Time, newest
            // first, before the groups are built.
            var sortPendingItems = SortItemsInList(out var sortUnAttachedItems, out var sortAttachedItems);

            sortPendingItems = sortPendingItems.OrderByDescending(x => x.Time).ToList();
            sortUnAttachedItems = sortUnAttachedItems.OrderByDescending(x => x.Time).ToList();
            sortAttachedItems = sortAttachedItems.OrderByDescending(x => x.Time).ToList();

            PopulateViewModelCollection(sortPendingItems, sortUnAttachedItems, sortAttachedItems);

        }

        /// <summary>
        /// Can be called more than once: the event handler is removed before being added so it is
        /// never attached twice, and each IDisposable is disposed before being replaced.
        /// </summary>
        protected void HookUpNotifications()
        {
            WebXiService.Master.ConnectionQualityChanged -= WebXiService_ConnectionQualityChanged;
            WebXiService.Master.ConnectionQualityChanged += WebXiService_ConnectionQualityChanged;

            // Metadata subscription is only made when a project, a current measurement and its
            // AnnotationsMetadata all exist; otherwise it is set up later by
            // ProjectPropertyChanged.
            if (_projectService.CurrentProject?.CurrentMeasurement?.AnnotationsMetadata != null)
            {
                _measurementAnnotationMetadataSubscription?.Dispose();
                _measurementAnnotationMetadataSubscription = _projectService.CurrentProject.CurrentMeasurement.AnnotationsMetadata
                    .CollectionChangedObservable()
                    .Subscribe(p => MeasurementLevelCollectionChanged(p.Sender, p.EventArgs));
            }

            if (_projectService?.CurrentProject != null)
            {
                _projectPropertyChangedSubscription?.Dispose();
                _projectPropertyChangedSubscription = _projectService.CurrentProject
                    .PropertyChangedObservable()
                    .Subscribe(p => ProjectPropertyChanged(p.Sender, p.EventArgs));

                _projectAnnotationSubscription?.Dispose();
                _projectAnnotationSubscription = _projectService.CurrentProject.Annotations
                    .CollectionChangedObservable()
                    .Subscribe(p => ProjectLevelAnnotationsCollectionChanged(p.Sender, p.EventArgs));
            }
            if (_projectService != null) _projectService.PropertyChanged += ProjectService_PropertyChanged;
        }

        /// <summary>
        /// Reacts only to a CurrentProject switch, moving the project property and annotation
        /// subscriptions to the new project; the measurement subscription is left as is here and
        /// renewed when the new project reports a CurrentMeasurement change.
        /// </summary>
        private void ProjectService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(IProjectService.CurrentProject)) return;

            if (_projectService?.CurrentProject == null) return;

            _projectPropertyChangedSubscription?.Dispose();
            _projectPropertyChangedSubscription = _projectService.CurrentProject
                .PropertyChangedObservable()
                .Subscribe(p => ProjectPropertyChanged(p.Sender, p.EventArgs));

            _projectAnnotationSubscription?.Dispose();
            _projectAnnotationSubscription = _projectService.CurrentProject.Annotations
                .CollectionChangedObservable()
                .Subscribe(p => ProjectLevelAnnotationsCollectionChanged(p.Sender, p.EventArgs));
        }

        /// <summary>
        /// When the project's CurrentMeasurement changes, the metadata subscription moves to the
        /// new measurement; a null measurement keeps the previous subscription.
        /// </summary>
        private void ProjectPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName != nameof(Project.CurrentMeasurement)) return;

            if (_projectService?.CurrentProject?.CurrentMeasurement == null) return;

            _measurementAnnotationMetadataSubscription?.Dispose();
            _measurementAnnotationMetadataSubscription = _projectService.CurrentProject.CurrentMeasurement.AnnotationsMetadata
                .CollectionChangedObservable()
                .Subscribe(p => MeasurementLevelCollectionChanged(p.Sender, p.EventArgs));
         }

        private void WebXiService_ConnectionQualityChanged(object sender, QualityChangedEventArgs e)
        {
            CurrentConnectionQuality = e.CurrentConnectionQuality;
            PreviousConnectionQuality = e.PreviousConnectionQuality;

            // Example: a change to HighLatency gives true, a change to ConnectionTemporarilyLost
            // gives false, regardless of the previous quality.
            IsConnectedToSlm = (CurrentConnectionQuality == ConnectionQuality.Stable || CurrentConnectionQuality == ConnectionQuality.HighLatency);
        }

        #region Event handlers for notify collection changed
        /// <summary>
        /// Project-level events: Reset drops both unattached and attached items (each clear
        /// regroups itself), Add and Remove are marshalled to the main thread, and other actions
        /// such as Replace or Move are ignored.
        /// </summary>
        private void ProjectLevelAnnotationsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Reset:
                    ClearUnAttachedItems();
                    ClearAttachedItems();
                    break;
                case NotifyCollectionChangedAction.Add:
                    InvokeOnMainThread(() => AddNewItems(e));
                    break;
                case NotifyCollectionChangedAction.Remove:
                    InvokeOnMainThread(() => RemovePendingOrUnattached(e));
                    break;
                default:
                    break;
            }
        }

        private void RemovePendingOrUnattached(NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems == null) return;

            RemovePendingOrUnattached(e.OldItems);
        }

        /// <summary>
        /// Each removed item is matched by Name or by Id; a match has its download token cancelled
        /// before it leaves the flat list, and exceptions during this step are swallowed so the
        /// loop continues with the next item.
        /// </summary>
        private void RemovePendingOrUnattached(IList oldItems)
        {
            foreach (Annotation oldItem in oldItems)
            {
                var found = FlatAnnotationCollection.FirstOrDefault(s => s.Name == oldItem.Name || s.Id == oldItem.Id);

                try
                {
                    if (found != null)
                    {
                        found?.CancellationTokenSource?.Cancel();
                        FlatAnnotationCollection?.Remove(found);
                    }
                }
                catch (Exception)
                {
                }
            }

            // Regrouping runs only when at least one removed item is a displayable type, since
            // others were never in the flat list.
            if (ContainsUIAnnotations(oldItems))
                UpdateAnnotationList();
        }

        /// <summary>
        /// Every element must be an Annotation; the foreach cast throws for any other type. Returns
        /// false for an empty list.
        /// </summary>
        private bool ContainsUIAnnotations(IList items)
        {
            foreach (Annotation annot in items)
            {
                if (IsUIAnnotation(annot)) return true;
            }

            return false;
        }

        /// <summary>
        /// Measurement-level events: Reset only drops attached items, because unattached ones
        /// belong to the project rather than to the measurement.
        /// </summary>
        private void MeasurementLevelCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Reset:
                    ClearAttachedItems();
                    break;
                case NotifyCollectionChangedAction.Add:
                    InvokeOnMainThread(() => AddNewItems(e));
                    break;
                case NotifyCollectionChangedAction.Remove:
                    InvokeOnMainThread(() => RemovePendingOrUnattached(e));
                    break;
                default:
                    break;
            }
        }
        #endregion
        public override void ViewAppeared()
        {
            // Counts how many times the view has appeared while connected; any appearance while
            // disconnected resets the count to zero.
            if (WebXiService.Master.Connected) VisibleParametersService.TimesShownAfterConnect++;
            else VisibleParametersService.TimesShownAfterConnect = 0;

            // Returning to this view means any viewer opened by DisplayAnnotation has closed, so a
            // new one may be opened.
            _showingAnnotation = false;
            _openMeasurementDialogService?.UpdateShow();
            base.ViewAppeared();
        }

        private MvxAsyncCommand<Annotation> _deleteAnnotation;

        public ICommand DeleteAnnotation => _deleteAnnotation ?? (_deleteAnnotation = new MvxAsyncCommand<Annotation>(DeleteAnnotationCommand));

        private async Task DeleteAnnotationCommand(Annotation annotation)
        {
            // Returns when there is no annotation, the master is disconnected, or the connection
            // is temporarily lost.
            if (annotation == null || !WebXiService.Master.Connected || CurrentConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost) return;

            if (annotation != null)
            {
                // Tracked before the meter call, so the event is recorded even if the delete later
                // fails.
                AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "DeletingAnnotation",
                    new { type = annotation.Type.ToString(), duration = annotation.Duration }));

                var previousStatus = annotation.Status;
                // IsDeleting makes SelectedAnnotation ignore taps on this item while the delete is
                // in progress.
                annotation.Status = AnnotationStatus.IsDeleting;
                // The list entry is removed only after the meter call completes; if that call
                // fails (it returns false when the meter throws), the item keeps its place in the
                // list with its previous status.
                bool deleted;
                try
                {
                    deleted = await WebXiService.Master.DeleteAnnotationOnSLM(annotation).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    deleted = false;
                }
                if (!deleted)
                {
                    annotation.Status = previousStatus;
                    return;
                }
                try
                {
                    // Presence is checked by Name but removal is by reference, so only this exact
                    // instance is removed; exceptions here are swallowed.
                    if (FlatAnnotationCollection.Any(s => s.Name == annotation.Name))
                        FlatAnnotationCollection?.Remove(annotation);
                }
                catch (Exception)
                {
                }
            }
        }

        #region Download and display annotations helper

        /// <summary>
        /// Opens local items at once; when connected, a second tap on a downloading item cancels
        /// it, and a tap on a non-local item downloads it, updates its status and opens it.
        /// </summary>
        private async Task SelectedAnnotation(Annotation annotation)
        {

            if (annotation == null)
            {
                return;
            }

            // Local downloaded elements can be interacted with first and foremost. User can open the item as he sees fit. 
            // Otherwise if status is not SLM, we have tried to query and upload is done or downloading failed       
            bool isLocal = (annotation.Status == AnnotationStatus.LocallyAvailable
                                     || annotation.Status == AnnotationStatus.CanAttachLocally
                                     || annotation.Status == AnnotationStatus.SLMLocally
                                     || annotation.Status == AnnotationStatus.UploadedFailed);
            if (isLocal)
            {
                DisplayAnnotation(annotation);
            }

            // Without a connection only the local display above can happen.
            if (!WebXiService.Master.Connected) return;

            // True when the measurement state is ResultLoaded, ResultMeasured, Running or Paused.
            // Example: Running gives true; any state outside these four gives false.
            var canAttachState = !(_measService.MeasurementState != MeasurementState.ResultLoaded &&
                                      _measService.MeasurementState != MeasurementState.ResultMeasured &&
                                      _measService.MeasurementState != MeasurementState.Running) ||
                                      _measService.MeasurementState == MeasurementState.Paused;


            // Reached when this command runs again during a download; the cancelled download's own
            // run then also finds the token cancelled and resets the status.
            if (annotation.Status == AnnotationStatus.Downloading)
            {
                // cancel the task
                annotation.CancellationTokenSource?.Cancel();

                // handle cancellation action here
                HandleCancelAction(annotation, canAttachState);
                return;
            }

            // Items with an attach or delete in flight are not acted on.
            if (annotation.Status == AnnotationStatus.IsAttaching
                || annotation.Status == AnnotationStatus.IsDeleting) return;

            // Local items were already displayed above, so nothing is downloaded for them.
            if (!isLocal)
            {
                if (CurrentConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost) return;

                // A fresh token per download lets a later tap, or removal from the list, cancel
                // just this download.
                annotation.CancellationTokenSource = new CancellationTokenSource();
                annotation.Status = AnnotationStatus.Downloading;
                try
                {
                    await WebXiService.Master.DownloadAnnotationFromSlm(annotation, annotation.CancellationTokenSource, false).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // The alert is shown only if a dialog service is registered; the message
                    // combines the localized text with the exception message.
                    if (Mvx.IoCProvider.TryResolve<IBKUserDialogs>(out var _userDialogs))
                        _userDialogs.Alert(_resxTextProvider.GetText("", "", "DownloadAnnotationFailed") + "\n" + ex.Message, _resxTextProvider.GetText("", "", "Error"));
                    return;
                }

                // Voice items are not opened by DisplayAnnotation, so this event is the only
                // notification that their file is ready.
                if (annotation.Type == AnnotationType.Voice)
                    InvokeOnMainThread(() =>
                    {
                        VoiceAnnotationDowloadedEvent?.Invoke(this, new VoiceAnnotationDownloadedEventArgs(annotation));
                    });

                // Checked after the download returns; if cancellation was requested the item
                // reverts to a meter-side status instead of becoming local.
                if (annotation.CancellationTokenSource.IsCancellationRequested)
                {
                    HandleCancelAction(annotation, canAttachState);
                    return;
                }

                HandleDownload(annotation, canAttachState);

                DisplayAnnotation(annotation);
            }
        }

        /// <summary>
        /// Navigates to a viewer for Image, Text or Video items; other types do nothing and leave
        /// _showingAnnotation unset. All of this runs on the main thread.
        /// </summary>
        private void DisplayAnnotation(Annotation annotation)
        {
            InvokeOnMainThread(() =>
            {
                if (_showingAnnotation) return;

                switch (annotation.Type)
                {
                    case AnnotationType.Undefined:
                        break;
                    case AnnotationType.Image:
                        _showingAnnotation = true;
                        _navigationService.Navigate<ImageViewModel, ImageViewModelPrepareData>(new ImageViewModelPrepareData { Path = annotation.File });
                        break;
                    case AnnotationType.Text:
                        _showingAnnotation = true;
                        // The note text is read from the annotation file synchronously on the main
                        // thread before navigating.
                        _navigationService.Navigate<EditNoteViewModel, EditNoteViewModelPrepareData>(new EditNoteViewModelPrepareData
                        {
                            Note = File.ReadAllText(annotation.File)
                        });
                        break;
                    case AnnotationType.Gps:
                        break;
                    case AnnotationType.Video:
                        _showingAnnotation = true;
                        _navigationService.Navigate<VideoViewModel, VideoViewModelPrepareData>(new VideoViewModelPrepareData { Path = annotation.File });
                        break;
                    case AnnotationType.Voice:
                        break;
                    case AnnotationType.All:
                        break;
                    default:
                        break;
                }
            });
        }

        /// <summary>
        /// Example: an UnAttached item while the measurement is Running becomes CanAttachSLM; an
        /// attached item, or any item when canAttachState is false, becomes SLM.
        /// </summary>
        private void HandleCancelAction(Annotation annotation, bool canAttachState)
        {
            InvokeOnMainThread(() =>
            {
                if (annotation.LinkState == Annotation.AnnotationState.UnAttached & canAttachState)
                {
                    annotation.Status = AnnotationStatus.CanAttachSLM;
                }
                else
                {
                    annotation.Status = AnnotationStatus.SLM;
                }
            });
        }

        /// <summary>
        /// Same decision as HandleCancelAction but for a finished download: CanAttachLocally when
        /// unattached and attachable, otherwise SLMLocally.
        /// </summary>
        private void HandleDownload(Annotation annotation, bool canAttachState)
        {
            InvokeOnMainThread(() =>
            {
                if (annotation.LinkState == Annotation.AnnotationState.UnAttached & canAttachState)
                {
                    annotation.Status = AnnotationStatus.CanAttachLocally;
                }
                else
                {
                    annotation.Status = AnnotationStatus.SLMLocally;
                }
            });
        }

        /// <summary>
        /// Clearing all unattached items except the ones that are handling the task, i.e. deleting, downloading, attaching, etc. 
        /// </summary>
        public void ClearUnAttachedItems()
        {
            InvokeOnMainThread(() =>
            {
                // Snapshotted with ToList so items can be removed from the flat list while
                // iterating.
                var unattachedItems = FlatAnnotationCollection.Where(x => x.LinkState == Annotation.AnnotationState.UnAttached).ToList();

                foreach (var annot in unattachedItems)
                {
                    // Any running download on a removed item is cancelled so it stops updating an
                    // item that is no longer listed.
                    var found = FlatAnnotationCollection.Any(s => s.Name == annot.Name);
                    if (!found) continue;
                    annot?.CancellationTokenSource?.Cancel();
                    FlatAnnotationCollection.Remove(annot);
                }

                this.UpdateAnnotationList();
            });
        }

        /// <summary>
        /// Mirrors ClearUnAttachedItems for attached items: snapshot, cancel tokens, remove, then
        /// regroup on the main thread.
        /// </summary>
        private void ClearAttachedItems()
        {
            InvokeOnMainThread(() =>
            {
                var attachedItems = FlatAnnotationCollection.Where(x => x.LinkState == Annotation.AnnotationState.Attached).ToList();

                foreach (var annot in attachedItems)
                {
                    var found = FlatAnnotationCollection.Any(s => s.Name == annot.Name);

                    if (!found) continue;

                    annot.CancellationTokenSource?.Cancel();
                    FlatAnnotationCollection.Remove(annot);
                }

                this.UpdateAnnotationList();
            });
        }

        /// <summary>
        /// Entry point for collection Add events; nothing happens when the event carries no new
        /// items.
        /// </summary>
        public void AddNewItems(NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems == null) return;

            AddNewItems(e.NewItems);
        }

        /// <summary>
        /// Adds displayable items whose Name is not yet in the flat list, then regroups only if the
        /// batch held at least one displayable item.
        /// </summary>
        private void AddNewItems(IList newItems)
        {
            foreach (Annotation newItem in newItems)
            {
                if (!IsUIAnnotation(newItem)) continue;

                var found = FlatAnnotationCollection.Any(s => s.Name == newItem.Name);
                if (found) continue;
                FlatAnnotationCollection?.Add(newItem);
            }

            if (ContainsUIAnnotations(newItems))
                UpdateAnnotationList();

        }

        private bool IsUIAnnotation(Annotation annot)
        {
            // Markers, and any annotation that GeneralHelper.IsOtherType flags, are excluded from
            // the list.
            if (annot.Type == AnnotationType.Markers || GeneralHelper.IsOtherType(annot)) return false;
            return true;
        }
        #endregion



        /// <summary>
        /// Groups are appended in a fixed order, pending, unattached, attached, and a group is
        /// added only when its list is non-empty, so an empty flat list produces an empty grouped
        /// list.
        /// </summary>
        private void PopulateViewModelCollection(List<Annotation> sortPendingItems, List<Annotation> sortUnAttachedItems, List<Annotation> sortAttachedItems)
        {
            if (sortPendingItems.Count != 0)
            {
                var pendingAnnotation = new AnnotationData
                {
                    Entries = new MvxObservableCollection<Annotation>(),
                    GroupHeading = _resxTextProvider.GetText("", "","UploadPending"),
                };
                pendingAnnotation.Entries.AddRange(sortPendingItems);
                AnnotationCollection.Add(pendingAnnotation);
            }

            if (sortUnAttachedItems.Count != 0)
            {
                var unAttachedAnnotation = new AnnotationData
                {
                    Entries = new MvxObservableCollection<Annotation>(),
                    GroupHeading = _resxTextProvider.GetText("", "","Unattached"),
                };
                unAttachedAnnotation.Entries.AddRange(sortUnAttachedItems);
                AnnotationCollection.Add(unAttachedAnnotation);
            }

            if (sortAttachedItems.Count == 0) return;
            var attachedAnnotation = new AnnotationData
            {
                Entries = new MvxObservableCollection<Annotation>(),
                GroupHeading = _resxTextProvider.GetText("", "","Attached"),
            };
            attachedAnnotation.Entries.AddRange(sortAttachedItems);
            AnnotationCollection.Add(attachedAnnotation);
        }

        private List<Annotation> SortItemsInList(out List<Annotation> sortUnAttachedItems, out List<Annotation> sortAttachedItems)
        {
            // Pending takes items with link state Pending or status UploadedFailed, so an
            // UploadedFailed item that is also Attached or UnAttached appears in two groups.
            var sortPendingItems = FlatAnnotationCollection.Where(x => x.LinkState == Annotation.AnnotationState.Pending || x.Status == AnnotationStatus.UploadedFailed).ToList();
            sortUnAttachedItems = FlatAnnotationCollection.Where(x => x.LinkState == Annotation.AnnotationState.UnAttached).ToList();
            sortAttachedItems = FlatAnnotationCollection.Where(x => x.LinkState == Annotation.AnnotationState.Attached).ToList();
            return sortPendingItems;
        }




        private async Task RetryUpload(Annotation annot)
        {
            if (annot == null) return;

            // The Uploading status is set on the main thread and awaited before the upload starts,
            // so the list shows the new status during the upload.
            await _mainThreadAsyncDispatcher.ExecuteOnMainThreadAsync(() =>
            {
                annot.Status = AnnotationStatus.Uploading;
            }).ConfigureAwait(false);

            var hasUploadFailed = await WebXiService.Master.UploadAnnotation(annot, annot.DestinationOnSLM).ConfigureAwait(false);

            var uploadService = Mvx.IoCProvider.Resolve<IUploadService>();
            // The result of the upload call is passed on together with the annotation's
            // identifiers and destination for the upload service to record.
            uploadService.UpdateUploadStatus(annot.Id, annot.ParentId, annot.File, annot.DestinationOnSLM, hasUploadFailed, annot.FromOtherMeasurements);
        }
    }
}
