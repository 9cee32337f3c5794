/*
 * Serves as the base for annotation side-bar panels: it forwards copy/paste service events,
 * ShowAnnotationMessage messages and plot-service move events to virtual hooks that subclasses
 * override, and provides shared delete and reset-time operations over annotation files. It
 * remembers the path of the selected annotation, set by AnnotationSelected and cleared by
 * AnnotationDeselected. UpdateResetAnnotationTimeEnabled combines that path with the current
 * project's measurement metadata to decide whether the reset-time command applies. Deleting and
 * resetting run on background tasks, while plot updates and the enable check are pushed back to
 * the main thread.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using PRIROLOR.Platform.Presentation.WPFStyles;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class BaseAnnotationSideBarViewModel : MvxNotifyPropertyChanged
    {
        protected readonly ICopyPasteService CopyPasteService;
        protected readonly ISaveAndLoad SaveAndLoadService;
        protected readonly IProjectService ProjectService;
        protected readonly IMvxMessenger MessengerService;
        protected readonly IUnattachedAnnotationService UnattachedAnnotationService;

        private string _localizableString;

        /// <summary>
        /// Holds the ShowAnnotationMessage subscription; it is null when no messenger was supplied.
        /// </summary>
        protected MvxSubscriptionToken AnnotationChangedToken;
        /// <summary>
        /// Null means no annotation is selected, which makes UpdateResetAnnotationTimeEnabled set
        /// the flag false.
        /// </summary>
        private string _selectedAnnotationPath = null;

        private MvxCommand<object> _deleteAnnotationCommand;
        public IMvxCommand DeleteAnnotationCommand
        {
            get
            {
                // Created on first read and reused; the command passes its parameter to the
                // virtual DeleteAnnotation(object) hook, which does nothing in this class.
                return _deleteAnnotationCommand ?? (_deleteAnnotationCommand = new MvxCommand<object>(DeleteAnnotation));
            }
        }

        private MvxCommand<object> _resetAnnotationTimeCommand;
        public IMvxCommand ResetAnnotationTimeCommand
        {
            get
            {
                return _resetAnnotationTimeCommand ?? (_resetAnnotationTimeCommand = new MvxCommand<object>(ResetAnnotationTime));
            }
        }

        private bool _resetAnnotationTimeEnabled = false;
        public bool ResetAnnotationTimeEnabled
        {
            get
            {
                return _resetAnnotationTimeEnabled;
            }
            set
            {
                SetProperty(ref _resetAnnotationTimeEnabled, value);
            }
        }

        public BaseAnnotationSideBarViewModel(
            IProgramSettings programSettings,
            ICopyPasteService copyPasteService,
            IMvxMessenger mvxMessenger,
            ISaveAndLoad saveAndLoad,
            IProjectService projectService,
            IPlotService plotService,
            IUnattachedAnnotationService unattachedAnnotationService
        )
        {
            CopyPasteService = copyPasteService;
            SaveAndLoadService = saveAndLoad;
            ProjectService = projectService;
            MessengerService = mvxMessenger;
            UnattachedAnnotationService = unattachedAnnotationService;

            // Only a change notification is raised; the LocalizableString value itself isn't
            // changed.
            programSettings.LanguageChanged += (object sender, EventArgs args) => RaisePropertyChanged(() => LocalizableString);
            // Without a copy/paste service the paste, remove, cut and reload hooks run only when
            // called directly.
            if (CopyPasteService != null)
            {
                CopyPasteService.AnnotationPasted += AddedAnnotations;
                CopyPasteService.AnnotationRemoved += RemovedAnnotations;
                CopyPasteService.AnnotationsCutted += VisualizeAnnotationCutted;
                CopyPasteService.ReloadAnnotations += ReloadAnnotations;
            }

            // The delegate binds to the virtual method, so an override in a subclass is what
            // receives the messages.
            AnnotationChangedToken = mvxMessenger?.Subscribe<ShowAnnotationMessage>(ShowAnnotationChanged, MvxReference.Strong);

            plotService.AnnotationMoved += PlotService_AnnotationMoved;
            plotService.AnnotationMoveCompleted += PlotService_AnnotationMovedCompleted;
        }

        private void PlotService_AnnotationMoved(object sender, AnnotationMovedEventArgs e)
        {
            // Only a move of the currently selected annotation re-evaluates the reset command.
            if (!string.IsNullOrEmpty(_selectedAnnotationPath) && _selectedAnnotationPath.Equals(e.AnnotPath))
                UpdateResetAnnotationTimeEnabled();
        }

        private void PlotService_AnnotationMovedCompleted(object sender, AnnotationMovedEventArgs e)
        {
            // A finished move reloads the list whichever annotation moved.
            ReloadAnnotations(this, EventArgs.Empty);
        }

        private TreeViewNode _selectedNode;
        /// <summary>
        /// The building acoustics tree node the panel belongs to; another node reloads the list.
        /// </summary>
        public TreeViewNode SelectedNode
        {
            get => _selectedNode;
            set
            {
                // SetProperty returns false for the same node, so reassigning it doesn't reload.
                if (SetProperty(ref _selectedNode, value))
                    ReloadAnnotations(this, EventArgs.Empty);
            }
        }

        private bool _isExpanded;
        public virtual bool IsExpanded 
        { 
            get { return _isExpanded; } 
            set { SetProperty(ref _isExpanded, value); } 
        }

        protected virtual void ShowAnnotationChanged(ShowAnnotationMessage message)
        {
            // Item2 carries the annotation path; subclasses use Item1, the annotation type.
            var annotPath = message.Annotation.Item2;
            if (!string.IsNullOrEmpty(annotPath) && annotPath.Equals(_selectedAnnotationPath))
                UpdateResetAnnotationTimeEnabled();
        }

        /// <summary>
        /// These hooks are empty here; subclasses fill them to keep their own lists in step with
        /// paste, cut, remove and reload events.
        /// </summary>
        protected virtual void ReloadAnnotations(object sender, EventArgs e){ }
        protected virtual void VisualizeAnnotationCutted(object sender, object e) { }
        protected virtual void AddedAnnotations(object sender, AnnotationType e) { }
        protected virtual void RemovedAnnotations(object sender, (AnnotationType type, string file) e) { }

        public ICopyPasteService CPService => CopyPasteService;

        public string LocalizableString
        {
            get { return _localizableString; }
            set { SetProperty(ref _localizableString, value); }
        }

        protected virtual void DeleteAnnotation(object sender) {}

        protected void DeleteAnnotations(string[] filePaths)
        {
            // Null or empty input returns before any service is resolved, so no progress dialog
            // opens.
            if (filePaths == null || !filePaths.Any()) return;

            var progressService = Mvx.IoCProvider.Resolve<IProgressService>();
            Task.Run(() =>
            {
                try
                {
                // For each path the metadata and the file go first, then matching metadata entries
                // leave the measurements and are signalled, the unattached record is dropped, and
                // RemovedAnnotations gets the type derived from the file extension.
                foreach (var filePath in filePaths)
                {
                    SaveAndLoadService.RemoveAnnotationMetadata(filePath);
                    SaveAndLoadService.DeleteFile(filePath);

                    // Every measurement is searched, so an entry listed under several measurements
                    // is removed from each.
                    foreach (var mes in ProjectService.CurrentProject.Measurements)
                    {
                        var annot = mes.AnnotationsMetadata.FirstOrDefault(a => a.File.Equals(filePath));
                        if (annot != null)
                        {
                            mes.AnnotationsMetadata.Remove(annot);
                            ProjectService.SignalMeasurementAnnotationRemoved(annot);
                        }
                    }

                    UnattachedAnnotationService.RemoveAnnotation(filePath);

                    var annotType = GeneralHelper.GetAnnotationTypeFromExtensionCore(Path.GetExtension(filePath));
                    RemovedAnnotations(this, (annotType, filePath));
                }

                }
                finally
                {
                // Runs even when a step throws, so a partial deletion still marks the project
                // dirty.
                ProjectService.CurrentProject.IsDirty = true;
                }
            }).ContinueWith((task) =>
            {
                // The continuation runs after success or failure and closes the dialog; on failure
                // only the first inner exception's message is shown.
                progressService.Close();
                if (task.IsFaulted)
                    EnvMessageBox.Show(task.Exception.InnerException.Message, Mvx.IoCProvider.Resolve<IMvxTextProvider>().GetText("", "", "Error"), MessageBoxButton.OK, BKMessageBoxIcons.Error);
            });
            // The dialog is opened after the work has been scheduled; the continuation above is
            // what closes it.
            progressService.ShowProgressDialog(ProgressDialogType.Delete, string.Empty);
        }

        protected void DeleteAnnotation(string filePath)
        {
            DeleteAnnotations(new [] { filePath });
        }

        protected virtual void ResetAnnotationTime(object sender) { }

        protected void ResetAnnotationsTime(string[] filePaths)
        {
            if (filePaths == null || !filePaths.Any()) return;

            var plotService = Mvx.IoCProvider.Resolve<IPlotService>();
            Task.Run(() =>
            {
                foreach (var filePath in filePaths)
                {
                    foreach (var mes in ProjectService.CurrentProject.Measurements)
                    {
                        var annot = mes.AnnotationsMetadata.FirstOrDefault(a => a.File.Equals(filePath));
                        if (annot != null)
                        {
                            // Worked example for a measurement from 10:00 to 11:00: Time 09:30
                            // gives ProfileTime 10:00, Time 11:20 gives 11:00, and Time 10:30
                            // gives MinValue, which stands for plotting at Time itself.
                            if (annot.Time < mes.StartDateTimeOffset.DateTime)
                                annot.ProfileTime = mes.StartDateTimeOffset.DateTime;
                            else if (annot.Time > mes.EndDateTimeOffset.DateTime)
                                annot.ProfileTime = mes.EndDateTimeOffset.DateTime;
                            else
                                annot.ProfileTime = DateTime.MinValue;

                            // The plot receives the effective position, ProfileTime or Time when
                            // ProfileTime is MinValue, so the three examples above yield 10:00,
                            // 11:00 and 10:30.
                            var resetTime = annot.ProfileTime == DateTime.MinValue ? annot.Time : annot.ProfileTime;
                            // Plot calls are marshalled to the main thread, and both the move and
                            // its completion are reported.
                            InvokeOnMainThread(() =>
                            {
                                plotService?.AnnotationWasMoved(filePath, resetTime);
                                plotService?.AnnotationMoveWasCompleted(filePath, resetTime);
                            });
                            // Only the first measurement holding the file is reset.
                            break;
                        }
                    }
                }

                ProjectService.CurrentProject.IsDirty = true;
                // The enable check runs on the main thread once all paths are processed.
                InvokeOnMainThread(UpdateResetAnnotationTimeEnabled);
            });
        }

        protected void ResetAnnotationTime(string filePath)
        {
            ResetAnnotationsTime(new[] { filePath });
        }

        protected void AnnotationSelected(string annotPath)
        {
            if (string.IsNullOrEmpty(annotPath)) return;

            _selectedAnnotationPath = annotPath;
            UpdateResetAnnotationTimeEnabled();

            // The enable state is updated before other listeners hear of the selection.
            MessengerService.Publish(new AnnotationSelectedMessage(this) { AnnotationPath = annotPath });
        }

        protected void AnnotationDeselected(string annotPath)
        {
            if (string.IsNullOrEmpty(annotPath)) return;
            _selectedAnnotationPath = null;
            MessengerService.Publish(new AnnotationDeselectedMessage(this) { AnnotationPath = annotPath });
        }

        protected void UpdateResetAnnotationTimeEnabled()
        {
            if (string.IsNullOrEmpty(_selectedAnnotationPath))
            {
                ResetAnnotationTimeEnabled = false;
                return;
            }

            foreach (var mes in ProjectService.CurrentProject.Measurements)
            {
                var annot = mes.AnnotationsMetadata.FirstOrDefault(a => a.File.Equals(_selectedAnnotationPath));
                if (annot == null) continue;
                
                var annotStartTime = mes.StartDateTimeOffset.DateTime;
                var annotEndTime = mes.EndDateTimeOffset.DateTime;
                // True when the annotation already sits where ResetAnnotationsTime would put it:
                // before the start and pinned to it, after the end and pinned to it, or strictly
                // inside with ProfileTime equal to Time or MinValue. For 10:00 to 11:00 with Time
                // 10:30 and ProfileTime 10:45 it is false, so reset is enabled. A Time exactly on
                // the start or end matches no clause.
                var isAnnotOutsidePhase = ((annot.Time < annotStartTime && annot.ProfileTime == annotStartTime)) ||
                                          ((annot.Time > annotEndTime && annot.ProfileTime == annotEndTime)) ||
                                          ((annot.Time > annotStartTime && annot.Time < annotEndTime) && 
                                           (annot.ProfileTime == annot.Time || annot.ProfileTime == DateTime.MinValue));
                ResetAnnotationTimeEnabled = !isAnnotOutsidePhase;
                return;
            }

            // A selected path found in no measurement leaves the command disabled.
            ResetAnnotationTimeEnabled = false;
        }
    }
}
