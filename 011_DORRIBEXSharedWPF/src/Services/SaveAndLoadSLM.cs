/*
 * Adds the WPF side of project saving to SaveAndLoad: it asks about unsaved changes, picks an
 * archive path, compresses the project folder on a background task and uploads a shared archive to
 * Azure blob storage. Save and SaveAs both clear CanSave or CanSaveAs, set Saving, publish a
 * SaveMessage, send an analytics event and then call DoCompress. DoCompress runs a ProjectArchiver
 * on the thread pool while a progress dialog is shown, and the archiver's CompressionFinished
 * handler turns the flags back and clears the dirty mark. The static ProjectArchiver.ProjectFolder
 * holds the current archive path and decides whether Save can reuse it or must go through SaveAs.
 * The class also holds helpers for a per-run data folder and for copying annotation metadata
 * entries between XML files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.ViewModels;
using DORRIBEX.Shared.WPF.Views;
using PRIROLOR.Platform.Presentation.WPFStyles;
using Microsoft.Win32;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;

namespace DORRIBEX.Shared.WPF.Services
{
    public class SaveAndLoadSLM : SaveAndLoad
    {
        private readonly string _appName;
        private string _appDataBaseFolder;
        /// <summary>
        /// Built lazily under local application data, with a new GUID as the last segment, and
        /// created on disk at first read. The same path is returned until the setter replaces it,
        /// and setting null or empty makes the next read build a fresh GUID folder.
        /// </summary>
        public override string AppDataBaseFolder
        {
            get
            {
                if (string.IsNullOrEmpty(_appDataBaseFolder))
                {
                    _appDataBaseFolder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Northwind Acoustics", _appName, Guid.NewGuid().ToString());
                    if (!Directory.Exists(_appDataBaseFolder))
                        Directory.CreateDirectory(_appDataBaseFolder);
                }
                return _appDataBaseFolder;
            }
            set
            {
                _appDataBaseFolder = value;
            }
        }

        private readonly IProgramSettings _programSettings;
        private readonly IProgressService _ProgressService;
        private readonly IMvxTextProvider _textProvider;
        private bool _saving;

        /// <summary>
        /// These three flags store through the inherited SetProperty. CanSave and CanSaveAs start
        /// true and are cleared while a save is under way.
        /// </summary>
        public bool CanSaveAs
        {
            get => _canSaveAs;
            set => SetProperty(ref _canSaveAs, value);
        }

        public bool CanSave
        {
            get => _canSave;
            set => SetProperty(ref _canSave, value);
        }

        public bool Saving
        {
            get => _saving;
            set => SetProperty(ref _saving, value);
        }

        private bool _canSaveAs = true;
        private bool _canSave = true;

        /// <summary>
        /// Creates a new instance of the <see cref="DORRIBEX.Shared.WPF.Services.SaveAndLoadSLM" />
        /// </summary>
        public SaveAndLoadSLM(IProgramSettings programSettings, string appName = "Noise Partner")
        {
            _appName = appName;
            _programSettings = programSettings;
            // Both services are resolved from the MvvmCross container in the constructor, so they
            // must be registered before this service is built.
            _ProgressService = Mvx.IoCProvider.Resolve<IProgressService>();
            _textProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
        }

        /// <summary>
        /// Removes the current AppDataBaseFolder directory
        /// </summary>
        public async Task RemoveAppDataBaseFolderAsync()
        {
            // Reading AppDataBaseFolder here builds and creates a GUID folder if none is set. If
            // the recursive delete fails, the method waits two seconds and tries once more, and a
            // second failure is swallowed, leaving the folder in place.
            if (DirectoryExists(AppDataBaseFolder))
            {
                try
                {
                    Directory.Delete(AppDataBaseFolder, true);
                }
                catch (Exception)
                {
                    await Task.Delay(2000);
                    try
                    {
                        Directory.Delete(AppDataBaseFolder, true);
                    }
                    catch
                    { }
                }
            }
        }

        public void RemoveFolder(string folder)
        {
            // Same recursive delete with a single retry, except that the retry comes at once with
            // no delay. A failed retry is ignored.
            if (DirectoryExists(folder))
            {
                try
                {
                    Directory.Delete(folder, true);
                }
                catch (Exception)
                {
                    try
                    {
                        Directory.Delete(folder, true);
                    }
                    catch
                    { }
                }
            }
        }

        public void PasteAnnotationMetadata(string oldAnnotPath, string newAnnotPath, DateTime creationDate)
        {
            // The metadata XML sits beside the annotation and is named after its file name without
            // extension plus the AnnotationMetadataFile suffix. For example, "a.jpg" reads "a"
            // plus the suffix and looks for the entry whose File is "a.jpg". Nothing is written if
            // either path has no directory part (a root path, for example).
            var annotationMetadataDir = Path.GetDirectoryName(oldAnnotPath);
            if (annotationMetadataDir == null) return;
            var annotationMetadataFile = Path.GetFileNameWithoutExtension(oldAnnotPath) + AnnotationMetadataFile;
            var oldMetaDataFile = Path.Combine(annotationMetadataDir, annotationMetadataFile);

            AnnotationMetadata oldMetaData = null;
            if (File.Exists(oldMetaDataFile))
            {
                var oldFileName = Path.GetFileName(oldAnnotPath);
                var oldAnnotations = LoadXML<List<AnnotationMetadata>>(oldMetaDataFile);
                oldMetaData = oldAnnotations.FirstOrDefault(m => m.File == oldFileName);
            }

            // When there is no metadata file or no matching entry, a new entry is built from
            // creationDate, with its type taken from the old file's extension.
            if (oldMetaData == null)
                oldMetaData = new AnnotationMetadata {CreationDate = creationDate, Type = GeneralHelper.GetAnnotationTypeFromExtensionCore(Path.GetExtension(oldAnnotPath))};

            // Mobile card entries are recast as images in the copy.
            if (oldMetaData.Type == AnnotationType.CardsMobile) oldMetaData.Type = AnnotationType.Image;

            oldMetaData.File = Path.GetFileName(newAnnotPath);
            var newMetaDataDir = Path.GetDirectoryName(newAnnotPath);
            if (newMetaDataDir == null) return;
            var annotationFile = Path.GetFileNameWithoutExtension(newAnnotPath);
            var newAnnotationMetadataFile = Path.Combine(newMetaDataDir, annotationFile + AnnotationMetadataFile);
            var newMetaData = new List<AnnotationMetadata>();
            if (File.Exists(newAnnotationMetadataFile))
                newMetaData = LoadXML<List<AnnotationMetadata>>(newAnnotationMetadataFile);

            // The entry is appended to any list already in the target file, without a check for an
            // entry with the same File name, and the whole list is written back.
            newMetaData.Add(oldMetaData);
            SaveXML<List<AnnotationMetadata>>(null, newAnnotationMetadataFile, newMetaData);
        }

        /// <summary>
        /// Check for unsaved changes and ask the user to save if so.
        /// <returns>
        /// true: no user cancellation
        /// false: the user cancelled (so abandon action)
        /// </returns>
        /// </summary>
        public bool HandleUnsavedChanges(Window owner, IProject project, string saveAsFilter, string defaultExtension)
        {
            // The method returns true without prompting when there is no project, nothing is
            // dirty, or a script is executing.
            if (project is null)
                return true;
            if (!project.IsDirty)
                return true;

            if (ThreadHelpers.ExecutingScript)
                return true;

            var exitSaveDlg = new ExitSave
            {
                Owner = owner
            };

            var dialogResult = exitSaveDlg.ShowDialog();
            exitSaveDlg.Close();

            // Only a true dialog result lets the caller go on. False or null returns false, so the
            // action is abandoned.
            if (dialogResult.HasValue && dialogResult.Value)
            {
                if (exitSaveDlg.DataContext is ExitSaveViewModel evm)
                {
                    // Choosing not to save goes on without saving. With no archive path yet,
                    // SaveAs runs, and if its file dialog is cancelled ProjectFolder stays empty
                    // and false is returned. Save returns before the background compression ends,
                    // so the caller may go on while the archive is still being written.
                    if (!evm.DontSave)
                    {
                        if (string.IsNullOrEmpty(ProjectArchiver.ProjectFolder))
                        {
                            SaveAs(project, saveAsFilter, defaultExtension, null, owner);
                            if (string.IsNullOrEmpty(ProjectArchiver.ProjectFolder))
                                return false;
                        }
                        else
                            Save(project, saveAsFilter, defaultExtension, false, null, true, owner);
                    }
                }
                return true;
            }
            return false;
        }

        public async Task<bool> HandleUnsavedChangesAsync(Window owner, IProject project, string saveAsFilter, string defaultExtension)
        {
            if (project is null)
                return true;
            if (!project.IsDirty)
                return true;

            // Unlike the synchronous variant, this one has no script check. It releases touch
            // captures on the owner and shows the dialog through the application dispatcher at
            // Input priority, awaiting that call.
            owner?.ReleaseAllTouchCaptures();

            var exitSaveDlg = new ExitSave
            {
                Owner = owner
            };

            bool? dialogResult = false;
            await Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                dialogResult = exitSaveDlg.ShowDialog();
                exitSaveDlg.Close();
            }));

            if (dialogResult.HasValue && dialogResult.Value)
            {
                if (exitSaveDlg.DataContext is ExitSaveViewModel evm)
                {
                    if (!evm.DontSave)
                    {
                        if (string.IsNullOrEmpty(ProjectArchiver.ProjectFolder))
                        {
                            SaveAs(project, saveAsFilter, defaultExtension, null, owner);
                            if (string.IsNullOrEmpty(ProjectArchiver.ProjectFolder))
                                return false;
                        }
                        else
                            Save(project, saveAsFilter, defaultExtension, false, null, true, owner);
                    }
                }
                return true;
            }
            return false;
        }

        public void Save(IProject project, string saveAsFilter, string defaultExtension, bool autoSave = false, IProjectService projectService = null, bool showProgress = true, Window mainWindow = null)
        {
            if (project == null)
                return;

            // CanSave is turned back on by CompressionFinished, or by SaveAs when its dialog is
            // cancelled.
            CanSave = false;
            // Outside autosave, SaveAs runs when there is no archive path yet or its extension
            // differs from defaultExtension's. For example, a current "x.abc" with a default of
            // ".def" opens the dialog. Autosave skips this check and compresses to the current
            // path.
            if (!autoSave && (string.IsNullOrEmpty(ProjectArchiver.ProjectFolder) || Path.GetExtension(ProjectArchiver.ProjectFolder) != Path.GetExtension(defaultExtension)))
            {
                SaveAs(project, saveAsFilter, defaultExtension, projectService, mainWindow);
                return;
            }
            Saving = true;
            Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new SaveMessage(this));
            SavingAnalytics(project);
            // Save returns at once while compression continues on a worker thread.
            DoCompress(project, showProgress);
        }

        private void DoCompress(IProject project, bool showProgress = true)
        {
            // A false result from Compress becomes an InvalidOperationException carrying the
            // localized ErrorSaving text, formatted with the project name. The continuation closes
            // the progress dialog. On fault it marks the project dirty again and shows the inner
            // exception's message.
            Task.Run(() =>
            {
                if (!Compress(project))
                    throw new InvalidOperationException(string.Format(_textProvider.GetText("", "", "ErrorSaving"), project.Name));
            }).ContinueWith(task =>
            {
                _ProgressService.Close();
                if (task.IsFaulted)
                {
                    project.IsDirty = true;
                    EnvMessageBox.Show(task.Exception.InnerException.Message, _textProvider.GetText("", "", "Error"), MessageBoxButton.OK, BKMessageBoxIcons.Error);
                }
            });

            // The dialog is opened after the task starts. Its text is the project name plus the
            // archive path's extension.
            if (showProgress)
                _ProgressService.ShowProgressDialog(ProgressDialogType.Save, project.Name + Path.GetExtension(ProjectArchiver.ProjectFolder));
        }

        private bool Compress(IProject project, string password = "", string destination = "")
        {
            // A new archiver is made on each call. Its CompressionFinished handler turns both save
            // flags back on, clears Saving and clears the dirty mark. What it archives is the
            // directory holding the project's settings file, with an empty password and
            // destination unless the caller gives them.
            var projectArchiver = new ProjectArchiver();
            projectArchiver.CompressionFinished += (sender, args) =>
            {
                CanSave = true;
                CanSaveAs = true;
                project.IsDirty = false;
                Saving = false;
            };

            return projectArchiver.Compress(Path.GetDirectoryName(project.SettingsFile), password, destination);
        }

        /// <summary>
        /// Saves project as...
        /// </summary>
        public void SaveAs(IProject project, string saveAsFilter, string defaultExtension, IProjectService projectService = null, Window mainWindow = null, string path = null)
        {
            if (project == null)
                return;

            // CanSaveAs comes back on when the dialog is cancelled, or through CompressionFinished
            // after compressing.
            CanSaveAs = false;
            // The dialog opens in the last used project folder if that folder still exists, and it
            // proposes the project name as the file name.
            var dlgSave = new SaveFileDialog
            {
                DefaultExt = defaultExtension,
                OverwritePrompt = true,
                FileName = project.Name,
                Filter = saveAsFilter,
                InitialDirectory = Directory.Exists(_programSettings.ProjectFolder) ? _programSettings.ProjectFolder : null
            };

            bool showDialog = true;
            string fileName = path;
            // A given path skips the dialog, leaving showDialog true and fileName set to that
            // path.
            if (string.IsNullOrEmpty(path))
            {
                // The main window is disabled while the modal dialog is open and enabled again
                // once it closes.
                if (mainWindow != null)
                {
                    mainWindow.IsEnabled = false;
                    showDialog = dlgSave.ShowDialog(mainWindow).Value;
                    mainWindow.IsEnabled = true;
                }
                else
                    showDialog = dlgSave.ShowDialog().Value;

                fileName = dlgSave.FileName;
            }

            if (showDialog)
            {
                Saving = true;
                Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new SaveMessage(this));
                SavingAnalytics(project);

                // The chosen folder becomes the next dialog's start folder, and the file goes to
                // the recent list when a project service is passed.
                _programSettings.ProjectFolder = Path.GetDirectoryName(fileName);
                projectService?.AddToRecentList(fileName);

                // The project is renamed after the file; for example, "Site A.ext" gives "Site A".
                // The dirty mark is cleared and the archive path stored before compressing, so a
                // later Save reuses this path, and DoCompress sets the project dirty again if
                // compression fails.
                project.Name = Path.GetFileNameWithoutExtension(fileName);
                project.IsDirty = false;
                ProjectArchiver.ProjectFolder = fileName;
                
                DoCompress(project);
            }
            else
            {
                CanSaveAs = true;
                CanSave = true;
            }
        }

        private void SavingAnalytics(IProject project)
        {
            // The event is skipped when there is no project or no analytics service. It sends the
            // project id, per-annotation metadata and measurement metadata.
            if (project == null) return;
            var anSvc = AnalyticsHelper.AnalyticsService;
            if (anSvc == null) return;

            anSvc.TrackEvent(new AnalyticsModel(EventType.Event, "SavingProject", new
            {
                Id = project.Id.ToString(),
                metaData = project.Annotations?.Select(p => AnalyticsHelper.AnnotationMetaData(p)),
                measurements = AnalyticsHelper.MeasurementMetaData(project.Measurements)
            }));
        }

        public override async Task<string> PrepareProjectForTransferAsync(IProject project, string password, string destinationFileName, object task)
        {
            var fileCompressed = false;

            // NOTE: Fire and forget - deliberately not awaited
            Task.Run(() =>
            {
                // The project is compressed with the given password into destinationFileName. The
                // progress dialog is closed when this work ends.
                fileCompressed = Compress(project, password, destinationFileName);
                _ProgressService.Close();
            });

            _ProgressService.ShowProgressDialog(ProgressDialogType.Sharing, project.Name + Path.GetExtension(ProjectArchiver.ProjectFolder));

            // A caller-supplied OfficeTask is set to 10 percent progress and given the localized
            // UploadingShare name.
            if (task is OfficeTask myTask)
            {
                myTask.Progress = 10;
                myTask.Name = _textProvider.GetText("", "", "UploadingShare");
            }

            // The upload runs only when fileCompressed reads true at this check. Otherwise an
            // empty string is returned.
            return fileCompressed ? await UploadToAzureAsync(destinationFileName).ConfigureAwait(false) : string.Empty;
        }

        /// <summary>
        /// This override always reports a zero duration.
        /// </summary>
        public override TimeSpan WavFileDuration(string filePath) => TimeSpan.Zero;

        private static async Task<string> UploadToAzureAsync(string path)
        {
            try
            {
                // The connection string is split on ';' into pairs, then on the first '=' only, so
                // any '=' inside a value is kept in that value.
                var parts = "BlobEndpoint=https://share-storage.example/;TableEndpoint=https://share-table.example/;SharedAccessSignature=YOUR_SAS_TOKEN".Split(';', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2)).ToDictionary(a => a[0], a => a[1]);
                var blobEndpoint = parts["BlobEndpoint"].TrimEnd('/');
                var sas = parts["SharedAccessSignature"];

                // Construct service + container clients with SAS appended ONLY to the service URL
                var serviceClient = new Azure.Storage.Blobs.BlobServiceClient(new Uri(blobEndpoint + "?" + sas));
                var containerClient = serviceClient.GetBlobContainerClient("share");

                // Blob names put each upload under a UTC timestamp folder (yyyyMMdd_HHmmss)
                // followed by the original file name.
                var blobName = $"{DateTime.UtcNow:yyyyMMdd_HHmmss}/{Path.GetFileName(path)}";
                var blobClient = containerClient.GetBlobClient(blobName);

                var headers = new Azure.Storage.Blobs.Models.BlobHttpHeaders
                {
                    ContentType = "application/applefile"
                };

                using (var fs = File.OpenRead(path))
                {
                    // The upload reads the file as a stream, and the blob URI is returned once it
                    // completes.
                    await blobClient.UploadAsync(fs, headers);
                }
                return blobClient.Uri.ToString();
            }
            catch (Exception e)
            {
                // Any failure, including a missing key in the parsed pairs or an unreadable file,
                // is reported to analytics with its message and stack trace, and an empty string
                // is returned.
                AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Error, "UploadToAzureAsync", new { Message = e.Message, StackTrace = e.StackTrace }));
                return string.Empty;
            }
        }
    }
}
