/*
 * Manages how annotation files reach the connected WebXi master device and where they show up in
 * the current project. Connection, connection-quality, device-state and measurement-state events
 * set AnnotationsAs and restore or downgrade annotation statuses. EnqueueAnnotation reads
 * AnnotationsAs through PrepareAnnotationForQueue, which copies the file locally, records an
 * Annotation in the project or measurement collections and returns an AnnotationInfo that goes
 * onto MQueue. HandleConnectAsync replaces CancellationTokenSource and starts ConsumeDataAsync,
 * which takes queue items and runs ConsumeItemAsync to resolve a folder, upload and then update
 * the annotation on the main thread. HandleDisconnect cancels that source, and SetSyncStatus
 * derives UnsyncedItems from the queue and the pending lists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.ViewModels;

using Cheesebaron.MvxPlugins.DeviceInfo;

using DORRIBEX.Shared.Core.Enums;

using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using Microsoft.Extensions.Logging;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.SharedEventArgs;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using PRIROLOR.Platform.Communication.WebXi;
namespace DORRIBEX.Shared.Core.Services
{
    /// <summary>
    /// Derives from MvxNotifyPropertyChanged so UnsyncedItems can raise change notifications. Most
    /// handlers here run on event threads and use the main-thread dispatcher for bulk status
    /// changes.
    /// </summary>
    public class UploadService : MvxNotifyPropertyChanged, IUploadService
    {
        /// <summary>
        /// Routing mode for a new annotation, set by AssignAnnotationActionForConnected and the
        /// state handlers and read by the switch in PrepareAnnotationForQueue.
        /// </summary>
        private enum SendAnnotationsAs
        {
            SendAsUnAttached = 0,
            SendImmediately = 1,
            SendAsPreviousMeasurement = 2,
            SendToFile = 3,
            SendToKnownMeasurement = 4,
        }

        /// <summary>
        /// EnqueueAnnotation and QueueUnattachedItems skip the TryAdd when MQueue already holds
        /// this many items or more; the annotation itself has still been created locally by then.
        /// </summary>
        protected static readonly int SQueueMaxCount = 100;
        /// <summary>
        /// Device-side prefix that RefreshUI and UpdateUploadStatus combine with the destination
        /// folder and file name to build ValueOnDORRIBEX.
        /// </summary>
        private const string AppDataPath = "/WebXi/Applications/SLM/AppData";
        /// <summary>
        /// First folder segment for annotations not tied to a measurement. UpdateUploadStatus and
        /// EnqueuePendingAnnotations also test paths for this text as a substring.
        /// </summary>
        private const string UnAttached = "UnAttached";
        /// <summary>
        /// First folder segment for annotations placed under a measurement's start-time folder on
        /// the device.
        /// </summary>
        private const string Attached = "Attached";

        /// <summary>
        /// One queued upload. When DestinationPathKnown is true, ConsumeItemAsync uses
        /// DestinationFolder as it stands. When it is false, DestinationFolder may hold a marker
        /// ("Running", "LoadedFile", "Move") or an unattached folder, and
        /// GetExactDestinationFolderPathAsync resolves it.
        /// </summary>
        public class AnnotationInfo
        {
            public string FilePathOnDisk { get; set; }
            public string AnnotationMetaDataFilePath { get; set; }
            public string DestinationFolder { get; set; }
            public Guid ParentId { get; set; }
            public Guid AnnotationId { get; set; }
            public bool DestinationPathKnown { get; set; }
            public bool FromOtherMeasurements { get; set; }
        }

        /// <summary>
        /// HandleConnectAsync replaces this source and HandleDisconnect cancels it. The consumer
        /// loop and the TryAdd calls use its token, so a cancel stops taking new items until the
        /// next connect.
        /// </summary>
        public CancellationTokenSource CancellationTokenSource { get; set; }

        private SendAnnotationsAs AnnotationsAs { get; set; }
        protected readonly ISaveAndLoad SaveAndLoad;

        /// <summary>
        /// Annotations created while disconnected or during a temporary loss.
        /// HandleUnAttachedAnnotations and EnqueuePendingAnnotations add to it, and
        /// RemoveAnnotionFromUnAttachedList removes items after a successful upload.
        /// WebXiServiceOnConnected hands it to HandleConnectAsync, and a non-empty list keeps
        /// UnsyncedItems true.
        /// </summary>
        private readonly List<Annotation> _unAttachedAnnotsDorribexDisconnected = new List<Annotation>();
        protected readonly IDeviceInfo _deviceInfo;
        /// <summary>
        /// ConsumeDataAsync waits for a running upload to finish once this many are in flight. With
        /// 1, uploads go strictly one after another in queue order.
        /// </summary>
        private readonly int _numberOfParallelConsumers = 1;

        /// <summary>
        /// Producer/consumer queue between the enqueue paths and ConsumeDataAsync; TryTake blocks
        /// until an item arrives or the token is cancelled.
        /// </summary>
        protected readonly BlockingCollection<AnnotationInfo> MQueue;

        /// <summary>
        /// Unattached annotations created while connected. When the measurement starts running,
        /// LinkUnAttachedToRunningMeasurementAsync moves them under the running measurement and
        /// clears the list.
        /// </summary>
        protected readonly List<Annotation> UnAttachedAnnotsDorribexConnected;
        protected readonly IAnnotationService AnnotationService;

        /// <summary>
        /// Last values from ConnectionQualityChanged. Stable or HighLatency following
        /// ConnectionTemporarilyLost marks a recovery, and several handlers keep or skip data in
        /// that case.
        /// </summary>
        protected ConnectionQuality CurrentQuality;
        private ConnectionQuality _previousQuality;

        protected IProjectService _projectService;

        private readonly IMeasurementService _measurementService;
        /// <summary>
        /// LinkUnAttachedToRunningMeasurementAsync appends one entry per moved annotation and then
        /// passes each entry in this list to RefreshUI.
        /// </summary>
        private readonly List<RefreshUIInfo> _refreshUIList = new List<RefreshUIInfo>();

        /// <summary>
        /// Held around SaveAndLoad.CleanUpPreviousMeasurementFiles in the Reset handler. Derived
        /// classes can take the same lock.
        /// </summary>
        protected readonly SemaphoreSlim _markerSemaphore = new SemaphoreSlim(1);
        private readonly IMvxMainThreadAsyncDispatcher _mainThreadAsyncDispatcher;
        private bool _unsyncedItems;
        protected readonly IMultiWebXiService WebXi;

        /// <summary>
        /// Order matters here. The routing mode is set from the current device state first, and
        /// then the device events are wired. The queue and list are created before
        /// UpdateMeasServiceSubscriptions, because its immediate handler call can reach
        /// HandleStateChangedToRunningAsync, which reads UnAttachedAnnotsDorribexConnected.
        /// </summary>
        public UploadService(
            IDeviceInfo deviceinfo,
            IMultiWebXiService webXiService,
            ISaveAndLoad saveAndLoad,
            IProjectService projectService,
            IAnnotationService annotationService,
            IMeasurementService measurementService,
            IMvxMainThreadAsyncDispatcher mainThreadAsyncDispatcher)
        {
            _deviceInfo = deviceinfo;
            _projectService = projectService;
            _measurementService = measurementService;
            WebXi = webXiService;
            SaveAndLoad = saveAndLoad;
            AnnotationService = annotationService;
            _mainThreadAsyncDispatcher = mainThreadAsyncDispatcher;

            AssignAnnotationActionForConnected();

            WebXi.Master.OnConnected += WebXiServiceOnConnected;
            WebXi.Master.OnDisconnected += WebXiServiceOnDisconnected;
            WebXi.Master.OnStateChanged += WebXiService_OnStateChanged;
            
            CancellationTokenSource = new CancellationTokenSource();
            MQueue = new BlockingCollection<AnnotationInfo>();
            UnAttachedAnnotsDorribexConnected = new List<Annotation>();
            // Runs the measurement-state handler once for the state already in effect before
            // subscribing, so a service created mid-measurement starts in the right routing mode.
            UpdateMeasServiceSubscriptions();
            WebXi.Master.ConnectionQualityChanged += _webXiService_ConnectionQualityChanged;

            // If the device is already connected, no OnConnected event will come, so the connect
            // path runs here. A null list makes HandleConnectAsync only pull the device's
            // unattached annotations and start the consumer.
            if (webXiService.Master.Connected)
            {
                // Fire-and-forget on the thread pool so the constructor does not block on device
                // calls. Failures are only logged.
                Task.Run(async () =>
                {
                    try
                    {
                        await HandleConnectAsync(null).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Mvx.IoCProvider.Resolve<ILogger>().LogError("UploadService: UploadService failed with message ex: {0}", ex.ToString());
                    }
                });
            }
        }

        /// <summary>
        /// Passing OldMeasurementState Undefined means the Reset branch of the handler does nothing
        /// on this priming call. Removing before adding keeps a single subscription if this is
        /// called more than once.
        /// </summary>
        private void UpdateMeasServiceSubscriptions()
        {
            MeasService_OnMeasurementState(_measurementService, new MeasurementStateEventArgs { MeasurementState = _measurementService.MeasurementState, OldMeasurementState = MeasurementState.Undefined });

            _measurementService.OnMeasurementState -= MeasService_OnMeasurementState;
            _measurementService.OnMeasurementState += MeasService_OnMeasurementState;
        }


        /// <summary>
        /// Maps the device state to a routing mode. For example, connected and Running gives
        /// SendImmediately, connected and ResultLoaded gives SendToFile, and connected and Paused
        /// falls to the default SendAsUnAttached.
        /// </summary>
        private  void AssignAnnotationActionForConnected()
        {
            if (!WebXi.Master.Connected)
            {
                AnnotationsAs = SendAnnotationsAs.SendAsUnAttached;
                return;
            }

            switch (WebXi.Master.State)
            {
                case MeasurementState.Running:
                    AnnotationsAs = SendAnnotationsAs.SendImmediately;
                    break;
                case MeasurementState.ResultMeasured:
                    AnnotationsAs = SendAnnotationsAs.SendAsPreviousMeasurement;
                    break;

                case MeasurementState.ResultLoaded:
                    AnnotationsAs = SendAnnotationsAs.SendToFile;
                    break;
                default:
                    AnnotationsAs = SendAnnotationsAs.SendAsUnAttached;
                    break;
            }
        }
        /// <summary>
        /// async void event handler. A temporary loss is handled like a disconnect that keeps
        /// failed items visible. Only a change back to Stable or HighLatency directly after
        /// ConnectionTemporarilyLost triggers a reconnect; a change between Stable and HighLatency
        /// changes nothing here.
        /// </summary>
        private async void _webXiService_ConnectionQualityChanged(object sender, QualityChangedEventArgs e)
        {
            CurrentQuality = e.CurrentConnectionQuality;
            _previousQuality = e.PreviousConnectionQuality;

            switch (CurrentQuality)
            {
                case ConnectionQuality.ConnectionTemporarilyLost:
                    HandleDisconnect(true);
                    break;
                case ConnectionQuality.Stable:
                case ConnectionQuality.HighLatency:
                    if (_previousQuality == ConnectionQuality.ConnectionTemporarilyLost)
                    {
                        // Restores the attach option first, then gathers every Pending annotation
                        // from both the project list and the current measurement's metadata so
                        // they can be uploaded again.
                        AddAttachButton(_measurementService.MeasurementState);
                        var annotList = _projectService.CurrentProject?.Annotations.Where(s => s.LinkState == Annotation.AnnotationState.Pending).ToList();
                        var annotList1 = _projectService.CurrentProject?.CurrentMeasurement?.AnnotationsMetadata.Where(s => s.LinkState == Annotation.AnnotationState.Pending).ToList();

                        // If the project list is null (no project), annotList stays null and
                        // HandleConnectAsync takes its no-list path. If only the metadata list is
                        // null, just the project's pending items are retried.
                        if (annotList != null && annotList1 != null)
                            annotList.AddRange(annotList1);

                        await HandleConnectAsync(annotList).ConfigureAwait(false);

                    }
                    break;
            }
        }

        /// <summary>
        /// isConnectionTemporarilyLost chooses between keeping everything with failed markers
        /// (true) and reducing the project to its pending annotations (false). The token is
        /// cancelled before the project check, so the consumer stops even without a project.
        /// </summary>
        private async void HandleDisconnect(bool isConnectionTemporarilyLost)
        {
            CancellationTokenSource.Cancel();

            if (_projectService?.CurrentProject == null) return;
            AnnotationsAs = SendAnnotationsAs.SendAsUnAttached;

            foreach (var itemAnnotation in _projectService?.CurrentProject?.Annotations)
            {
                // Downgrades CanAttachSLM and CanAttachLocally to SLM, which removes the attach
                // option while no device is reachable. The same downgrade is repeated on the main
                // thread after the lists change.
                if (itemAnnotation.Status == AnnotationStatus.CanAttachSLM || itemAnnotation.Status == AnnotationStatus.CanAttachLocally) itemAnnotation.Status = AnnotationStatus.SLM;
            }
            // All collection edits below run in one main-thread dispatch.
            await _mainThreadAsyncDispatcher.ExecuteOnMainThreadAsync(() =>
            {
                var pendingAnnotations = new List<Annotation>();

                // If the query throws, pendingAnnotations stays the empty list created above. If
                // there is no project, it becomes null and the whole pending block is skipped.
                try
                {
                    pendingAnnotations = _projectService.CurrentProject?.Annotations.Where(s => s.LinkState == Annotation.AnnotationState.Pending).ToList();
                }
                catch { }

                var pendingAnnotations1 = _projectService.CurrentProject?.CurrentMeasurement?.AnnotationsMetadata.Where(s => s.LinkState == Annotation.AnnotationState.Pending).ToList();

                if (pendingAnnotations != null)
                {
                    if (pendingAnnotations1 != null)
                        pendingAnnotations.AddRange(pendingAnnotations1);

                    if (isConnectionTemporarilyLost)
                    {
                        UpdateUIForConnectionTemporarilyLost(pendingAnnotations);
                    }
                    else
                    {
                        // Full disconnect: both collections are cleared, and only the pending
                        // annotations come back into the project list, each with status Locally.
                        // Already uploaded or attached entries drop out of view.
                        _projectService?.CurrentProject?.CurrentMeasurement?.AnnotationsMetadata.Clear();
                        _projectService?.CurrentProject?.Annotations.Clear();
                        foreach (var annot in pendingAnnotations)
                        {
                            annot.Status = AnnotationStatus.Locally;
                            _projectService?.CurrentProject?.Annotations.Add(annot);
                        }
                    }
                }

                var annotationList = _projectService?.CurrentProject?.Annotations;
                if (annotationList == null) return;
                foreach (var annot in annotationList)
                {
                    if (annot.Status == AnnotationStatus.CanAttachSLM || annot.Status == AnnotationStatus.CanAttachLocally) annot.Status = AnnotationStatus.SLM;
                }
            }, true).ConfigureAwait(false);
        }

        /// <summary>
        /// Called on the main thread during a temporary loss. A pending annotation already in the
        /// project list (matched by Id) is marked UploadedFailed there. One that exists only in the
        /// measurement metadata is marked on its own instance and added to the project list.
        /// </summary>
        private void UpdateUIForConnectionTemporarilyLost(List<Annotation> pendingAnnotations)
        {
            foreach (var annot in pendingAnnotations)
            {
                var annotation = _projectService?.CurrentProject?.Annotations?.FirstOrDefault(a => a.Id.Equals(annot.Id));
                if (annotation != null)
                {
                    if (annotation.LinkState == Annotation.AnnotationState.Pending)
                    {
                        annotation.Status = AnnotationStatus.UploadedFailed;
                        annotation.Uploaded = false;
                    }
                }
                else
                {
                    if (annot.LinkState == Annotation.AnnotationState.Pending)
                    {
                        annot.Status = AnnotationStatus.UploadedFailed;
                        annot.Uploaded = false;
                    }

                    _projectService?.CurrentProject?.Annotations?.Add(annot);
                }
            }

            var listForMoveToUnattached = _projectService?.CurrentProject?.CurrentMeasurement?.AnnotationsMetadata?
                .Where(s => s.LinkState == Annotation.AnnotationState.UnAttached)
                .ToList();

            var listForMoveToAttached = _projectService?.CurrentProject?.Annotations?
                .Where(s => s.LinkState == Annotation.AnnotationState.Attached)
                .ToList();

            
            // Attached annotations in the project list lose any CanAttach status and show SLM
            // while the connection is down.
            if (listForMoveToAttached != null)
            {
                foreach (var annot in listForMoveToAttached)
                {
                    if (annot.Status == AnnotationStatus.CanAttachSLM || annot.Status == AnnotationStatus.CanAttachLocally)
                    {
                        annot.Status =  AnnotationStatus.SLM;
                    }
                    _projectService?.CurrentProject?.Annotations.Add(annot);
                }
            }

            if (listForMoveToUnattached != null)
            {
                foreach (var annot in listForMoveToUnattached)
                    _projectService?.CurrentProject?.CurrentMeasurement?.AnnotationsMetadata.Add(annot);
            }
        }

        /// <summary>
        /// Called from HandleConnectAsync with the annotations to retry. The device's unattached
        /// list is read before anything else. Items not from other measurements go through
        /// MatchUnAttachedAnnotationsToMeasurements, and those still not Uploaded afterwards are
        /// queued together with all FromOtherMeasurements items. For example, with three items of
        /// which one is FromOtherMeasurements, if matching leaves one of the other two not
        /// Uploaded, two items are queued.
        /// </summary>
        private async Task UploadFailedDisconnectedAnnotationsAsync(List<Annotation> annotList)
        {
            var startTimeUnAttachedSLMList = await WebXi.Master.GetAllUnAttachedAnnotationsFromSlm().ConfigureAwait(false);
            if (annotList.Count == 0)
            {
                return;
            }

            var filteredUnAttachedAnnotsDORRIBEXDisconnected = annotList.Where(x => !x.FromOtherMeasurements).ToList();
            var otherMeasurementAnnotations = annotList.Where(x => x.FromOtherMeasurements).ToList();

            await WebXi.Master.MatchUnAttachedAnnotationsToMeasurements(filteredUnAttachedAnnotsDORRIBEXDisconnected, false).ConfigureAwait(false);
            var unAttacedAnnotationsLeftOver = filteredUnAttachedAnnotsDORRIBEXDisconnected.Where(p => p.Uploaded == false).ToList();

            unAttacedAnnotationsLeftOver.AddRange(otherMeasurementAnnotations);
            QueueUnattachedItems(unAttacedAnnotationsLeftOver);

            // Running, Paused, ResultMeasured and ResultLoaded are the states in which an
            // unattached annotation can be offered for attaching; the same four-state test appears
            // in AddAttachButton and UpdateUploadStatus.
            var canAttachState = _measurementService.MeasurementState == MeasurementState.ResultLoaded ||
                                 _measurementService.MeasurementState == MeasurementState.ResultMeasured ||
                                 _measurementService.MeasurementState == MeasurementState.Running ||
                                _measurementService.MeasurementState == MeasurementState.Paused;

            // Adds the device's unattached annotations to the project, showing the attach option
            // only when the measurement state allows it.
            foreach (var unAttachedAnnots in startTimeUnAttachedSLMList)
            {
                unAttachedAnnots.AnnotationInstance.Status = canAttachState ? AnnotationStatus.CanAttachSLM : AnnotationStatus.SLM;
                _projectService?.CurrentProject?.Annotations.Add(unAttachedAnnots.AnnotationInstance);
            }

            // Recomputes UnsyncedItems after the retry items are queued.
            SetSyncStatus();
        }

        /// <summary>
        /// Re-queues annotations whose device folder is already stored in DestinationOnSLM.
        /// DestinationPathKnown is true, so ConsumeItemAsync uploads to that folder without asking
        /// the device. Markers are skipped.
        /// </summary>
        protected virtual void QueueUnattachedItems(List<Annotation> unAttacedAnnotationsLeftOver)
        {
            foreach (var item in unAttacedAnnotationsLeftOver)
            {
                if (item.Type == AnnotationType.Markers)
                {
                    continue;
                }

                var newannot = new AnnotationInfo
                {
                    FilePathOnDisk = item.Value,
                    AnnotationMetaDataFilePath = item.AnnotationMetaDataFilePath,
                    DestinationFolder = item.DestinationOnSLM,
                    ParentId = item.ParentId,
                    AnnotationId = item.Id,
                    DestinationPathKnown = true,
                    FromOtherMeasurements = item.FromOtherMeasurements
                };

                var queueCount = MQueue.Count;
                // TryAdd waits up to 100 ms. A cancelled token would make it throw, so it is not
                // called after a cancel. UnsyncedItems is set whether or not the add happened.
                if (queueCount < SQueueMaxCount && !CancellationTokenSource.IsCancellationRequested) MQueue.TryAdd(newannot, 100, CancellationTokenSource.Token);
                UnsyncedItems = true;
            }
        }

        /// <summary>
        /// Only desktop device types react to this event, retrying everything recorded while
        /// disconnected. On other device types this event does nothing here.
        /// </summary>
        private async void WebXiServiceOnConnected(object sender, EventArgs eventArgs)
        {
            if (_deviceInfo.DeviceType == DeviceType.Desktop) await HandleConnectAsync(_unAttachedAnnotsDorribexDisconnected).ConfigureAwait(false);
        }

        /// <summary>
        /// A new token source is created first because HandleDisconnect cancelled the previous one;
        /// with the old token, ConsumeDataAsync would exit at once. With a non-empty list, the
        /// items are shown as Uploading and retried. Otherwise the device's unattached annotations
        /// are just added to the project. The routing mode is then recomputed from the device
        /// state.
        /// </summary>
        protected virtual async Task HandleConnectAsync(List<Annotation> annotList)
        {
            CancellationTokenSource = new CancellationTokenSource();

            if (annotList != null && annotList.Count != 0)
            {
                AddProgressInfo(annotList);
                await UploadFailedDisconnectedAnnotationsAsync(annotList).ConfigureAwait(false);
            }
            else
            {
                var startTimeUnAttachedSLMList = await WebXi.Master.GetAllUnAttachedAnnotationsFromSlm().ConfigureAwait(false);
                foreach (var unAttachedAnnots in startTimeUnAttachedSLMList)
                {
                    _projectService.CurrentProject?.Annotations.Add(unAttachedAnnots.AnnotationInstance);
                }
            }

            AssignAnnotationActionForConnected();
            // StartNew with an async lambda returns a Task of Task, and Unwrap yields the inner
            // task. LongRunning covers only the part before the first await. The result is not
            // awaited, so HandleConnectAsync completes while the loop keeps running until its
            // token is cancelled.
            Task.Factory.StartNew(async () =>
                {

                    try
                    {
                        if (CancellationTokenSource != null) await ConsumeDataAsync(CancellationTokenSource.Token).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Mvx.IoCProvider.Resolve<ILogger>().LogError("UploadService: ConsumeDataAsync failed with exception: {0}",
                            ex.ToString());

                    }
                }
                , CancellationToken.None,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default).Unwrap();
        }

        /// <summary>
        /// async void, so HandleConnectAsync goes on to the retry without waiting for the Uploading
        /// status to be applied on the main thread.
        /// </summary>
        private async void AddProgressInfo(List<Annotation> annotList)
        {
            await _mainThreadAsyncDispatcher.ExecuteOnMainThreadAsync(() =>
            {
                foreach (var item in annotList)
                {
                    item.Status = AnnotationStatus.Uploading;
                }
            }, true).ConfigureAwait(false);

        }

        /// <summary>
        /// Removes the attach option by turning CanAttachSLM and CanAttachLocally into SLM on the
        /// main thread. Nothing happens without a current project.
        /// </summary>
        private async void RemoveAttachButton()
        {
            if (_projectService?.CurrentProject == null) return;
            await _mainThreadAsyncDispatcher.ExecuteOnMainThreadAsync(() =>
            {

                foreach (var itemAnnotation in _projectService.CurrentProject?.Annotations)
                {
                    if (itemAnnotation.Status == AnnotationStatus.CanAttachSLM || itemAnnotation.Status == AnnotationStatus.CanAttachLocally) itemAnnotation.Status = AnnotationStatus.SLM;

                }
            }, true).ConfigureAwait(false);
        }

        /// <summary>
        /// Handles measurement-service state changes. The project service is resolved from the IoC
        /// container if it was not injected. Running links pending unattached items, and
        /// ResultLoaded switches to file mode. Reset coming from a finished or loaded result
        /// detaches the current measurement's annotation list.
        /// </summary>
        private async void MeasService_OnMeasurementState(object sender, MeasurementStateEventArgs e)
        {
            if (_projectService == null)
            {
                _projectService = Mvx.IoCProvider.Resolve<IProjectService>();
            }

            var measurementState = e.MeasurementState;
            switch (measurementState)
            {
                case MeasurementState.Running:
                    await HandleStateChangedToRunningAsync(e.MeasurementState).ConfigureAwait(false);
                    break;

                case MeasurementState.ResultLoaded:
                    HandleResultLoadedState(e.MeasurementState);
                    break;

                case MeasurementState.Reset:
                    {
                        // Only a Reset out of ResultMeasured or ResultLoaded has work to do. A
                        // Reset from any other state, including the Undefined used when priming,
                        // is ignored.
                        if (e.OldMeasurementState == MeasurementState.ResultMeasured || e.OldMeasurementState == MeasurementState.ResultLoaded)
                        {
                            AnnotationsAs = SendAnnotationsAs.SendAsUnAttached;
                            // Right after recovering from a temporary loss, the metadata is kept
                            // so its pending items can still be retried under their measurement;
                            // only the routing mode changes.
                            if (!((CurrentQuality == ConnectionQuality.Stable || CurrentQuality == ConnectionQuality.HighLatency) &&
                                _previousQuality == ConnectionQuality.ConnectionTemporarilyLost))
                            {
                                // The previous measurement's files are cleaned up on device types
                                // other than Phone.
                                if (WebXi.Master.DeviceInfo.DeviceType != DeviceType.Phone)
                                {
                                    _markerSemaphore.Wait();
                                    SaveAndLoad.CleanUpPreviousMeasurementFiles(_projectService.CurrentProject);
                                    _markerSemaphore.Release();
                                }
                                // Pending items of the finished measurement move into the project
                                // list flagged FromOtherMeasurements, so a later retry queues them
                                // without matching. Distinct drops repeated references to the same
                                // instance.
                                var stableAnnotationsList = _projectService.CurrentProject?.CurrentMeasurement?.AnnotationsMetadata.Where(a => a.LinkState == Annotation.AnnotationState.Pending)
                                    .Distinct().ToList();
                                if (stableAnnotationsList != null)
                                {
                                    foreach (var annot in stableAnnotationsList)
                                    {
                                        annot.FromOtherMeasurements = true;
                                        _projectService.CurrentProject?.Annotations.Add(annot);
                                    }
                                }

                                _projectService.CurrentProject?.CurrentMeasurement?.AnnotationsMetadata.Clear();
                                RemoveAttachButton();
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Device state handler. Not connected means a full disconnect. Paused or ResultMeasured
        /// restores the attach option and routes new annotations to the previous measurement. Reset
        /// marks not-yet-uploaded annotations with a parent as belonging to another measurement
        /// before HandleReset.
        /// </summary>
        private void WebXiService_OnStateChanged(object sender, WebXiStateChangedEventArgs e)
        {
            if (!WebXi.Master.Connected)
            {
                HandleDisconnect(false);
            }
            else if (e.State == MeasurementState.Paused || e.State == MeasurementState.ResultMeasured)
            {
                AddAttachButton(e.State);
                AnnotationsAs = SendAnnotationsAs.SendAsPreviousMeasurement;
            }
            else if (e.State == MeasurementState.Reset && _projectService?.CurrentProject != null)
            {
                // ParentId not Guid.Empty and Uploaded false picks annotations that were bound to
                // a measurement but never reached the device.
                foreach (var item in _projectService.CurrentProject.Annotations.Where(p=> p.ParentId!= Guid.Empty && !p.Uploaded))
                {
                    item.FromOtherMeasurements = true;
                }
                HandleReset();
            }
        }

        /// <summary>
        /// Removes only Attached entries from the current measurement's metadata, so Pending ones
        /// stay for a retry, and then removes the attach option.
        /// </summary>
        private void HandleReset()
        {
            AnnotationsAs = SendAnnotationsAs.SendAsUnAttached;

            // ToList materialises the matches so Remove in the loop below does not modify the
            // collection being enumerated.
            var attachedAnnotations = _projectService?.CurrentProject?.CurrentMeasurement?.AnnotationsMetadata
                .Where(p => p.LinkState == Annotation.AnnotationState.Attached).ToList();

            if (attachedAnnotations != null)
            {
                foreach (var item in attachedAnnotations)
                {
                    _projectService?.CurrentProject?.CurrentMeasurement?.AnnotationsMetadata.Remove(item);
                }
            }
            RemoveAttachButton();
        }

        /// <summary>
        /// Switches to file mode. The current measurement's metadata is cleared unless the
        /// connection has just recovered from a temporary loss, then the attach option is refreshed
        /// for ResultLoaded.
        /// </summary>
        private void HandleResultLoadedState(MeasurementState measurementState)
        {
            AnnotationsAs = SendAnnotationsAs.SendToFile;

            if (CurrentQuality == ConnectionQuality.Stable || CurrentQuality == ConnectionQuality.HighLatency)
            { // If current connection is stable and previously connection was lost, do not clear the data, it will be used to attach/upload
                if (_previousQuality != ConnectionQuality.ConnectionTemporarilyLost) _projectService?.CurrentProject?.CurrentMeasurement?.AnnotationsMetadata.Clear();
            }
            else _projectService?.CurrentProject?.CurrentMeasurement?.AnnotationsMetadata.Clear();

            AddAttachButton(measurementState);
        }

        /// <summary>
        /// Routes new annotations straight to the running measurement. Unattached annotations made
        /// while connected are moved under it before the attach option is refreshed.
        /// </summary>
        private async Task HandleStateChangedToRunningAsync(MeasurementState measurementState)
        {
            AnnotationsAs = SendAnnotationsAs.SendImmediately;
            if (UnAttachedAnnotsDorribexConnected.Count != 0)
            {
                await LinkUnAttachedToRunningMeasurementAsync().ConfigureAwait(false);
            }
            AddAttachButton(measurementState);
        }

        /// <summary>
        /// The unattached list is taken on the calling thread, and the status change runs on the
        /// main thread. With no project it returns early.
        /// </summary>
        private async void AddAttachButton(MeasurementState measurementState)
        {
            var canAttachState = measurementState == MeasurementState.ResultLoaded ||
                                 measurementState == MeasurementState.ResultMeasured ||
                                 measurementState == MeasurementState.Running ||
                                 measurementState == MeasurementState.Paused;

            var unAttached = _projectService?.CurrentProject?
                .Annotations
                .Where(s => s.LinkState == Annotation.AnnotationState.UnAttached)
                .ToList();

            if (unAttached == null) return;

            await _mainThreadAsyncDispatcher.ExecuteOnMainThreadAsync(() =>
            {
                foreach (var it in unAttached)
                {
                    if (it.Status == AnnotationStatus.Locally &&
                        it.Status == AnnotationStatus.CanAttachLocally &&
                        (it.Status == AnnotationStatus.SLMLocally || it.FromOtherMeasurements || it.MadeWhileDisconnected)) continue;

                    // Example: with state Paused an UnAttached annotation becomes CanAttachSLM;
                    // with Reset it becomes SLM.
                    it.Status = canAttachState ? AnnotationStatus.CanAttachSLM : AnnotationStatus.SLM;
                }
            }, true).ConfigureAwait(false);
        }

        /// <summary>
        /// A disconnect event is handled as a full disconnect, which keeps only pending
        /// annotations.
        /// </summary>
        private void WebXiServiceOnDisconnected(object sender, EventArgs eventArgs)
        {
            HandleDisconnect(false);
        }

        /// <summary>
        /// Entry point for a new annotation file. With a good connection, the device folder for
        /// meas is looked up first. PrepareAnnotationForQueue then copies the file and records the
        /// annotation. When disconnected or temporarily lost, it returns null after updating the
        /// sync flag, and the annotation waits locally for a reconnect. Otherwise the info is
        /// queued when under the cap and returned.
        /// </summary>
        public async Task<AnnotationInfo> EnqueueAnnotation(string path, AnnotationType type, TimeSpan? duration = null, Measurement meas = null)
        {
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "AddingAnnotation",
                new { Type = type.ToString(), Duration = duration }));

            string dateStr = null;

            if (WebXi != null && WebXi.Master.Connected && (CurrentQuality == ConnectionQuality.Stable || CurrentQuality == ConnectionQuality.HighLatency))
            {
                await Task.Delay(1000).ConfigureAwait(false);
                // dateStr stays null when the connection is not Stable or HighLatency; the running
                // and loaded-file routes then store a null DestinationOnSLM.
                dateStr = await GetAnnotationsFolderAsync(meas).ConfigureAwait(false);
            }

            PrepareAnnotationForQueue(out var newAnnot, path, type, dateStr, duration, meas);

            if (!WebXi.Master.Connected || CurrentQuality == ConnectionQuality.ConnectionTemporarilyLost)
            {
                SetSyncStatus();
                return null;
            }
            var queueCount = MQueue.Count;
            if (queueCount < SQueueMaxCount) MQueue.TryAdd(newAnnot, 100, CancellationTokenSource.Token);
            UnsyncedItems = true;
            return newAnnot;
        }

        /// <summary>
        /// Builds the device folder for an annotation. The device start time is Unix seconds
        /// converted to UTC. If meas is given, differs from that start time and does not start in
        /// 1970, the folder comes from the device's node path for meas. Otherwise it is derived
        /// from the device start time, and null is returned when nothing applies.
        /// </summary>
        private async Task<string> GetAnnotationsFolderAsync(Measurement meas)
        {
            var status = await WebXi.Master.ReadStatusAsync().ConfigureAwait(false);
            var startTime = DateTimeOffset.FromUnixTimeSeconds(status.StartTime!.Value).UtcDateTime;

            if (meas != null && startTime != meas.StartDateTimeOffset && meas.StartDateTimeOffset.DateTime.Year != 1970)
            {
                var measNode = await WebXi.Master.FindMeasurementNodeAsync(meas.StartDateTimeOffset.DateTime, meas.MeasurementNumber).ConfigureAwait(false);
                // The date part is the text between the last '/' and the first '$'. Example: for
                // "x/ABCDEFGHIJ_klm$1" dateString is "ABCDEFGHIJ_klm", its first ten characters
                // "ABCDEFGHIJ" form the parent, and the result is "ABCDEFGHIJ/ABCDEFGHIJ_klm".
                var indexOfBreak = measNode.IndexOf('$');
                var startIndexOfdate = measNode.LastIndexOf('/');
                var length = (indexOfBreak - startIndexOfdate) - 1;

                // Length is -1 when the path has neither '$' nor '/'; then no folder is built and
                // null is returned.
                if (length != -1)
                {
                    var dateString = measNode.Substring(startIndexOfdate + 1, length);
                    var monthString = dateString.Substring(0, 10);
                    return monthString + "/" + dateString;
                }
            }
            else
            {
                if (!startTime.Equals(DateTime.MinValue))
                    return GetFolderFromStartTime(startTime.Year, startTime.Month, startTime.Day,
                        startTime.Hour, startTime.Minute, startTime.Second);
            }

            return null;
        }

        /// <summary>
        /// Called for an annotation recorded while disconnected, to keep it for the next connect.
        /// It does not touch MQueue. It is ignored just after a recovery and for annotations not
        /// MadeWhileDisconnected. DestinationOnSLM becomes the directory from the "UnAttached"
        /// segment on, e.g. "p\UnAttached\X" gives "UnAttached\X".
        /// </summary>
        public void EnqueuePendingAnnotations(Annotation annotation)
        {
            if ((CurrentQuality == ConnectionQuality.Stable || CurrentQuality == ConnectionQuality.HighLatency) && _previousQuality == ConnectionQuality.ConnectionTemporarilyLost) return;
            if (!annotation.MadeWhileDisconnected) return; //Don't queue if that was a intermediate annotation
            var directory = System.IO.Path.GetDirectoryName(annotation.Value);
            if (directory != null && directory.Contains(UnAttached))
            {
                annotation.DestinationOnSLM = directory.Substring(directory.IndexOf(UnAttached, StringComparison.Ordinal));
            }

            _unAttachedAnnotsDorribexDisconnected.Add(annotation);
        }

        /// <summary>
        /// Creates the local copy and the Annotation and chooses its collection. When connected and
        /// not temporarily lost, markers with a known measurement go to that measurement, and other
        /// types follow AnnotationsAs. A mode not listed in the switch leaves newAnnot null. When
        /// the device is unreachable, the annotation is stored as unattached and Locally, with the
        /// device serial number.
        /// </summary>
        private void PrepareAnnotationForQueue(out AnnotationInfo newAnnot, string path, AnnotationType type, string destinationDir, TimeSpan? duration = null, Measurement meas = null)
        {
            newAnnot = null;

            if (WebXi != null && WebXi.Master.Connected && CurrentQuality != ConnectionQuality.ConnectionTemporarilyLost)
            {
                if (type == AnnotationType.Markers && meas != null)
                {
                    newAnnot = PopulateAnnoationInfoForKnownMeasurement(meas, destinationDir, path, type);
                }
                else
                {
                    switch (AnnotationsAs)
                    {
                        case SendAnnotationsAs.SendImmediately:
                        case SendAnnotationsAs.SendAsPreviousMeasurement:
                            {
                                // Running or previous-measurement mode adds the annotation to the
                                // current measurement's metadata with the folder resolved by the
                                // caller. The info keeps the "Running" marker, so the consumer
                                // asks the device for the real folder.
                                newAnnot = PopulateMetaDataForRunningMeasurement(out var annot, path, type,
                                    duration);
                                annot.Status = AnnotationStatus.Uploading;
                                annot.DestinationOnSLM = destinationDir;
                                _projectService.CurrentProject.CurrentMeasurement.AnnotationsMetadata?.Add(annot);
                                break;
                            }
                        case SendAnnotationsAs.SendAsUnAttached:
                            {
                                // The unattached folder chosen in HandleUnAttachedAnnotations goes
                                // into the info; a device state of Running or ResultMeasured at
                                // upload time still makes the consumer resolve a measurement
                                // folder.
                                newAnnot = HandleUnAttachedAnnotations(out var annot, path, type, duration);
                                newAnnot.DestinationFolder = annot.DestinationOnSLM;
                                annot.Status = AnnotationStatus.Uploading;
                                _projectService?.CurrentProject?.Annotations?.Add(annot);
                                break;
                            }
                        case SendAnnotationsAs.SendToFile:
                            {
                                // Loaded-file mode keeps the "LoadedFile" marker in the info,
                                // which makes GetExactDestinationFolderPathAsync always query the
                                // device start time.
                                newAnnot = HandleAnnotationForLoadedFile(out var annot, path, type, duration);
                                annot.Status = AnnotationStatus.Uploading;
                                annot.DestinationOnSLM = destinationDir;
                                _projectService?.CurrentProject?.CurrentMeasurement?.AnnotationsMetadata?.Add(annot);
                                break;
                            }
                    }
                }
            }
            else
            {
                // Offline path: MadeWhileDisconnected is set again after creation, because an
                // annotation made during a temporary loss can still report Connected.
                newAnnot = HandleUnAttachedAnnotations(out var annot, path, type, duration);
                annot.SlmSerialNumber = WebXi.Master.DORRIBEXDeviceInformation?.SerialNumber;
                _projectService?.CurrentProject?.Annotations?.Add(annot);
                annot.Status = AnnotationStatus.Locally;
                annot.MadeWhileDisconnected = true;
            }
        }

        /// <summary>
        /// Returns null for non-marker types or an empty path. Otherwise the file is copied under
        /// meas, and the info gets DestinationPathKnown true with "Attached/" plus the given
        /// folder, so the consumer uploads there directly. The annotation is added to both
        /// Annotations and AnnotationsMetadata of meas.
        /// </summary>
        private AnnotationInfo PopulateAnnoationInfoForKnownMeasurement(Measurement meas, string destinationFolder, string path, AnnotationType type)
        {
            if (type != AnnotationType.Markers || string.IsNullOrEmpty(path)) return null;

            var newAnnot = PopulateMetaDataForRunningMeasurement(out var annot, path: path, type, meas: meas);
            newAnnot.DestinationPathKnown = true;
            newAnnot.DestinationFolder = Attached + "/" + destinationFolder;
            annot.DestinationOnSLM = Attached + "/" + destinationFolder;
            meas.Annotations?.Add(annot);
            meas.AnnotationsMetadata?.Add(annot);

            return newAnnot;
        }

        /// <summary>
        /// Copies the file into the project's unattached folder as &lt;new
        /// Guid&gt;&lt;extension&gt;, falling back to ProjectsBaseFolder when SaveAndLoad returns
        /// no folder. The fresh Guid name means File.Copy never meets an existing target. The
        /// annotation is sorted into the disconnected or the connected unattached list, and its
        /// metadata is saved.
        /// </summary>
        private AnnotationInfo HandleUnAttachedAnnotations(out Annotation annotation, string path, AnnotationType type, TimeSpan? duration)
        {
            var dateTimeFolder = GetUnAttachedDestination();
            var directory = SaveAndLoad.GetUnAttachedAnnotationFolder(_projectService.CurrentProject, dateTimeFolder);
            if (string.IsNullOrEmpty(directory)) directory = System.IO.Path.Combine(SaveAndLoad.ProjectsBaseFolder, dateTimeFolder);
            var extension = new FileInfo(path).Extension;
            var id = Guid.NewGuid();
            var newthis = id + extension;
            var newpath = System.IO.Path.Combine(directory, newthis);
            newpath = WebXi.Master.HandlePathForDeviceType(newpath);

            if (!System.IO.Directory.Exists(directory)) System.IO.Directory.CreateDirectory(directory);
            System.IO.File.Copy(path, newpath);
            annotation = new Annotation
            {
                Name = $"{type} {newthis}",
                Id = id,
                ParentId = _projectService.CurrentProject.Id,
                Type = type,
                Time = DateTime.UtcNow + (WebXi.Master.DORRIBEXDeviceInformation == null ? TimeSpan.FromSeconds(0) : WebXi.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset),
                Value = newpath,
                Duration = duration ?? TimeSpan.Zero,
                AnnotationMetaDataFilePath = null,
                LinkState = Annotation.AnnotationState.Pending,
                DestinationOnSLM = directory,
                MadeWhileDisconnected = !WebXi.Master.Connected,
                Uploaded = false
            };
            // DestinationOnSLM was first set to the local directory; here it is replaced by the
            // device-relative "UnAttached/<timestamp>" folder used for uploads.
            annotation.DestinationOnSLM = dateTimeFolder;
            if (CurrentQuality == ConnectionQuality.ConnectionTemporarilyLost || annotation.MadeWhileDisconnected)
            {
                _unAttachedAnnotsDorribexDisconnected.Add(annotation);
            }
            else
            {
                UnAttachedAnnotsDorribexConnected.Add(annotation);
            }
            SaveAndLoad.SaveAnnotationMetadata(annotation);
            // DestinationPathKnown is false, so ConsumeItemAsync passes DestinationFolder through
            // GetExactDestinationFolderPathAsync, which keeps it unless the device is in a
            // measuring state.
            return new AnnotationInfo
            {

                FilePathOnDisk = annotation.Value,
                AnnotationMetaDataFilePath = annotation.AnnotationMetaDataFilePath,
                DestinationFolder = dateTimeFolder,
                ParentId = annotation.ParentId,
                AnnotationId = annotation.Id,
                DestinationPathKnown = false
            };
        }
        /// <summary>
        /// Uses local time (DateTime.Now), giving "UnAttached/yyyy_MM_dd_HH_mm_ss" adjusted by
        /// HandlePathForDeviceType. Each call makes a new folder name to the second.
        /// </summary>
        private string GetUnAttachedDestination()
        {
            var startTime = DateTime.Now;
            var subPath = System.IO.Path.Combine(UnAttached, GetFolderForUnAttachedAnnotations(startTime.Year, startTime.Month, startTime.Day, startTime.Hour, startTime.Minute, startTime.Second));

            return WebXi.Master.HandlePathForDeviceType(subPath);
        }

        /// <summary>
        /// Attaches an already uploaded unattached annotation to the device's current measurement.
        /// The file is moved on the device from DestinationOnSLM to
        /// "Attached/&lt;day&gt;/&lt;day&gt;_&lt;time&gt;" with forward slashes, and the local
        /// lists are then updated on the main thread.
        /// </summary>
        public async Task MoveUnAttachedToCurrentMeasurement(Annotation annotation)
        {
            var status = await WebXi.Master.ReadStatusAsync().ConfigureAwait(false);
            var startTime = DateTimeOffset.FromUnixTimeSeconds(status.StartTime!.Value).UtcDateTime;

            if (startTime != DateTime.MinValue)
            {
                var subPath = System.IO.Path.Combine(Attached,
                    GetFolderFromStartTime(startTime.Year, startTime.Month, startTime.Day,
                        startTime.Hour,
                        startTime.Minute, startTime.Second)).Replace(@"\", "/");

                await WebXi.Master.MoveFileAsync(annotation.DestinationOnSLM, subPath).ConfigureAwait(false);
                await _mainThreadAsyncDispatcher.ExecuteOnMainThreadAsync(() =>
                {
                    RefreshUI(annotation, subPath);
                }, true).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Iterates over a copy so Remove can run inside the loop, and every entry with the same Id
        /// is removed.
        /// </summary>
        public void RemoveAnnotionFromUnAttachedList(Annotation annotation)
        {
            if (_unAttachedAnnotsDorribexDisconnected == null) return;
            var uploadedList = _unAttachedAnnotsDorribexDisconnected.ToList();
            foreach (var annot in uploadedList)
            {
                if (annot.Id == annotation.Id) _unAttachedAnnotsDorribexDisconnected.Remove(annot);
            }

        }

        /// <summary>
        /// Moves the connected-while-unattached annotations under the running measurement. Because
        /// &amp;&amp; binds tighter than ||, the filter keeps every type except Project,
        /// ProjectList, ProjectGroupList and Checklist, and also keeps TemplateList.
        /// </summary>
        private async Task LinkUnAttachedToRunningMeasurementAsync()
        {
            if (UnAttachedAnnotsDorribexConnected.Count == 0 || _projectService.CurrentProject == null) return;

            var annotList = UnAttachedAnnotsDorribexConnected
                .Where(a => a.Type != AnnotationType.Project &&
                       a.Type != AnnotationType.ProjectList &&
                       a.Type != AnnotationType.ProjectGroupList &&
                       a.Type != AnnotationType.Checklist ||
                       a.Type == AnnotationType.TemplateList)
                .ToList();

            foreach (var annotation in annotList)
            {
                // The "Move" marker makes GetExactDestinationFolderPathAsync query the device
                // start time whenever connected, giving "Attached/<day>/<day>_<time>" or null.
                var newAnnot = new AnnotationInfo
                {
                    DestinationFolder = "Move",
                    DestinationPathKnown = false
                };
                var destinationStartTimeFolder = await GetExactDestinationFolderPathAsync(newAnnot).ConfigureAwait(false);
                annotation.ParentId = _projectService.CurrentProject.CurrentMeasurement.Id;

                // Both comparisons are null checks. The device move runs only when the annotation
                // has a device path and a target folder was resolved.
                if (!string.Equals(annotation.DestinationOnSLM, null, StringComparison.Ordinal) &&
                    !string.Equals(destinationStartTimeFolder, null, StringComparison.Ordinal))
                    await WebXi.Master.MoveFileAsync(annotation.DestinationOnSLM, destinationStartTimeFolder).ConfigureAwait(false);

                _refreshUIList.Add(new RefreshUIInfo(annotation, destinationStartTimeFolder));
            }
            UnAttachedAnnotsDorribexConnected.Clear();

            foreach (var itemInfo in _refreshUIList)
            {
                RefreshUI(itemInfo.Annotation, itemInfo.DestinationStartTimeFolder);
            }
        }

        /// <summary>
        /// Pairs an annotation with the device folder it was moved to, so RefreshUI can be applied
        /// after all moves are done.
        /// </summary>
        public class RefreshUIInfo
        {
            public string DestinationStartTimeFolder { get; private set; }
            public Annotation Annotation { get; private set; }

            public RefreshUIInfo(Annotation annotation, string destinationStartTimeFolder)
            {
                DestinationStartTimeFolder = destinationStartTimeFolder;
                Annotation = annotation;
            }
        }

        /// <summary>
        /// Looks the annotation up by Id in the project list first, then in the measurement
        /// metadata. It marks the annotation Attached with status SLM, removes it from the project
        /// list, sets ValueOnDORRIBEX to AppDataPath/folder/file name and adds it to the metadata.
        /// Nothing happens when neither list has the Id.
        /// </summary>
        private void RefreshUI(Annotation annotation, string destinationStartTimeFolder)
        {
            var unattachedAnnotation = _projectService.CurrentProject.Annotations.FirstOrDefault(s => s.Id == annotation.Id) ?? 
                                       _projectService.CurrentProject.CurrentMeasurement.AnnotationsMetadata.FirstOrDefault(s => s.Id == annotation.Id);
            if (unattachedAnnotation == null) return;

            unattachedAnnotation.LinkState = Annotation.AnnotationState.Attached;
            unattachedAnnotation.Status = AnnotationStatus.SLM;
            _projectService.CurrentProject.Annotations.Remove(unattachedAnnotation);

            var lastSubPathvalue = System.IO.Path.GetFileName(annotation.File);
            if (destinationStartTimeFolder != null && lastSubPathvalue != null)
            {
                unattachedAnnotation.ValueOnDORRIBEX = System.IO.Path.Combine(AppDataPath, destinationStartTimeFolder, lastSubPathvalue);
                unattachedAnnotation.ValueOnDORRIBEX = WebXi.Master.HandlePathForDeviceType(unattachedAnnotation.ValueOnDORRIBEX);
            }
            _projectService.CurrentProject.CurrentMeasurement.AnnotationsMetadata.Add(unattachedAnnotation);
        }

        /// <summary>
        /// Long-running consumer. Each pass drops finished tasks and, at the parallel limit, awaits
        /// any running upload. Otherwise it blocks on TryTake until an item or a cancel. A cancel
        /// is caught inside the loop and ends it through the while condition, and any other
        /// exception ends the loop silently through the outer catch.
        /// </summary>
        private async Task ConsumeDataAsync(CancellationToken cancellationToken)
        {
            try
            {
                List<Task> tasks = new List<Task>();

                while (!cancellationToken.IsCancellationRequested)
                {
                    CleanCompletedTasks(tasks);

                    if (tasks.Count >= _numberOfParallelConsumers)
                    {
                        if (!tasks.Any()) continue;

                        var temp = tasks.Select(x => x).ToArray();
                        var completedTask = await Task.WhenAny(temp).ConfigureAwait(false);
                        // Task.WhenAny returns one of the same task instances, so Single finds
                        // exactly that entry to remove.
                        var t = tasks.Single(x => x == completedTask);

                        tasks.Remove(t);
                        continue;
                    }

                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // A timeout of -1 waits without limit. Cancelling the token throws
                        // OperationCanceledException, which the catch below absorbs.
                        if (!MQueue.TryTake(out var nextItem, -1, cancellationToken))
                        {
                            continue;
                        }

                        // An item without a local file path is dropped without an upload or a
                        // status update.
                        if (nextItem.FilePathOnDisk != null)
                        {
                            tasks.Add(ConsumeItemAsync(nextItem, cancellationToken));
                        }

                        nextItem = null;
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// ToArray snapshots the completed tasks so removing them does not change the sequence
        /// being enumerated.
        /// </summary>
        private static void CleanCompletedTasks(List<Task> tasks)
        {
            foreach (var task in tasks.Where(t => t.IsCompleted).ToArray())
            {
                tasks.Remove(task);
            }
        }

        /// <summary>
        /// Uploads one item, then reports the result on the main thread. If the token is already
        /// cancelled, it returns before any status change, so the annotation stays as it was.
        /// Upload errors are logged and shown as UploadedFailed instead of propagating into the
        /// consumer loop.
        /// </summary>
        protected async Task ConsumeItemAsync(AnnotationInfo annotationInfo, CancellationToken cancellationToken)
        {
            string dayDateTimeFolder = null;
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var hasUploadFailed = false;
            try
            {
                if (annotationInfo.DestinationPathKnown)
                {
                    dayDateTimeFolder = annotationInfo.DestinationFolder;
                }
                else
                {
                    dayDateTimeFolder = await GetExactDestinationFolderPathAsync(annotationInfo).ConfigureAwait(false);
                }

                // Records the resolved folder for a later re-upload before the null fallback
                // below, so it receives the folder exactly as resolved, which may be null.
                SaveAndLoad.AddDestinationPathForReUpload(annotationInfo.AnnotationMetaDataFilePath, dayDateTimeFolder);

                // Without a resolvable folder, the file goes into a fresh "UnAttached/<timestamp>"
                // folder, and UpdateUploadStatus then treats it as unattached.
                if (dayDateTimeFolder == null) dayDateTimeFolder = GetUnAttachedDestination();
                await UploadFileAsync(annotationInfo, dayDateTimeFolder, cancellationToken).ConfigureAwait(false);

            }
            catch (Exception ex)
            {
                hasUploadFailed = true;
                Mvx.IoCProvider.Resolve<ILogger>().LogError("UploadService: Upload of Annotations failed with ex: {0}",
                        ex.ToString());
            }
            await _mainThreadAsyncDispatcher.ExecuteOnMainThreadAsync(() =>
            {
                UpdateUploadStatus(annotationInfo.AnnotationId, annotationInfo.ParentId, annotationInfo.FilePathOnDisk, dayDateTimeFolder, hasUploadFailed, annotationInfo.FromOtherMeasurements);
            }, true).ConfigureAwait(false);
            SetSyncStatus();
        }

        /// <summary>
        /// Virtual with an optional client so a derived class can send to a client other than
        /// Master. The destination is passed through that client's HandlePathForDeviceType.
        /// </summary>
        protected virtual async Task UploadFileAsync(AnnotationInfo annotationInfo, string dateTimeFolder, CancellationToken cancellationToken, IWebxiServiceClient client = null)
        {
            if (client == null)
                client = this.WebXi.Master;

            await client.UploadFileAsync(annotationInfo.FilePathOnDisk, annotationInfo.AnnotationMetaDataFilePath, client.HandlePathForDeviceType(dateTimeFolder), cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Applies an upload result to the matching Pending annotation in the project list or the
        /// measurement metadata. A failure marks it UploadedFailed. A success removes it from the
        /// project list and sets Uploaded and ValueOnDORRIBEX. An unattached folder re-adds it to
        /// the project list as UnAttached, and the current measurement's own annotation becomes
        /// Attached in its metadata.
        /// </summary>
        public virtual void UpdateUploadStatus(Guid annotId, Guid parentId, string filePathOnDisk, string dayDateTimeFolder, bool hasUploadFailed, bool fromOtherMeasurements)
        {
            // Null when the folder is null, true when the folder contains "UnAttached". Example:
            // "UnAttached/X" gives true, and "Attached/A/B" gives false because the substring
            // check is case-sensitive.
            var unAttached = dayDateTimeFolder?.Contains(UnAttached);
            var annotationsList = _projectService.CurrentProject?.Annotations
                .Where(s => s.LinkState == Annotation.AnnotationState.Pending).ToList();
            var annotationsList1 = _projectService.CurrentProject
                ?.CurrentMeasurement?.AnnotationsMetadata.Where(s => s.LinkState == Annotation.AnnotationState.Pending).ToList();

            annotationsList?.AddRange(annotationsList1 ?? new List<Annotation>());

            // Matching compares only the file-name part of a.File with that of the uploaded path;
            // the first pending match wins.
            var annotation = annotationsList?.FirstOrDefault(a => Path.GetFileName(a.File)?.Equals(Path.GetFileName(filePathOnDisk)) ?? false);
            if (annotation == null)
            {
                return;
            }
            if (hasUploadFailed)
            {
                annotation.Status = AnnotationStatus.UploadedFailed;
                annotation.Uploaded = false;
            }
            else
            {
                AnnotationService.RemoveAnnotation(parentId, annotId, filePathOnDisk);
                _projectService.CurrentProject?.Annotations.Remove(annotation);

                var canAttachState = _measurementService.MeasurementState == MeasurementState.ResultLoaded ||
                                     _measurementService.MeasurementState == MeasurementState.ResultMeasured ||
                                     _measurementService.MeasurementState == MeasurementState.Running ||
                                     _measurementService.MeasurementState == MeasurementState.Paused;
                annotation.Uploaded = true;
                // Example: an upload into "UnAttached/X" while Paused yields CanAttachSLM. The
                // same upload after a Reset, or any upload to an Attached folder, yields SLM.
                annotation.Status =
                    unAttached is true && canAttachState
                        ? AnnotationStatus.CanAttachSLM
                        : AnnotationStatus.SLM;

                var fileName = System.IO.Path.GetFileName(filePathOnDisk);
                if (fileName != null && dayDateTimeFolder != null)
                {
                    annotation.ValueOnDORRIBEX = System.IO.Path.Combine(AppDataPath, dayDateTimeFolder, fileName);
                    annotation.ValueOnDORRIBEX = WebXi.Master.HandlePathForDeviceType(annotation.ValueOnDORRIBEX);
                }

                // A null folder leaves HasValue false, so the annotation takes the attached
                // branch.
                var isUnAttachedAnnotation = unAttached.HasValue;
                if (isUnAttachedAnnotation && unAttached.Value)
                {
                    annotation.LinkState = Annotation.AnnotationState.UnAttached;
                    _projectService.CurrentProject?.Annotations.Add(annotation);
                }
                else
                {
                    // Annotations from other measurements, or whose parent is not the current
                    // measurement, keep their LinkState and are not added to the metadata.
                    if (!annotation.FromOtherMeasurements && parentId == _projectService.CurrentProject?.CurrentMeasurement?.Id)
                    {
                        annotation.LinkState = Annotation.AnnotationState.Attached;
                        var metadata = _projectService.CurrentProject?.CurrentMeasurement?.AnnotationsMetadata;
                        if (metadata != null && !metadata.Contains(annotation)) metadata.Add(annotation);
                    }
                }

                // A successful upload takes the annotation off the disconnected list, which can
                // let SetSyncStatus clear UnsyncedItems.
                RemoveAnnotionFromUnAttachedList(annotation);
            }
        }

        /// <summary>
        /// Queries the device only when connected and either the device state is ResultMeasured or
        /// Running, or the folder is a "Running", "Move" or "LoadedFile" marker. Otherwise the
        /// stored folder is returned unchanged, e.g. "UnAttached/&lt;timestamp&gt;" while Paused.
        /// </summary>
        private async Task<string> GetExactDestinationFolderPathAsync(AnnotationInfo annotationInfo)
        {
            string dateStr = null;
            if (WebXi.Master.Connected && (WebXi.Master.State == MeasurementState.ResultMeasured || WebXi.Master.State == MeasurementState.Running || annotationInfo.DestinationFolder.Contains("Running") || annotationInfo.DestinationFolder.Contains("Move") || annotationInfo.DestinationFolder == "LoadedFile"))
            {
                await Task.Delay(1000).ConfigureAwait(false);

                var status = await WebXi.Master.ReadStatusAsync().ConfigureAwait(false);
                var startTime = DateTimeOffset.FromUnixTimeSeconds(status.StartTime!.Value).UtcDateTime;

                // A start time of 0 seconds converts to 1970 and is rejected, leaving the result
                // null.
                if (!startTime.Equals(DateTime.MinValue) && startTime.Year > 1970)
                {
                    dateStr = Path.Combine(Attached,
                        GetFolderFromStartTime(startTime.Year, startTime.Month, startTime.Day, startTime.Hour,
                            startTime.Minute, startTime.Second));
                }
            }
            else
            {
                dateStr = annotationInfo.DestinationFolder;
            }

            return dateStr;
        }

        /// <summary>
        /// Copies the file into the folder of meas (the current measurement when null) as &lt;new
        /// Guid&gt;&lt;extension&gt; and creates a Pending annotation under it. The info carries
        /// the "Running" marker with DestinationPathKnown false, so the folder is resolved at
        /// upload time.
        /// </summary>
        private AnnotationInfo PopulateMetaDataForRunningMeasurement(out Annotation annot, string path, AnnotationType type, TimeSpan? duration = null, Measurement meas = null)
        {
            if (meas == null) meas = _projectService.CurrentProject.CurrentMeasurement;
            var uploadService = new AnnotationInfo { FilePathOnDisk = path, DestinationFolder = "Running", DestinationPathKnown = false };

            var directory = SaveAndLoad.GetAnnotationFolder(_projectService.CurrentProject, meas.Id);
            var extension = new FileInfo(path).Extension;
            var id = Guid.NewGuid();
            var newthis = id + extension;
            var newpath = System.IO.Path.Combine(directory, newthis);
            newpath = WebXi.Master.HandlePathForDeviceType(newpath);

            if (!System.IO.Directory.Exists(directory)) System.IO.Directory.CreateDirectory(directory);
            System.IO.File.Copy(path, newpath);
            var annotation = new Annotation
            {
                Name = $"{type} {newthis}",
                Id =  id ,
                ParentId = meas.Id,
                Type = type,
                Time = DateTime.UtcNow + WebXi.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset,
                Value = newpath,
                Duration = duration ?? TimeSpan.Zero,
                LinkState = Annotation.AnnotationState.Pending,
                Uploaded = false
            };
            SaveAndLoad.SaveAnnotationMetadata(annotation);

            
            annot = annotation;
            // The metadata path and FilePathOnDisk are read from the annotation after
            // SaveAnnotationMetadata, replacing the original path passed in.
            uploadService.AnnotationMetaDataFilePath = annotation.AnnotationMetaDataFilePath;
            uploadService.FilePathOnDisk = annotation.File;
            uploadService.ParentId = annotation.ParentId;
            uploadService.AnnotationId = annotation.Id;
            return uploadService;
        }

        /// <summary>
        /// Same copy-and-record steps as the running case but always under the current measurement,
        /// and the info is tagged "LoadedFile" so the upload folder is taken from the device start
        /// time.
        /// </summary>
        private AnnotationInfo HandleAnnotationForLoadedFile(out Annotation annot, string path, AnnotationType type, TimeSpan? duration = null)
        {
            var directory = SaveAndLoad.GetAnnotationFolder(_projectService.CurrentProject, _projectService.CurrentProject.CurrentMeasurement.Id);
            var extension = new FileInfo(path).Extension;
            var id = Guid.NewGuid();
            var newthis = id + extension;
            var newpath = System.IO.Path.Combine(directory, newthis);
            newpath = WebXi.Master.HandlePathForDeviceType(newpath);

            if (!System.IO.Directory.Exists(directory)) System.IO.Directory.CreateDirectory(directory);
            System.IO.File.Copy(path, newpath);
            var annotation = new Annotation
            {
                Name = $"{type} {newthis}",
                Id = id,
                ParentId = _projectService.CurrentProject.CurrentMeasurement.Id,
                Type = type,
                Time = DateTime.UtcNow + WebXi.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset,
                Value = newpath,
                Duration = duration ?? TimeSpan.Zero,
                AnnotationMetaDataFilePath = null,
                LinkState = Annotation.AnnotationState.Pending,
                Uploaded = false
            };
            SaveAndLoad.SaveAnnotationMetadata(annotation);

            var anot = new AnnotationInfo
            {
                FilePathOnDisk = annotation.Value,
                AnnotationMetaDataFilePath = annotation.AnnotationMetaDataFilePath,
                ParentId = annotation.ParentId,
                AnnotationId = annotation.Id,
                DestinationPathKnown = false
            };
            annot = annotation;
            anot.DestinationFolder = "LoadedFile";

            return anot;
        }

        /// <summary>
        /// Builds "yyyy_MM_dd" + separator + "yyyy_MM_dd_HH_mm_ss", where the separator comes from
        /// Path.Combine and HandlePathForDeviceType. Example: hour 9, minute 5, second 7 gives a
        /// time part "09_05_07". The year is not padded.
        /// </summary>
        private string GetFolderFromStartTime(int startYear, int startMonth, int startDay, int startHour, int startMinute, int startSecond)
        {

            var stringMonth = startMonth.ToString();
            stringMonth = PrefixZeroToString(stringMonth);

            var stringDay = startDay.ToString();
            stringDay = PrefixZeroToString(stringDay);

            var stringHour = startHour.ToString();
            stringHour = PrefixZeroToString(stringHour);

            var stringMinute = startMinute.ToString();
            stringMinute = PrefixZeroToString(stringMinute);

            var stringSecond = startSecond.ToString();
            stringSecond = PrefixZeroToString(stringSecond);

            var startDate = startYear.ToString() + "_" + stringMonth + "_" + stringDay;
            var startSubDate = stringHour + "_" + stringMinute + "_" + stringSecond;

            var subPath = System.IO.Path.Combine(startDate, startDate);
            subPath = WebXi.Master.HandlePathForDeviceType(subPath);

            subPath = subPath + "_" + startSubDate;

            return subPath;
        }
        /// <summary>
        /// Public overload for callers holding a DateTime; the result is the bare
        /// "yyyy_MM_dd_HH_mm_ss" name without the "UnAttached" segment.
        /// </summary>
        public static string GetFolderForUnAttachedAnnotations(DateTime dt)
        {
            return GetFolderForUnAttachedAnnotations(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
        }

        /// <summary>
        /// Same padding as GetFolderFromStartTime but without the repeated day folder, so the
        /// result is a single path segment.
        /// </summary>
        protected static string GetFolderForUnAttachedAnnotations(int startYear, int startMonth, int startDay, int startHour, int startMinute, int startSecond)
        {
            var stringMonth = startMonth.ToString();
            stringMonth = PrefixZeroToString(stringMonth);

            var stringDay = startDay.ToString();
            stringDay = PrefixZeroToString(stringDay);

            var stringHour = startHour.ToString();
            stringHour = PrefixZeroToString(stringHour);

            var stringMinute = startMinute.ToString();
            stringMinute = PrefixZeroToString(stringMinute);

            var stringSecond = startSecond.ToString();
            stringSecond = PrefixZeroToString(stringSecond);

            var startDate = startYear.ToString() + "_" + stringMonth + "_" + stringDay;
            var startSubDate = stringHour + "_" + stringMinute + "_" + stringSecond;

            var subPath = startDate;
            subPath = subPath + "_" + startSubDate;

            return subPath;
        }

        /// <summary>
        /// Pads single-digit values to two characters. Example: "7" becomes "07" and "12" stays
        /// "12". The string is parsed only for the comparison.
        /// </summary>
        private static string PrefixZeroToString(string str)
        {
            var temp = Convert.ToInt32(str);
            if (temp >= 10) return str;
            str = "0" + str;
            return str;
        }

        /// <summary>
        /// SetProperty raises PropertyChanged only when the value actually changes.
        /// </summary>
        public bool UnsyncedItems
        {
            get => _unsyncedItems;
            set => SetProperty(ref _unsyncedItems, value);
        }

        /// <summary>
        /// UnsyncedItems is true while anything is queued, any disconnected annotation is waiting,
        /// or any annotation in the project list or the current measurement's metadata is still
        /// Pending. Only when all four checks fail is it cleared.
        /// </summary>
        protected virtual void SetSyncStatus()
        {
            if (MQueue.Any())
            {
                UnsyncedItems = true;
            }
            else if (_unAttachedAnnotsDorribexDisconnected.Count > 0)
            {
                UnsyncedItems = true;
            }
            else if (_projectService?.CurrentProject?.Annotations != null
                     && _projectService.CurrentProject.Annotations.Any(a => a.LinkState == Annotation.AnnotationState.Pending))
            {
                UnsyncedItems = true;
            }
            else if (_projectService?.CurrentProject?.CurrentMeasurement?.AnnotationsMetadata != null
                     && _projectService.CurrentProject.CurrentMeasurement.AnnotationsMetadata.Any(a => a.LinkState == Annotation.AnnotationState.Pending))
            {
                UnsyncedItems = true;
            }
            else UnsyncedItems = false;
        }


    }
}
