/*
 * Moves measurements and annotation files between the system clipboard, drag-and-drop data and the
 * current project. Copy and cut commands put '*'-joined file paths into private clipboard formats,
 * together with a file-drop list and any note text. Paste and drop read those paths back and send
 * each one either to a measurement's annotation folder or to the project's unattached annotation
 * folder, depending on the destination type and how many measurements are selected. A cut pastes
 * first and deletes the source only when the paste was not refused; the shared _pasteSkipped flag
 * carries that refusal back from the paste helpers. A second region imports measurements of
 * another project into a partition, copying one measurement folder at a time on a worker task.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DevExpress.Mvvm.Native;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using MvvmCross.Localization;
using Newtonsoft.Json;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.ViewModels;
using DORRIBEX.Shared.WPF.Views;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MeasurementListItem = DORRIBEX.Shared.Core.Models.MeasurementListItem;
using MeasurementMetadata = DORRIBEX.Shared.Core.Services.WebXi.Measurements.MeasurementMetadata;
using ProgressImportEventArgs = DORRIBEX.Shared.Core.ViewModels.ProgressImportEventArgs;

namespace DORRIBEX.Shared.WPF.Services
{
    /// <summary>
    /// Inherits SetProperty and RaisePropertyChanged, so the CanPaste flags below can be bound by
    /// context menus and commands.
    /// </summary>
    public class CopyPasteService : MvxNotifyPropertyChanged, ICopyPasteService
    {
        #region Fields
        
        private readonly IProjectService _projectService;
        private readonly IPlotService _plotService;
        private readonly ISaveAndLoad _saveAndLoad;
        private readonly IUnattachedAnnotationService _unattachedAnnotationService;
        private readonly IMvxTextProvider _textProvider;
        /// <summary>
        /// One watcher per cut file. The list is emptied by the next copy or cut, and each watcher
        /// removes itself after its first event.
        /// </summary>
        private readonly List<FileSystemWatcher> _fileWatchers = new();
        /// <summary>
        /// Stays set between calls. It is written by OnCanPaste when a context menu opens and by
        /// PasteClipboardToMeasurement, and PasteClipboardToProject may overwrite it with Project.
        /// </summary>
        private CopyPasteDestinationType _copyPasteDestinationType = CopyPasteDestinationType.Measurement;
        /// <summary>
        /// Reset by CopyAnnotation before each single paste and set by the paste helpers when they
        /// refuse a file. This is how a refusal reaches CopyAnnotation's return value.
        /// </summary>
        private bool _pasteSkipped;
        
        #endregion
        public CopyPasteService(IProjectService projectService, IPlotService plotService, ISaveAndLoad saveAndLoad,
            IUnattachedAnnotationService unattachedAnnotationService, IMvxTextProvider textProvider)
        {
            _projectService = projectService;
            _plotService = plotService;
            _saveAndLoad = saveAndLoad;
            _unattachedAnnotationService = unattachedAnnotationService;
            _textProvider = textProvider;
        }
        
        /// <summary>
        /// Strips the leading '*' left by the clipboard format, then copies the file into the given
        /// measurement, or into unattached storage for any other destination type. A path that
        /// already lies in this project's unattached storage is skipped unless Ctrl is held;
        /// holding Ctrl forces a second copy.
        /// </summary>
        public void PasteTryCutAnnotToMeasurement(string oldAnnotPath, Measurement? meas,
            CopyPasteDestinationType copyPasteDestinationType)
        {
            if (string.IsNullOrEmpty(oldAnnotPath)) return;
            // string.Join("*", "", path) produces "*path", so a single clipboard entry arrives as
            // "*C:\x\a.txt" and becomes "C:\x\a.txt". Only one leading '*' is removed.
            if (oldAnnotPath.StartsWith("*")) oldAnnotPath = oldAnnotPath.Remove(0, 1);
            if (copyPasteDestinationType == CopyPasteDestinationType.Measurement)
                PasteAnnotationToMeasurement(oldAnnotPath, meas);
            else
            {
                // SourceEqualsDestination is true only when the selection is not a single
                // measurement and the path contains the project folder, that is, when unattached
                // storage would be pasted back into itself.
                if (SourceEqualsDestination(oldAnnotPath) && Keyboard.Modifiers != ModifierKeys.Control)
                    return;
                // The result of CopyAnnotation is not used here, so a refused paste along this
                // path produces no warning.
                CopyAnnotation(true, oldAnnotPath);
            }
        }

        /// <summary>
        /// Removes an annotation after its cut has been pasted. Profile annotations are first
        /// renamed with a "-Delete" suffix and the renamed file is then deleted; the rename is what
        /// a profile's cut watcher listens for (see CreateFileWatcher). Metadata, the unattached
        /// list and the AnnotationRemoved event all use the original path.
        /// </summary>
        private void DeleteAnnotation(string annotPath)
        {
            var path = annotPath;
            var annotType = GeneralHelper.GetAnnotationTypeFromExtensionCore(Path.GetExtension(annotPath));
            // For profile types, path becomes the renamed file, so File.Delete below removes the
            // "-Delete" copy rather than the original name.
            if (annotType is AnnotationType.MeasurementProfile or AnnotationType.GlobalProfile)
                path = TagForUnload(annotPath);

            // The metadata entry is keyed by the original path even when the file itself was
            // renamed just above.
            _saveAndLoad.RemoveAnnotationMetadata(annotPath);
            File.Delete(path);
            _unattachedAnnotationService.RemoveAnnotation(annotPath);
            AnnotationRemoved?.Invoke(this, (annotType, annotPath));
        }

        /// <summary>
        /// Refuses the paste when the measurement already has an annotation with the same file name
        /// (the directory is ignored). In that case it shows an error and sets _pasteSkipped.
        /// Otherwise it copies the file into the measurement's annotation folder, copies its
        /// metadata with the current time, reloads annotations, marks the project dirty, raises
        /// AnnotationPasted and adds the file to the plots.
        /// </summary>
        private void PasteAnnotationToMeasurement(string oldAnnotPath, Measurement? meas)
        {
            if (meas == null || string.IsNullOrEmpty(oldAnnotPath)) return;
            if (meas.AnnotationsMetadata.Any(x => Path.GetFileName(x.File) == Path.GetFileName(oldAnnotPath)))
            {
                EnvMessageBox.Show(_textProvider.GetText("", "", "DublicateAnnotaionError"),
                _textProvider.GetText("", "", "Error"), MessageBoxButton.OK, BKMessageBoxIcons.Error);
                _pasteSkipped = true;
                return;
            }
            // The destination folder comes from the save/load service and is combined with the
            // file name below.
            var annotPathPart = _saveAndLoad.EnsureAnnotationFolder(meas);
            var annotFileName = Path.GetFileName(oldAnnotPath);
            var annotType =
                GeneralHelper.GetAnnotationTypeFromExtensionCore(Path.GetExtension(oldAnnotPath));
            
            var annotPath = Path.Combine(annotPathPart, annotFileName);
            // The source name is kept only if it parses as a Guid, is not yet present in the
            // destination, and exactly one measurement is selected. For example, "memo.txt" always
            // becomes "<new Guid>.txt", while "<some Guid>.txt" keeps its name unless that file
            // already exists.
            if (File.Exists(annotPath) || !Guid.TryParse(Path.GetFileNameWithoutExtension(annotFileName), out _) || SourceIsUnattached(oldAnnotPath))
            { //in case of duplicate or non-guid file names, or an unattached source, the destination annotation gets a Guid name
                var annotFileExtension = Path.GetExtension(annotFileName);
                annotPath = Path.Combine(annotPathPart, Guid.NewGuid() + annotFileExtension);
            }

            // A missing source shows its path and the destination path, then returns without
            // setting _pasteSkipped.
            if (!File.Exists(oldAnnotPath))
            {
                MessageBox.Show($"PasteAnnotationToMeasurement - oldAnnotPath = {oldAnnotPath} - annotPath = {annotPath}");
                return;
            }
            // No overwrite flag. The naming step above chose a name that did not exist when it was
            // checked.
            File.Copy(oldAnnotPath, annotPath);
            ((SaveAndLoadSLM)_saveAndLoad).PasteAnnotationMetadata(oldAnnotPath, annotPath, DateTime.Now);
            // After the reload, AnnotationsMetadata includes the new file. The IEnumerable
            // overload of PasteAnnotationsToMeasurement compares that count before and after to
            // decide whether a cut source may be deleted.
            meas.LoadAnnotations();
            // Every selected measurement is reloaded as well; meas may be one of them and is then
            // loaded twice.
            _projectService.SelectedMeasurements.ForEach(m => m.LoadAnnotations());
            _projectService.CurrentProject.IsDirty = true;
            AnnotationPasted?.Invoke(this, annotType);
            _plotService.AddAnnotationToPlots(annotPath);
        }

        /// <summary>
        /// Stores a copy under unattached-folder\&lt;timestamp&gt;\&lt;new
        /// Guid&gt;&lt;extension&gt;, so annotations with the same timestamp share a folder. The
        /// timestamp is the CreationDate of the first entry in the source's
        /// "&lt;name&gt;Metadata.dat" file in the same directory. If that file does not exist, the
        /// source file's creation time is used. For example, "C:\a\memo.wav" looks for
        /// "C:\a\memoMetadata.dat".
        /// </summary>
        private void PasteAnnotationToUnattached(string oldAnnotPath, string measPath)
        {
            if (string.IsNullOrEmpty(oldAnnotPath)) return;
            // measPath is the project folder here; the service returns the unattached annotation
            // folder under it.
            var annotPath = _saveAndLoad.EnsureUnattachedAnnotationFolder(measPath);
            var oldAnnotMetaFile = Path.GetFileNameWithoutExtension(oldAnnotPath) +
                                   "Metadata" + ".dat";
            var completeOldAnnotMetaPath =
                Path.Combine(Path.GetDirectoryName(oldAnnotPath) ?? string.Empty,
                    oldAnnotMetaFile);
            string oldAnnotDateTimeString;   // when metafile of annotation is not exist ,
                                             // take creation date of annotation
            if (File.Exists(completeOldAnnotMetaPath))
            {
                List<AnnotationMetadata>? oldAnnotMetaData;
                using (var fileStream = File.OpenRead(completeOldAnnotMetaPath))
                {
                    oldAnnotMetaData = GeneralHelper.DeserializeXmlStream<List<AnnotationMetadata>>(fileStream);
                }
                // An unreadable metadata file, or one whose first entry is null, refuses the paste
                // by setting _pasteSkipped instead of falling back to the file time.
                if (oldAnnotMetaData == null || oldAnnotMetaData[0] == null)
                {
                    _pasteSkipped = true;
                    return;
                }
                // The format uses only underscores, so the result is valid as a folder name, and
                // it sorts chronologically as text.
                oldAnnotDateTimeString = oldAnnotMetaData[0].CreationDate.ToString("yyyy_MM_dd_HH_mm_ss");
            }else{
                oldAnnotDateTimeString = File.GetCreationTime(oldAnnotPath).ToString("yyyy_MM_dd_HH_mm_ss");
            }
            // A fresh Guid for every paste, so pasting the same file twice into one timestamp
            // folder never collides.
            var guid = Guid.NewGuid();
            var folderName = Path.Combine(annotPath, oldAnnotDateTimeString);
            if (!Directory.Exists(folderName)) Directory.CreateDirectory(folderName);

            var oldAnnotFileName = Path.GetFileName(oldAnnotPath);
            var extAnnot = Path.GetExtension(oldAnnotFileName);
            var newPath = Path.Combine(folderName, $"{guid}{extAnnot}");
            File.Copy(oldAnnotPath, newPath);

            ((SaveAndLoadSLM)_saveAndLoad).PasteAnnotationMetadata(oldAnnotPath, newPath, DateTime.Now);

            // Registers the copy with the unattached list. Unlike the measurement paste, this path
            // raises no AnnotationPasted event and updates no plots.
            _unattachedAnnotationService.AddAnnotation(newPath);
            _projectService.CurrentProject.IsDirty = true;
        }

        private MvxCommand? _pasteToMeasurementCommand;
        /// <summary>
        /// Each command is created on first access and then reused, as are the other commands in
        /// this class.
        /// </summary>
        public ICommand PasteToMeasurementCommand => _pasteToMeasurementCommand ??= new MvxCommand(PasteClipboardToMeasurement);
        /// <summary>
        /// Only sets the preferred destination. PasteClipboardToProject still switches it to
        /// Project unless exactly one measurement is selected.
        /// </summary>
        public void PasteClipboardToMeasurement()
        {
            _copyPasteDestinationType = CopyPasteDestinationType.Measurement;
            PasteClipboardToProject();
        }
        
        private MvxCommand? _pasteToProjectCommand;
        public ICommand PasteToProjectCommand => _pasteToProjectCommand ??= new MvxCommand(PasteClipboardToProject);
        /// <summary>
        /// First pastes any measurement folders from the clipboard, then pastes annotations from
        /// exactly one source, in priority order: the copy format, then the cut format, then plain
        /// dropped files from outside the application. Both blocks can run for one clipboard. Copy
        /// and cut failures are collected into one warning shown afterwards.
        /// </summary>
        public void PasteClipboardToProject()
        {
            // Loading stays true while measurements are pasted. The finally block clears it even
            // if a paste throws.
            _projectService.CurrentProject.Loading = true;
            try
            {
                if (Clipboard.ContainsData(CopyPasteHelper.BaseMeasurementCopyFormat))
                {
                    var clipBoardString = (string)Clipboard.GetData(CopyPasteHelper.BaseMeasurementCopyFormat);
                    // CopySelectedMeasToClipboard builds "*F1*F2"; RemoveEmptyEntries drops the
                    // empty piece before the first '*'.
                    var measurementPaths = clipBoardString.Split(new[] { '*' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var measurementPath in measurementPaths)
                        PasteMeasurementToProject(measurementPath);
                }
            }
            finally{
                _projectService.CurrentProject.Loading = false;
            }

            // A measurement destination needs exactly one selected measurement, because
            // CopyAnnotation uses SelectedMeasurements[0]. With none or several selected,
            // annotations go to unattached storage, and the field keeps that value for later
            // calls.
            if (_projectService.SelectedMeasurements.Count != 1)
                _copyPasteDestinationType = CopyPasteDestinationType.Project;

            var destinationIsProject = _copyPasteDestinationType == CopyPasteDestinationType.Project;
            var couldNotCopyAnnotations = new List<string>();

            if (Clipboard.ContainsData(CopyPasteHelper.BaseAnnotationCopyFormat))
            {
                var clipBoardString = (string)Clipboard.GetData(CopyPasteHelper.BaseAnnotationCopyFormat);
                // An empty string ends the paste here; no warning is shown, since nothing has
                // failed yet.
                if (string.IsNullOrEmpty(clipBoardString)) return;
                var annotationPaths = GetAnnotationsPathFromClipboard(clipBoardString);

                foreach (var path in annotationPaths)
                {
                    if (!CopyAnnotation(destinationIsProject, path))
                        couldNotCopyAnnotations.Add(path);
                }
            }
            else if (Clipboard.ContainsData(CopyPasteHelper.BaseAnnotationCutFormat))
            {
                var clipBoardString = (string)Clipboard.GetData(CopyPasteHelper.BaseAnnotationCutFormat);
                if (string.IsNullOrEmpty(clipBoardString)) return;
                var annotationPaths = GetAnnotationsPathFromClipboard(clipBoardString);

                foreach (var path in annotationPaths)
                {
                    // The source is deleted only after its copy succeeded. Refused paths stay in
                    // place and are listed in the warning.
                    if (!CopyAnnotation(destinationIsProject, path))
                        couldNotCopyAnnotations.Add(path);
                    else DeleteAnnotation(path);
                }
                // Clears the clipboard because the cut sources have been deleted, so pasting them
                // again would find no files.
                Clipboard.Clear();
            }
            else
            {
                // Files copied in another application arrive only as a drop list. Their failures
                // are not collected, so they never appear in the warning.
                var droppedFiles = Clipboard.GetFileDropList();
                foreach (string droppedFile in droppedFiles)
                {
                    var annotType =
                        GeneralHelper.GetAnnotationTypeFromExtensionCore(Path.GetExtension(droppedFile));
                    //in this version text, picture, video and voice memos are acceptable
                    if (annotType != AnnotationType.None && annotType != AnnotationType.Surfer)
                        CopyAnnotation(destinationIsProject, droppedFile);
                }
            }

            if (couldNotCopyAnnotations.Count > 0)
            {
                // The warning is queued on the main window's dispatcher and appears after this
                // method has returned.
                var window = Mvx.IoCProvider.Resolve<IProgressService>().MainWindow as Window;
                window.Dispatcher.BeginInvoke(() =>
                {
                    EnvMessageBox.Show(window, _textProvider.GetText("", "", "CannotPasteAnnotationsMessage")
                                               + " "
                                               + string.Join(", ", couldNotCopyAnnotations),
                        _textProvider.GetText("", "", "CannotPasteAnnotationsTitle"),
                        MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                });
            }
        }

        /// <summary>
        /// The same '*' split is used for clipboard strings and for the public string overload of
        /// PasteAnnotationsToMeasurement; RemoveEmptyEntries drops the leading empty piece.
        /// </summary>
        private string[] GetAnnotationsPathFromClipboard(string clipBoardString)
        {
            return clipBoardString.Split(new[] { '*' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// The flag selects unattached storage when true; otherwise the annotation goes to the
        /// first selected measurement, so that branch needs at least one selection. Returns false
        /// for an empty path, a file that does not exist, or a paste that was refused; callers
        /// collect those paths for the warning.
        /// </summary>
        private bool CopyAnnotation(bool isUnattached, string path)
        {
            // Checked through the save/load service before _pasteSkipped is touched, so a missing
            // file returns false without any dialog.
            if (string.IsNullOrEmpty(path) || !_saveAndLoad.FileExists(path))
                return false;
            // Cleared before each file so that a refusal of the previous path does not count
            // against this one.
            _pasteSkipped = false;

            if (isUnattached)
                PasteAnnotationToUnattached(path, Path.GetDirectoryName(_projectService.CurrentProject.SettingsFile));
            else
                PasteAnnotationToMeasurement(path, _projectService.SelectedMeasurements[0]);
            return !_pasteSkipped;
        }

        /// <summary>
        /// Renames "C:\p\a.ext" to "C:\p\a-Delete.ext" and returns the new path. File.Move throws
        /// if a file with that name already exists.
        /// </summary>
        private string TagForUnload(string annotPath)
        {
            var newFileName = Path.GetFileNameWithoutExtension(annotPath);
            var directoryName = Path.GetDirectoryName(annotPath) ?? "";
            newFileName = Path.Combine(directoryName, newFileName + "-Delete" + Path.GetExtension(annotPath));
            File.Move(annotPath, newFileName);
            return newFileName;
        }
        
        /// <summary>
        /// Builds a "name (n)" that no project measurement uses. A trailing suffix is removed
        /// first: the text before the last '(' is kept, minus the single character before it, which
        /// is the space that the suffix format adds. For example, "Meas (2)" gives base "Meas",
        /// then "Meas (1)" is tried, then "Meas (2)" if (1) is taken, and so on.
        /// </summary>
        private string ChangeDublicatedFileName(string mearsurementName)
        {
            string newMeausrementName;
            var name = mearsurementName;
            var lastIndexOf = mearsurementName.LastIndexOf("(", StringComparison.Ordinal);
            if (lastIndexOf >= 0)
                name = mearsurementName.Substring(0, lastIndexOf - 1);

            var idx = 1;
            do
            {
                // The counter starts at 1 for every call, so gaps are filled first; if only "Meas
                // (3)" exists, "Meas (1)" is returned.
                newMeausrementName = name + " (" + idx + ")";
                idx++;
            } while (_projectService.CurrentProject.Measurements.FirstOrDefault(x => x.MeasurementName == newMeausrementName) != null);

            return newMeausrementName;
        }

        /// <summary>
        /// Copies a measurement folder into a new measurement of the current project and names it.
        /// An explicit name wins over a numbered copy of baseMeasurement's name. Both are then
        /// overridden by a matching entry in the source project's "MeasurementNames" setting, if
        /// one exists. Multichannel recordings are not added. Only added measurements get their
        /// annotations, raise PastedMeasurementToProject and trigger a save of the project
        /// metadata.
        /// </summary>
        public void PasteMeasurementToProject(string oldMeasPath, List<Marker>? markers = null, string? annotationPaths = null,
            Dictionary<string, DateTime>? profileAnnotations = null, string? measurementName = null,
            string? SoundRecordedSignalWeight = null, bool generatedMeasurement = false,
            Measurement? baseMeasurement = null)
        {
            if (string.IsNullOrEmpty(oldMeasPath)) // handling if measurement is empty, such as during AirBorneProject loading.
                return;
           
            // Returns when the source folder does not exist.
            if (!_saveAndLoad.DirectoryExists(oldMeasPath))
                return;

            var newMeas = new Measurement(_projectService.CurrentProject);
            var measurementFolder = newMeas.MeasurementFolder;
            
            // CopyDirectory takes the destination first and the source second.
            SaveAndLoad.CopyDirectory(measurementFolder, oldMeasPath, true);
            // The new measurement's own id is kept so it can be put back after LoadMetaData.
            var oldId = newMeas.Id;
            newMeas.LoadMetaData();
            newMeas.Id = oldId; //restored again after loading metadata, because we change the measurement folder manually.

            newMeas.Initialize(markers: markers, generatedMeasurement: generatedMeasurement);
            
            // Multichannel recordings stop here, before any naming or adding to the project.
            if(newMeas.GetSetupModeFromSetupXml() == SetupMode.MultichannelRecording)
                return;

            if(!string.IsNullOrEmpty(measurementName))
                newMeas.MeasurementName = measurementName;
            else if (baseMeasurement != null)
                newMeas.MeasurementName = ChangeDublicatedFileName(baseMeasurement.MeasurementName);

            // A generated measurement takes its GPS data from the base measurement. Each spectrum
            // buffer whose key name also appears in the base receives the LocalName of the base
            // buffer's first entry.
            if (generatedMeasurement && baseMeasurement != null)
            {
                PELTAVELStorageService.ReadGPSDataFromMeasToGeneratedMeas(newMeas, baseMeasurement);
                foreach (var spectrumBuffer in baseMeasurement.SpectrumBuffer)
                {
                    var spectrumKeyPair = newMeas.SpectrumBufferTotal.FirstOrDefault(x => x.Key.Name == spectrumBuffer.Key.Name);
                    // FirstOrDefault over key/value pairs returns a default pair with a null Key
                    // when no name matches, so those buffers are skipped.
                    if (spectrumKeyPair.Key == null)
                        continue;
                    
                    spectrumKeyPair.Value.LocalName = spectrumBuffer.Value.First().LocalName;
                }
            }
            
            // The weighting text maps to a frequency weighting: anything containing "A-weighted"
            // gives A, "C-weighted" gives C, and anything else, or no text, gives Z. For example,
            // "A-weighted level" becomes FreqWeight.A.
            if (string.IsNullOrEmpty(SoundRecordedSignalWeight))
                newMeas.SoundFreqWeight = FreqWeight.Z;
            else
                newMeas.SoundFreqWeight = SoundRecordedSignalWeight.Contains("A-weighted") ? FreqWeight.A :
                    SoundRecordedSignalWeight.Contains("C-weighted") ? FreqWeight.C : FreqWeight.Z;

            // Goes two directories up from the measurement folder, e.g. "P\X\M" gives "P". That is
            // where the source project's "project.dat" is looked for.
            var sourcePath = Path.GetDirectoryName(Path.GetDirectoryName(oldMeasPath));
            if (Directory.Exists(sourcePath) && File.Exists(Path.Combine(sourcePath,"project.dat")))
            {
                var setting = SaveAndLoad.LoadXML<List<SettingsParameter>>(Path.Combine(sourcePath, "project.dat"));
                if (setting != null && setting.Count > 0)
                {
                    var settingCollection= setting?.FirstOrDefault(s => s.Name == "MeasurementNames")?.Value;
              
                    if(!string.IsNullOrEmpty(settingCollection)) {
                        try
                        {
                            // The setting holds a JSON list. An entry matches on measurement
                            // number, start time and serial number, and its Guid must either be
                            // empty or equal the source folder name.
                            var measurementListItems = JsonConvert.DeserializeObject<List<MeasurementListItem>>(settingCollection);
                            var measurementListItem =
                                measurementListItems.FirstOrDefault(x =>
                                    x.Measurement == newMeas.MeasurementNumber &&
                                    x.Start == newMeas.StartDateTimeOffset.DateTime
                                    && x.Serial == newMeas.SerialNumber
                                    && (string.IsNullOrEmpty(x.Guid) ||
                                        Path.GetFileName(oldMeasPath) ==
                                        x.Guid));

                            // This name replaces any name chosen above.
                            if (measurementListItem != null) newMeas.MeasurementName = measurementListItem.Name;
                        }
                        catch (Exception)
                        {
                             // ignored
                        }
                    }
                }
            }

            // The measurement is added before its annotations are copied. SaveMetaData runs last,
            // so the saved metadata includes both.
            _projectService.CurrentProject.Measurements.Add(newMeas);
            _projectService.CurrentProject.IsDirty = true;

            AddAnnotationsToMeasurement(annotationPaths, profileAnnotations, newMeas);
            PastedMeasurementToProject?.Invoke(this, EventArgs.Empty);
            _projectService.CurrentProject.SaveMetaData();
        }

        /// <summary>
        /// Copies text, note and profile annotations into the measurement's annotation folder.
        /// annotationPaths is split on '|', unlike the '*' used on the clipboard. The keys of
        /// spectrumCreationDates are added to the same list and use their dictionary date as the
        /// metadata time; the other files use the measurement's end time. A file named "GPS.txt"
        /// sets the measurement's position instead of being copied.
        /// </summary>
        private void AddAnnotationsToMeasurement(string? annotationPaths, Dictionary<string, DateTime>? spectrumCreationDates, Measurement measurement)
        {
            // && binds tighter than ||, so this returns for a null measurement, or when there are
            // no paths and no dictionary.
            if (measurement == null || string.IsNullOrEmpty(annotationPaths) && spectrumCreationDates == null)
                return;

            var annotPathPart = _saveAndLoad.EnsureAnnotationFolder(measurement);
            if (spectrumCreationDates != null)
                foreach(var spectrumAnnotationPath in spectrumCreationDates.Keys)
                    annotationPaths = string.IsNullOrEmpty(annotationPaths) ? spectrumAnnotationPath : annotationPaths + "|" + spectrumAnnotationPath;
            
            if (string.IsNullOrEmpty(annotationPaths))
                return;
            var annotationsPath = annotationPaths.Split('|');
            foreach (var oldAnnotPath in annotationsPath)
            {
                // Missing source files are skipped without notice.
                if (!File.Exists(oldAnnotPath))
                    continue;

                var annotFileName = Path.GetFileName(oldAnnotPath);

                var annotType =
                    GeneralHelper.GetAnnotationTypeFromExtensionCore(Path.GetExtension(oldAnnotPath));
                // Pictures, video, voice memos and any other types are skipped by this path.
                if (annotType is not AnnotationType.Text and not AnnotationType.Note
                    and not AnnotationType.GlobalProfile and not AnnotationType.MeasurementProfile)
                    continue;

                var annotPath = Path.Combine(annotPathPart, annotFileName);
                // Same naming rule as PasteAnnotationToMeasurement: the source name is kept only
                // when it parses as a Guid, is not yet present, and exactly one measurement is
                // selected; otherwise a new Guid name is used.
                if (File.Exists(annotPath) || !Guid.TryParse(Path.GetFileNameWithoutExtension(annotFileName), out _) ||
                    SourceIsUnattached(oldAnnotPath))
                {
                    //in case of duplicate or non-guid file names, or an unattached source, the destination annotation gets a Guid name
                    var annotFileExtension = Path.GetExtension(annotFileName);
                    annotPath = Path.Combine(annotPathPart, Guid.NewGuid() + annotFileExtension);
                }

                // "GPS.txt" reaches this point only because its extension maps to Text. Its
                // contents become latitude, longitude, altitude and precision, and no file is
                // copied.
                if (annotFileName == "GPS.txt")
                {
                    SetMeasurementLocation(measurement, oldAnnotPath);
                }
                else
                {
                    // The metadata time is the profile's own creation date when the path is a key
                    // of spectrumCreationDates, otherwise the measurement's end time.
                    File.Copy(oldAnnotPath, annotPath);
                    ((SaveAndLoadSLM)_saveAndLoad).PasteAnnotationMetadata(oldAnnotPath, annotPath, spectrumCreationDates != null && spectrumCreationDates.ContainsKey(oldAnnotPath)? spectrumCreationDates[oldAnnotPath] : measurement.EndDateTimeOffset.DateTime);
                }
            }

            // Reloaded once after the loop instead of once per file.
            measurement.LoadAnnotations();
        }
        
        /// <summary>
        /// Parses the position text. For content such as "Position: 55.1N 12.3E\r\nAltitude:
        /// 10\r\nPosition error: 5", removing the labels and line breaks leaves "55.1N 12.3E 10 5".
        /// Splitting on spaces gives latitude, longitude, altitude and error, in that order. The
        /// error value is used for both precisions.
        /// </summary>
        private static void SetMeasurementLocation(Measurement measurement, string annotationPath)
        {
            string annotContent = string.Empty;
            using (var sr = new StreamReader(annotationPath))
            {
                // Both ',' and '.' become the current culture's decimal separator, so the TryParse
                // calls below, which use the current culture, read "55.1" and "55,1" alike.
                annotContent = sr.ReadToEnd().Replace(",", System.Threading.Thread
                    .CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator)
                    .Replace(".", System.Threading.Thread
                        .CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator); //depends on localization
            }

            if (!string.IsNullOrEmpty(annotContent))
            {
                annotContent = annotContent.Replace("Position: ", "")
                    .Replace("Altitude:", "")
                    .Replace("Position error:", "")
                    .Replace("\r\n", "");
                var annotLocationInfo = annotContent.Split(' ');
                // Latitude and longitude are read only when there are at least two tokens;
                // altitude and precision are read only if their tokens exist.
                if (annotLocationInfo.Length > 1)
                {
                    // An 'N' gives a positive latitude; otherwise an 'S' is stripped and the value
                    // is negated, so "12.3S" becomes -12.3.
                    if (annotLocationInfo[0].Contains('N'))
                    {
                        //north
                        if (double.TryParse(annotLocationInfo[0].Replace("N", ""), out var newValue))
                            measurement.Latitude = newValue;
                    }
                    else
                    {
                        //south
                        if (double.TryParse(annotLocationInfo[0].Replace("S", ""), out var newValue))
                            measurement.Latitude = -newValue;
                    }


                    // Same rule for longitude: 'E' gives a positive value, and 'W' is stripped and
                    // negated.
                    if (annotLocationInfo[1].Contains('E'))
                    {
                        //east
                        if (double.TryParse(annotLocationInfo[1].Replace("E", ""), out var newValue))
                            measurement.Longitude = newValue;
                    }
                    else
                    {
                        //west
                        if (double.TryParse(annotLocationInfo[1].Replace("W", ""), out var newValue))
                            measurement.Longitude = -newValue;
                    }
                }

                if (annotLocationInfo.Length > 2)
                {
                    if (double.TryParse(annotLocationInfo[2], out var newValue))
                        measurement.Altitude = newValue;
                }

                // The position error is stored as both the latitude and the longitude precision.
                if (annotLocationInfo.Length > 3)
                {
                    if (double.TryParse(annotLocationInfo[3], out var newValue))
                    {
                        measurement.LatitudePrecision = newValue;
                        measurement.LongitudePrecision = newValue;
                    }
                }
            }
        }

        public event EventHandler? PastedMeasurementToProject;
        /// <summary>
        /// Skips the drop when no project is open, or when a measurement of this project already
        /// uses that exact folder path, which is the case when a measurement is dragged back onto
        /// its own project.
        /// </summary>
        private void PasteMeasurementToProjectFromDrag(string oldMeasPath)
        {
            if (_projectService.CurrentProject == null ||
                _projectService.CurrentProject.Measurements.Any(m => m.MeasurementFolder == oldMeasPath))
                return;

            PasteMeasurementToProject(oldMeasPath);
        
        }

        private MvxCommand<DragEventArgs>? _dropCommand;
        public ICommand DropCommand => _dropCommand ??= new MvxCommand<DragEventArgs>(Drop);
        /// <summary>
        /// Handles a drop in the same priority order as the clipboard paste: measurements, then
        /// in-application annotations, then files from outside. The destination is decided from the
        /// selection at drop time. A drop never deletes its source; even the cut-named helper only
        /// copies along these paths.
        /// </summary>
        private void Drop(DragEventArgs? e)
        {
            if (e == null)
                return;

            var destinationType = CopyPasteDestinationType.Measurement;
            if(_projectService.SelectedMeasurements.Count != 1)
                destinationType = CopyPasteDestinationType.Project;
            if (e.Data.GetDataPresent(CopyPasteHelper.BaseMeasurementCopyFormat))
            {
                var clipBoardString = (string)e.Data.GetData(CopyPasteHelper.BaseMeasurementCopyFormat);
                if (string.IsNullOrEmpty(clipBoardString)) return;
                // No RemoveEmptyEntries here; the empty piece before the first '*' ends inside
                // PasteMeasurementToProject, which returns on an empty path.
                var measurementPaths = clipBoardString.Split('*');
                foreach (var measurementPath in measurementPaths)
                    PasteMeasurementToProjectFromDrag(measurementPath);
            }
            else if (e.Data.GetDataPresent(CopyPasteHelper.BaseAnnotationCopyFormat))
            {
                var clipBoardString = (string)e.Data.GetData(CopyPasteHelper.BaseAnnotationCopyFormat);
                if (string.IsNullOrEmpty(clipBoardString)) return;
                var annotationsPath = clipBoardString.Split(new[] { '*' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var annotPath in annotationsPath)
                {
                    if (string.IsNullOrEmpty(annotPath))
                        continue;
                    var tempMeasurement = _projectService.SelectedMeasurements.Count > 0 ? _projectService.SelectedMeasurements[0] : null;
                    // Dropping an annotation onto the measurement that already holds that exact
                    // path is ignored unless Ctrl is held.
                    if (destinationType == CopyPasteDestinationType.Measurement &&
                        Keyboard.Modifiers != ModifierKeys.Control && ContainsAnnotation(tempMeasurement, annotPath))
                        continue;

                    PasteTryCutAnnotToMeasurement(annotPath, tempMeasurement, destinationType);
                }
            }
            else if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // WPF delivers FileDrop data as a string array of full paths.
                if (e.Data.GetData(DataFormats.FileDrop) is not string[] droppedFiles)
                    return;
                foreach (string droppedFile in droppedFiles)
                {
                    var annotType =
                        GeneralHelper.GetAnnotationTypeFromExtensionCore(Path.GetExtension(droppedFile));
                    //in this version text, picture, video and voice memos are acceptable
                    if (annotType != AnnotationType.None && annotType != AnnotationType.Surfer)
                    {
                        var tempMeasurement = _projectService.SelectedMeasurements.Count > 0 ? _projectService.SelectedMeasurements[0] : null;
                        PasteTryCutAnnotToMeasurement(droppedFile, tempMeasurement, destinationType);
                    }
                }
            }
        }

        /// <summary>
        /// A null measurement counts as containing the annotation, so callers skip it. The
        /// comparison uses the full path, unlike the file-name check in
        /// PasteAnnotationToMeasurement.
        /// </summary>
        public static bool ContainsAnnotation(Measurement? meas, string annotPath)
        {
            return meas == null || meas.AnnotationsMetadata.Any(a => a.File == annotPath);
        }

        private MvxCommand? _copySelectedMeasToClipboardCommand;
        public ICommand CopySelectedMeasToClipboardCommand => _copySelectedMeasToClipboardCommand ??= new MvxCommand(CopySelectedMeasToClipboard);
        /// <summary>
        /// Puts "*Folder1*Folder2..." into the measurement format. No file-drop list is added, so
        /// other applications see no files.
        /// </summary>
        private void CopySelectedMeasToClipboard()
        {
            if(_projectService.SelectedMeasurements.Count == 0)
                return;
            var ep = "";
            foreach (var meas in _projectService.SelectedMeasurements)
                ep += "*" + meas.MeasurementFolder;
            
            Clipboard.Clear(); //clear before coping new content
            var data = new DataObject();
            data.SetData(CopyPasteHelper.BaseMeasurementCopyFormat, ep);
            Clipboard.SetDataObject(data);
        }

        private MvxCommand<object>? _copyAnnotationCommand;
        public ICommand CopyAnnotationCommand => _copyAnnotationCommand ??= new MvxCommand<object>(CopyAnnotations);

        /// <summary>
        /// Accepts one path, a list whose NoteListEntry items are collected, or a gallery, which
        /// gives its video path for video and CurrentPath otherwise. Watchers from an earlier cut
        /// are dropped first, since the copy replaces that clipboard content. AnnotationsCutted is
        /// raised with EventArgs.Empty, whereas CutAnnotations passes the annotations themselves.
        /// </summary>
        private void CopyAnnotations(object? annotations)
        {
            UnsubscribeAllWatchers();
            if (annotations is string annotPath)
                CopyAnnotation(annotPath);
            else switch (annotations)
            {
                case IList annotationsList:
                {
                    var annotPasStr = "";
                    foreach (var a in annotationsList)
                    {
                        if (a is NoteListEntry noteEntry)
                        {
                            // Joining from an empty start gives "*a*b". Items of other types in
                            // the list are ignored.
                            annotPasStr = string.Join("*", annotPasStr, noteEntry.FilePath);
                        }
                    }
                
                    CopyAnnotation(annotPasStr);
                    break;
                }
                case GalleryViewModel galleryViewModel:
                {
                    var annotationPath = galleryViewModel.CurrentMediaType == MediaType.Video
                        ? galleryViewModel.CurrentVideo
                        : galleryViewModel.CurrentPath;
                    CopyAnnotation(annotationPath);
                    break;
                }
            }

            AnnotationsCutted?.Invoke(this, EventArgs.Empty);
        }
        
        /// <summary>
        /// Every non-empty path goes into the file-drop list so that other applications can paste
        /// the files. The contents of ".txt" files (lower-case extension only) are joined, each
        /// followed by a line break, and offered as "Text".
        /// </summary>
        private static void PopulateFileDropListAndText(string annotPath, DataObject data)
        {
            var annotationsPath = annotPath.Split('*');
            var collection = new StringCollection();
            var textBuilder = new StringBuilder();
            foreach (var p in annotationsPath)
            {
                if (string.IsNullOrEmpty(p))
                    continue;
                
                collection.Add(p);
                if (Path.GetExtension(p) == ".txt")
                    textBuilder.AppendLine(File.ReadAllText(p));
            }
            if(collection.Count > 0)
                data.SetFileDropList(collection);
            if(textBuilder.Length > 0) data.SetData("Text", textBuilder.ToString());
        }

        /// <summary>
        /// The private format carries the '*' string for this application; the drop list and text
        /// serve other applications.
        /// </summary>
        private void CopyAnnotation(string annotPath)
        {
            if (string.IsNullOrEmpty(annotPath)) return;
            var data = new DataObject();
            data.SetData(CopyPasteHelper.BaseAnnotationCopyFormat, annotPath);
            PopulateFileDropListAndText(annotPath, data);
            Clipboard.SetDataObject(data);
        }
        #region BindingProperties
        public bool CanPasteAnnotation { get => _canPasteAnnotation; set => SetProperty(ref _canPasteAnnotation, value); }
        public bool CanPasteMeasurement { get => _canPasteMeasurement; set => SetProperty(ref _canPasteMeasurement, value); }
        /// <summary>
        /// The getter also returns false while the project service is busy, whatever value was
        /// stored.
        /// </summary>
        public bool CanPaste { get => !_projectService.IsBusy && _canPaste; set => SetProperty(ref _canPaste, value); }
        private bool _canPasteAnnotation;
        private bool _canPasteMeasurement;
        private bool _canPaste;

        private MvxCommand<ContextMenuEventArgs>? _canPasteCommand;
        public ICommand CanPasteCommand => _canPasteCommand ??= new MvxCommand<ContextMenuEventArgs>(OnCanPaste);
        /// <summary>
        /// Runs when a context menu opens. A named source element combined with any selection other
        /// than exactly one measurement allows only an annotation paste, into unattached storage.
        /// Otherwise the destination is a measurement: a measurement on the clipboard always
        /// enables paste, and an annotation enables it only when exactly one measurement is
        /// selected.
        /// </summary>
        public void OnCanPaste(ContextMenuEventArgs? e)
        {
            if(e?.Source is FrameworkElement {Name: not null} source && !string.IsNullOrEmpty(source.Name) && SourceIsUnattached(source.Name)){
                CanPasteAnnotation = ClipboardContainsAnnotation();
                CanPaste = CanPasteAnnotation;
                _copyPasteDestinationType = CopyPasteDestinationType.Project;
            }
            else
            {
                _copyPasteDestinationType = CopyPasteDestinationType.Measurement;
                CanPasteAnnotation = ClipboardContainsAnnotation();
                CanPasteMeasurement = Clipboard.ContainsData(CopyPasteHelper.BaseMeasurementCopyFormat);
                if (Clipboard.ContainsData(CopyPasteHelper.BaseMeasurementCopyFormat) ||
                    ClipboardContainsAnnotation() && _projectService.SelectedMeasurements.Count == 1)
                    CanPaste = true;
                else
                    CanPaste = false;
                // Raised explicitly because SetProperty notifies only when the stored value
                // changes, while the getter also depends on IsBusy.
                RaisePropertyChanged(nameof(CanPaste));
            }
        }
        
        /// <summary>
        /// True for either private annotation format, or for a dropped file with a known annotation
        /// type other than Surfer.
        /// </summary>
        private bool ClipboardContainsAnnotation()
        {
            try
            {
                if (Clipboard.ContainsData(CopyPasteHelper.BaseAnnotationCopyFormat) ||
                    Clipboard.ContainsData(CopyPasteHelper.BaseAnnotationCutFormat))
                    return true;
                var droppedFiles = Clipboard.GetFileDropList();
                foreach (string droppedFile in droppedFiles)
                {
                    var annotType =
                        GeneralHelper.GetAnnotationTypeFromExtensionCore(Path.GetExtension(droppedFile));
                    //in this version text, picture, video and voice memos are acceptable
                    if (annotType != AnnotationType.None && annotType != AnnotationType.Surfer)
                        return true;
                }

                return false;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return false;
            }
        }

        private MvxCommand<object>? _cutAnnotationCommand;
        public ICommand CutAnnotationCommand => _cutAnnotationCommand ??= new MvxCommand<object>(CutAnnotations);

        /// <summary>
        /// Accepts a voice memo, a gallery (CurrentPath for images, the video path otherwise) or a
        /// list of notes. It places them in the cut format and watches each file, so that moving or
        /// deleting the source elsewhere updates the owning measurement. AnnotationsCutted carries
        /// the cut objects.
        /// </summary>
        private void CutAnnotations(object? annotations)
        {
            UnsubscribeAllWatchers();
            if (annotations is VoiceMemoListEntry voiceEntry)
            {
                CutAnnotation(voiceEntry.FilePath);
                // The watcher is created after the clipboard is set. Only the pasting code or an
                // outside action changes the file.
                CreateFileWatcher(voiceEntry.FilePath);
            }
            else switch (annotations)
            {
                case GalleryViewModel galleryViewModel:
                {
                    var annotationPath = galleryViewModel.CurrentMediaType == MediaType.Image
                        ? galleryViewModel.CurrentPath
                        : galleryViewModel.CurrentVideo;
                    CutAnnotation(annotationPath);
                    CreateFileWatcher(annotationPath);
                    break;
                }
                case IList annotationsList:
                {
                    var annotPasStr = "";
                    foreach (var a in annotationsList)
                    {
                        if (a is NoteListEntry noteEntry)
                        {
                            annotPasStr = string.Join("*", annotPasStr, noteEntry.FilePath);
                            CreateFileWatcher(noteEntry.FilePath);
                        }
                    }
                
                    CutAnnotation(annotPasStr);
                    break;
                }
            }

            AnnotationsCutted?.Invoke(this, annotations);
        }
        
        /// <summary>
        /// Watches a single file in its directory. Profile files raise Renamed, matching the
        /// "-Delete" rename in DeleteAnnotation; other files raise Deleted.
        /// </summary>
        private void CreateFileWatcher(string annotPath)
        {
            var dir = Path.GetDirectoryName(annotPath);
            // A bare file name has no directory to watch, so no watcher is created.
            if (string.IsNullOrEmpty(dir))
                return;
            
            var fileWatcher = new FileSystemWatcher(dir)
            {
                Filter = Path.GetFileName(annotPath), EnableRaisingEvents = true
            };
            var annotType = GeneralHelper.GetAnnotationTypeFromExtensionCore(Path.GetExtension(annotPath));
            if (annotType == AnnotationType.GlobalProfile || annotType == AnnotationType.MeasurementProfile)
                fileWatcher.Renamed += UnloadAnnotation;
            else
                fileWatcher.Deleted += AnnotDeleted;
            _fileWatchers.Add(fileWatcher);
        }

        /// <summary>
        /// Handles the rename of a cut profile file: raises AnnotationRemoved with the old path,
        /// reloads the measurement that listed it, marks the project dirty and drops the watcher.
        /// FileSystemWatcher raises this on a worker thread unless a synchronizing object is set.
        /// </summary>
        private void UnloadAnnotation(object? sender, RenamedEventArgs e)
        {
            AnnotationRemoved?.Invoke(this, (GeneralHelper.GetAnnotationTypeFromExtensionCore(Path.GetExtension(e.OldFullPath)), e.OldFullPath));
            var destMeas = _projectService.CurrentProject.Measurements.FirstOrDefault(m => m.AnnotationsMetadata.Any(a => a.File == e.OldFullPath));
            destMeas?.LoadAnnotations();
            _projectService.CurrentProject.IsDirty = true;
            UnsubscribeWatchers(new List<FileSystemWatcher> {(FileSystemWatcher)sender});
        }

        /// <summary>
        /// Same as UnloadAnnotation for deleted files, except that the owning measurement is
        /// reloaded before AnnotationRemoved is raised.
        /// </summary>
        private void AnnotDeleted(object? sender, FileSystemEventArgs e)
        {
            var destMeas = _projectService.CurrentProject.Measurements.FirstOrDefault(m => m.AnnotationsMetadata.Any(a => a.File == e.FullPath));
            destMeas?.LoadAnnotations();
            AnnotationRemoved?.Invoke(this, (GeneralHelper.GetAnnotationTypeFromExtensionCore(Path.GetExtension(e.FullPath)), e.FullPath));

            _projectService.CurrentProject.IsDirty = true;
            UnsubscribeWatchers(new List<FileSystemWatcher>{(FileSystemWatcher) sender});
        }

        /// <summary>
        /// Same layout as CopyAnnotation but in the cut format, which makes PasteClipboardToProject
        /// delete the sources after copying.
        /// </summary>
        private void CutAnnotation(string annotPath)
        {
            if (string.IsNullOrEmpty(annotPath)) return;
            var data = new DataObject();
            data.SetData(CopyPasteHelper.BaseAnnotationCutFormat, annotPath);
            PopulateFileDropListAndText(annotPath, data);
            Clipboard.SetDataObject(data);
        }

        private MvxCommand<MouseEventArgs>? _initDragDropCommand;
        public ICommand InitDragDropCommand => _initDragDropCommand ??= new MvxCommand<MouseEventArgs>(InitDragDrop);

        /// <summary>
        /// Mouse-move handler. It starts a copy drag only while the left button is held, and not
        /// from text boxes or media timeline controls. ListViews drag their selected notes and
        /// voice memos, unless a note is being renamed. Galleries drag the current image or video,
        /// and a zoomed image is not dragged. DoDragDrop blocks until the drop ends, so anything
        /// after it sees the result of the drop.
        /// </summary>
        private void InitDragDrop(MouseEventArgs e)
        { 
            if (e.LeftButton != MouseButtonState.Pressed)
                return;
            // Matches any source whose type name contains "TextBox", so text can still be selected
            // by dragging.
            if(e.OriginalSource.GetType().ToString().Contains("TextBox"))
                return;
            if (IsMediaTimelineInteraction(e.OriginalSource as DependencyObject))
                return;
            try
            {
                DataObject? currentDragDataObject = null;
                if (e.Source is ListView {SelectedItems.Count: > 0} listView)
                {
                    //block dragging while renaming notes
                    if (listView.Items.OfType<NoteListEntry>().Any(p => p.IsEditing))
                        return;
                    currentDragDataObject = CreateDataObject(listView.SelectedItems);
                    DragDrop.DoDragDrop(listView, currentDragDataObject, DragDropEffects.Copy);
                }
                //for galleryVM elements:
                else if (e.Source is SidebarGalleryView galleryListView)
                {
                    var vm = (GalleryViewModel)galleryListView.DataContext;
                    currentDragDataObject = StartGalleryVMDragDrop(vm, galleryListView);
                }
                else if (e.Source is Image galleryView)
                {
                    var vm = (GalleryViewModel) galleryView.DataContext;
                    if (vm.ZoomFactor != 1) return;
                    currentDragDataObject = StartGalleryVMDragDrop(vm, galleryView);
                }
                // No drag started: the method returns here, skipping the dirty flag and
                // ReloadAnnotations below.
                if (currentDragDataObject == null)
                    return;
                // The target may have moved the files away, e.g. a move into a file manager. Their
                // metadata files are then removed.
                RemoveOrphantAnnotationMetaFiles(currentDragDataObject);
            }
            catch (Exception)
            {
                // ignored
            }
            // Reached after a finished drag, and also after any exception swallowed above.
            _projectService.CurrentProject.IsDirty = true;
            ReloadAnnotations?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Walks up the visual tree, so a press on any part of a slider, thumb or media element
        /// blocks the drag.
        /// </summary>
        private static bool IsMediaTimelineInteraction(DependencyObject? source)
        {
            while (source != null)
            {
                if (source is Slider or System.Windows.Controls.Primitives.Thumb or BKMediaElement)
                    return true;
                source = VisualTreeHelper.GetParent(source);
            }

            return false;
        }
        
        /// <summary>
        /// For each dragged path that no longer exists, deletes the matching metadata file beside
        /// it. That file's name is the annotation's base name plus the SLM service's metadata file
        /// suffix.
        /// </summary>
        private void RemoveOrphantAnnotationMetaFiles(DataObject dataObject)
        {
            if (dataObject != null && dataObject.GetDataPresent(DataFormats.FileDrop))
            {
                if (dataObject.GetData(DataFormats.FileDrop) is not string[] droppedPaths)
                    return;
                foreach (var annotPath in droppedPaths)
                {
                    if (!File.Exists(annotPath))
                    {
                        //remove the orphaned metafile when annotation file has been deleted
                        var annotFileName = Path.GetFileNameWithoutExtension(annotPath);
                        var directory = Path.GetDirectoryName(annotPath) ?? string.Empty;
                        var metaDataFile = annotFileName +
                                           ((_saveAndLoad as SaveAndLoadSLM)?.AnnotationMetadataFile);
                        metaDataFile = Path.Combine(directory, metaDataFile);
                        if(File.Exists(metaDataFile))
                            File.Delete(metaDataFile);

                    }
                }
            }
        }

        /// <summary>
        /// Drags the gallery's current image or video. Other media types give an empty path, and
        /// the data object then has only the private format. The object is returned after the
        /// blocking DoDragDrop so the caller can check for moved files.
        /// </summary>
        private DataObject StartGalleryVMDragDrop(GalleryViewModel galleryViewModel,DependencyObject dragSource)
        {
            var annotationPath = "";
            if (galleryViewModel.CurrentMediaType == MediaType.Image)
                annotationPath = galleryViewModel.CurrentPath;
            else if (galleryViewModel.CurrentMediaType == MediaType.Video)
                annotationPath = galleryViewModel.CurrentVideo;

            var dataObject = new DataObject();
            dataObject.SetData(CopyPasteHelper.BaseAnnotationCopyFormat, annotationPath);
            PopulateFileDropListAndText(annotationPath, dataObject);
            DragDrop.DoDragDrop(dragSource, dataObject, DragDropEffects.Copy);

            return dataObject;
        }

        /// <summary>
        /// Detaches both handlers and removes the watcher from the list; the caller's collection
        /// must not be _fileWatchers itself.
        /// </summary>
        private void UnsubscribeWatchers(IEnumerable<FileSystemWatcher> watchers)
        {
            foreach (var fileSystemWatcher in watchers)
            {
                fileSystemWatcher.Renamed -= UnloadAnnotation;
                fileSystemWatcher.Deleted -= AnnotDeleted;
                _fileWatchers.Remove(fileSystemWatcher);
            }
        }

        public event EventHandler<AnnotationType>? AnnotationPasted;
        public event EventHandler<(AnnotationType Type, string filePath)>? AnnotationRemoved;
        public event EventHandler<object?>? AnnotationsCutted;
        public event EventHandler? ReloadAnnotations;
        /// <summary>
        /// Builds drag data from notes and voice memos: the '*' string in the private format, plus
        /// a file-drop list. Note text is set in the "Text" format. An empty or null list returns
        /// an empty data object.
        /// </summary>
        private DataObject CreateDataObject(IList items)
        {
            var dataObject = new DataObject();

            if (items == null || items.Count == 0)
                return dataObject;

            var annotPasStr = "";
            var collection = new StringCollection();
            
            foreach (var a in items)
            {
                if (a is NoteListEntry noteEntry)
                {
                    annotPasStr = string.Join("*", annotPasStr, noteEntry.FilePath);
                    collection.Add(noteEntry.FilePath);
                    dataObject.SetData("Text", File.ReadAllText(noteEntry.FilePath));
                }
                else if (a is VoiceMemoListEntry voiceEntry)
                {
                    annotPasStr = string.Join("*", annotPasStr, voiceEntry.FilePath);
                    collection.Add(voiceEntry.FilePath);
                }
            }

            dataObject.SetData(CopyPasteHelper.BaseAnnotationCopyFormat, annotPasStr);
            dataObject.SetFileDropList(collection);
            return dataObject;
        }

        /// <summary>
        /// Dropped files are accepted (Copy, true) only when every file's extension maps to an
        /// annotation type; otherwise the drop is refused (None, false).
        /// </summary>
        public static bool CheckForFileDrops(DragEventArgs e)
        {
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            // An empty array passes All and is accepted; a non-array payload is refused.
            var accepted = files != null && files.All(f => Path.GetExtension(f).GetAnnotationTypeFromExtensionCore() != AnnotationType.Undefined);
            e.Effects = accepted ? DragDropEffects.Copy : DragDropEffects.None;
            return accepted;
        }

        public void UnsubscribeAllWatchers()
        {
            // ToList makes a copy, because UnsubscribeWatchers removes entries from _fileWatchers
            // while it iterates.
            UnsubscribeWatchers(_fileWatchers.ToList());
        }

        private bool SourceIsUnattached(string path)
        {
            // True whenever the selection is not exactly one measurement.
            return _projectService.SelectedMeasurements.Count != 1;
        }

        private bool SourceEqualsDestination(string annotationPath)
        {
            // A plain, case-sensitive substring test. With the settings file in "P", a path such
            // as "P\Unattached\x.wav" contains "P" and counts as a match.
            return SourceIsUnattached(annotationPath) && annotationPath.Contains(Path.GetDirectoryName(_projectService.CurrentProject.SettingsFile) ?? "");
        }

        /// <summary>
        /// Finds the project measurement whose start time equals creationTime. The annotation is
        /// skipped when that measurement already holds the path, unless Ctrl is held.
        /// </summary>
        public void PasteAnnotationsToMeasurement(string annotationFilePath, DateTime creationTime)
        {
            if (annotationFilePath == string.Empty) // if there is no annotation in the folder with the same time
                return;

            if (annotationFilePath.StartsWith("*")) annotationFilePath = annotationFilePath.Remove(0, 1);

            var destinationMeas = _projectService.CurrentProject?.Measurements.FirstOrDefault(x =>
                x.StartDateTimeOffset.DateTime == creationTime);
            
            if (destinationMeas == null)
                return;
                
            if (Keyboard.Modifiers != ModifierKeys.Control && ContainsAnnotation(destinationMeas, annotationFilePath))
                return;
            
            PasteTryCutAnnotToMeasurement(annotationFilePath, destinationMeas, CopyPasteDestinationType.Measurement);            
        }

        /// <summary>
        /// Sends a single annotation path to unattached storage; the Project destination makes
        /// PasteTryCutAnnotToMeasurement copy it there.
        /// </summary>
        public void PasteAnnotationsToUnAttached(string annotationFilePath)
        {
            if (annotationFilePath == string.Empty) // if there is no annotation in the folder with the same time
                return;

            if (annotationFilePath.StartsWith("*")) annotationFilePath = annotationFilePath.Remove(0, 1);
            
            PasteTryCutAnnotToMeasurement(annotationFilePath, null, CopyPasteDestinationType.Project);
        }

        /// <summary>
        /// Splits a '*'-joined string, as produced by the copy and cut commands.
        /// </summary>
        public void PasteAnnotationsToMeasurement(string annotationFilePaths, MeasurementMetadata measurement, string format)
        {
            if (!string.IsNullOrEmpty(annotationFilePaths))
                PasteAnnotationsToMeasurement(GetAnnotationsPathFromClipboard(annotationFilePaths), measurement, format);
        }

        public void PasteAnnotationsToMeasurement(MeasurementMetadata annotations, MeasurementMetadata measurement, string format)
        {
            if (annotations?.FilePaths != null)
                PasteAnnotationsToMeasurement(annotations.FilePaths, measurement, format);
        }

        /// <summary>
        /// The measurement is the project's one of the metadata's start time and serial number. A
        /// cut source is deleted only when its copy reached the measurement, as the clipboard
        /// paste does; the clipboard is then cleared so the cut cannot be pasted twice.
        /// </summary>
        private void PasteAnnotationsToMeasurement(IEnumerable<string> annotationPaths, MeasurementMetadata target, string format)
        {
            // The target measurement must match both the start time and the serial number in the
            // metadata.
            var measurement = _projectService.CurrentProject?.Measurements.FirstOrDefault(m =>
                m.StartDateTimeOffset.DateTime == target?.CreationTime && m.SerialNumber == target.SerialNo);
            if (measurement == null) return;
            var cut = format == CopyPasteHelper.BaseAnnotationCutFormat;
            foreach (var path in annotationPaths)
            {
                // PasteAnnotationToMeasurement reloads annotations only after a real copy, so a
                // grown count shows the paste succeeded.
                var count = measurement.AnnotationsMetadata.Count;
                PasteAnnotationToMeasurement(path, measurement);
                if (cut && measurement.AnnotationsMetadata.Count > count)
                    DeleteAnnotation(path);
            }
            if (cut) Clipboard.Clear();
        }

        /// <summary>
        /// Recomputes the paste flags after a paste has changed or cleared the clipboard.
        /// </summary>
        public void PasteDone()
        {
            CanPasteAnnotation = ClipboardContainsAnnotation();
            CanPasteMeasurement = Clipboard.ContainsData(CopyPasteHelper.BaseMeasurementCopyFormat);
            CanPaste = CanPasteAnnotation || CanPasteMeasurement;
        }
        #endregion

        #region Measurements of another project

        /// <summary>
        /// Reset at the start of each import and checked before each measurement, so a copy already
        /// running finishes.
        /// </summary>
        private bool _importCancelled;
        public event EventHandler? StartedImporting;
        public event EventHandler<ProgressImportEventArgs>? ProgressImporting;
        public event EventHandler? FinishedImporting;
        public event EventHandler? CanceledImporting;

        /// <summary>The measurement that stands first is still imported; the rest of the list is skipped.</summary>
        public void CancelImporting()
        {
            _importCancelled = true;
            CanceledImporting?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Copies the measurement behind the first path of the metadata into the current partition
        /// on a worker task and makes it the current measurement. ConfigureAwait(false) does not
        /// return to the caller's context, so SetCurrentMeasurementNoClear may run on a pool
        /// thread.
        /// </summary>
        public async Task<bool> CopyPositionToPartition(MeasurementMetadata measurement)
        {
            var project = _projectService.CurrentProject;
            var path = measurement?.FilePaths?.FirstOrDefault();
            if (project?.CurrentPartition == null || string.IsNullOrEmpty(path)) return false;
            var copied = await Task.Run(() => CopyMeasurement(project, path, measurement, project.CurrentPartition)).ConfigureAwait(false);
            if (copied == null) return false;
            project.SetCurrentMeasurementNoClear(copied);
            return true;
        }

        /// <summary>
        /// The partition and its rooms are taken over by room names and test type (added when the
        /// project has none); each measurement is copied into it and added to the project. A
        /// cancel leaves the measurements imported so far and raises no FinishedImporting.
        /// </summary>
        public async Task CopyMeasurementsFiles(string measurements)
        {
            // Field layout: [0] partition JSON, [1] source room, [2] receiver room, then pairs of
            // path and metadata JSON starting at [4]; [3] is not read here. With 8 fields, count
            // is (8-4)/2 = 2, with paths at 4 and 6 and metadata at 5 and 7. At least 6 fields
            // means at least one pair, and an odd trailing field is ignored.
            var fields = measurements?.Split(new[] { CopyPasteHelper.Delimiter }, StringSplitOptions.None);
            var project = _projectService.CurrentProject;
            if (project == null || fields == null || fields.Length < 6) return;
            _importCancelled = false;
            StartedImporting?.Invoke(this, EventArgs.Empty);
            var partition = TargetPartition(project, JsonConvert.DeserializeObject<Partition>(fields[0]),
                JsonConvert.DeserializeObject<Room>(fields[1]), JsonConvert.DeserializeObject<Room>(fields[2]));
            var count = (fields.Length - 4) / 2;
            for (var i = 0; i < count && !_importCancelled; i++)
            {
                // Progress is raised before each copy, with a zero-based index.
                ProgressImporting?.Invoke(this, new ProgressImportEventArgs { CurrentMeasurement = i, MeasurementCount = count });
                var metadata = JsonConvert.DeserializeObject<MeasurementMetadata>(fields[5 + 2 * i]);
                var path = fields[4 + 2 * i];
                // ConfigureAwait(true) returns to the caller's context, so AddToProject and the
                // progress events run there rather than on the worker.
                var measurement = await Task.Run(() => CopyMeasurement(project, path, metadata, partition)).ConfigureAwait(true);
                measurement?.AddToProject(project);
            }
            // Saved even after a cancel, so the measurements already imported are kept.
            project.IsDirty = true;
            project.SaveMetaData();
            if (!_importCancelled)
                FinishedImporting?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Reuses a partition with the same test type and the same source and receiver room ids; a
        /// missing room only matches a partition without that room. Otherwise it creates one: a
        /// background partition from the receiver room, an SPC partition from the source room, or a
        /// clone for other test types. The new partition gets id -1 until UpdatePartitionIDs
        /// renumbers, and it gets its calculations file.
        /// </summary>
        private static Partition TargetPartition(IProject project, Partition partition, Room sourceRoom, Room receiverRoom)
        {
            var source = ProjectRoom(project, sourceRoom);
            var receiver = ProjectRoom(project, receiverRoom);
            var target = project.Partitions.FirstOrDefault(p => p.TestType == partition.TestType
                && p.SourceRoom?.RoomID == source?.RoomID && p.ReceiverRoom?.RoomID == receiver?.RoomID);
            if (target != null) return target;
            target = partition.TestType == BACalculation.SuppTask.RoomBckMeasurement ? new BckPartition(receiver)
                : partition.TestType == BACalculation.SuppTask.SPC ? new SPCPartition(source) : partition.Clone();
            target.SourceRoom = source;
            target.ReceiverRoom = receiver;
            target.TestType = partition.TestType;
            // A frequency range already set on the new partition is kept; only a null range is
            // taken from the source partition.
            target.FrequencyRange ??= partition.FrequencyRange;
            target.PartitionID = -1;
            project.Partitions.Add(target);
            project.UpdatePartitionIDs();
            project.CreatePartitionCalculationsFile(target);
            return target;
        }

        /// <summary>The project's room of that name; a copy with the next free id when it has none.</summary>
        private static Room ProjectRoom(IProject project, Room room)
        {
            // A null room gives a null result, so that side of the partition stays empty.
            if (room == null) return null;
            var projectRoom = project.Rooms.FirstOrDefault(r => r.Name == room.Name);
            if (projectRoom != null) return projectRoom;
            // The next id is the highest id plus one, and 0 when the project has no rooms. For
            // example, ids 0 and 2 give 3.
            projectRoom = new Room(room) { RoomID = project.Rooms.Select(r => r.RoomID).DefaultIfEmpty(-1).Max() + 1 };
            project.Rooms.Add(projectRoom);
            return projectRoom;
        }

        /// <summary>
        /// Copies the measurement folder that holds the path (the folder under the other project's
        /// "Meas") into this project and gives the measurement the partition, keeping its function
        /// and source and taking the next free position when its own is taken. Null when the
        /// folder is missing or the project already holds the measurement.
        /// </summary>
        private Measurement? CopyMeasurement(IProject project, string path, MeasurementMetadata metadata, Partition partition)
        {
            // The path may be a file or a folder. The loop climbs until the parent is named "Meas"
            // in any case. For example, "O\Meas\M1\sub" climbs once to "O\Meas\M1". With no "Meas"
            // ancestor it climbs past the root to an empty folder, and null is returned.
            var sourceFolder = string.IsNullOrEmpty(path) ? null : Directory.Exists(path) ? path : Path.GetDirectoryName(path);
            while (!string.IsNullOrEmpty(sourceFolder) && !string.Equals(Path.GetFileName(Path.GetDirectoryName(sourceFolder)), "Meas", StringComparison.OrdinalIgnoreCase))
                sourceFolder = Path.GetDirectoryName(sourceFolder);
            // The project already holds the measurement when creation time and serial number
            // match.
            if (metadata == null || string.IsNullOrEmpty(sourceFolder) || !Directory.Exists(sourceFolder)
                || project.MeasurementsMetadata.Any(m => m.CreationTime == metadata.CreationTime && m.SerialNo == metadata.SerialNo))
                return null;

            var id = Guid.NewGuid();
            var folder = _saveAndLoad.GetUniqueMeasurementFolder(project, id);
            // CopyDirectory takes the destination first; the folder is a new one reserved for the
            // new Guid.
            SaveAndLoad.CopyDirectory(folder, sourceFolder, true);
            var measurement = new Measurement(project, folder) { Id = id };

            // Positions already used by measurements with the same function, rooms, test type and
            // source number.
            var taken = project.GetFunctionMeasurementsMetadata(true, metadata.Function, partition.SourceRoom, partition.ReceiverRoom, partition.TestType)
                .Where(m => m.SourceNumber == metadata.SourceNumber).Select(m => m.Position).ToList();
            measurement.Function = metadata.Function;
            measurement.SourceNumber = metadata.SourceNumber;
            // A taken position moves to the lowest free one. For example, with taken {1, 2, 4} and
            // wanted 2, Range(1, 5) minus taken gives 3; with taken {1, 2} and wanted 1, the
            // result is 3.
            measurement.Position = taken.Contains(metadata.Position) ? Enumerable.Range(1, taken.Max() + 1).Except(taken).First() : metadata.Position;
            measurement.DecayNumber = metadata.DecayNumber;
            measurement.SerialBand = metadata.SerialBand;
            measurement.PowerAmpID = metadata.PowerAmpID;
            measurement.Excluded = metadata.Excluded;
            measurement.OriginalProject = metadata.OriginalProject;
            measurement.Excitation = metadata.Excitation;
            measurement.TriggerLevel = metadata.TriggerLevel;
            measurement.MeasurementMode = metadata.MeasurementMode;
            // The partition, rooms and test type come from the target partition, not from the
            // copied metadata.
            measurement.Partition = partition;
            measurement.SourceRoom = partition.SourceRoom;
            measurement.ReceiverRoom = partition.ReceiverRoom;
            measurement.TestType = partition.TestType;
            return measurement;
        }
        #endregion
    }
}
