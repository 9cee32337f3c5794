using System;
using System.Collections.Generic;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.WPF.Services
{
    /// <summary>
    /// Copy, cut, paste and drag-drop of measurements and annotations between the project,
    /// measurements and the unattached list.
    /// </summary>
    public interface ICopyPasteService
    {
        /// <summary>
        /// Detaches any watchers the service has subscribed; call before disposing the owner.
        /// </summary>
        void UnsubscribeAllWatchers();
        /// <summary>
        /// Only the old measurement path is required; every optional argument defaults to null or
        /// false when the caller has nothing to carry over.
        /// </summary>
        void PasteMeasurementToProject(String oldMeasPath,
            List<Marker> markers = null,
            string annotationPaths = null,
            Dictionary<string, DateTime> profileAnnotations = null,
            string measurementName = null,
            string SoundRecordedSignalWeight = null,
            bool generatedMeasurement = false,
            Measurement baseMeasurement = null);

        /// <summary>
        /// The destination type decides where the annotation lands when it is cut or copied.
        /// </summary>
        void PasteTryCutAnnotToMeasurement(string oldAnnotPath, Measurement meas,
            CopyPasteDestinationType copyPasteDestinationType);

        /// <summary>
        /// The creation time is passed with the file so the annotation can be tied to a point in
        /// the measurement.
        /// </summary>
        void PasteAnnotationsToMeasurement(string annotationFilePath, DateTime creationTime);

        void PasteAnnotationsToUnAttached(string annotationFilePath);

        /// <summary>
        /// Pastes the annotation files ('*'-separated paths, or the files of a copied annotation
        /// text) into the project's measurement of that metadata; with the cut format the sources
        /// are removed after the copy.
        /// </summary>
        void PasteAnnotationsToMeasurement(string annotationFilePaths, DORRIBEX.Shared.Core.Services.WebXi.Measurements.MeasurementMetadata measurement, string format);
        void PasteAnnotationsToMeasurement(DORRIBEX.Shared.Core.Services.WebXi.Measurements.MeasurementMetadata annotations, DORRIBEX.Shared.Core.Services.WebXi.Measurements.MeasurementMetadata measurement, string format);

        /// <summary>A paste has been carried out: the paste flags are read again from the clipboard.</summary>
        void PasteDone();

        /// <summary>
        /// Copies a measurement of another project into the current partition and makes it the
        /// current measurement (not yet added to the project); false when nothing was copied.
        /// </summary>
        System.Threading.Tasks.Task<bool> CopyPositionToPartition(DORRIBEX.Shared.Core.Services.WebXi.Measurements.MeasurementMetadata measurement);

        /// <summary>
        /// Imports a measurement list copied from another project (partition, source room,
        /// receiving room, setup, then files path and metadata of each measurement).
        /// </summary>
        System.Threading.Tasks.Task CopyMeasurementsFiles(string measurements);
        void CancelImporting();
        event EventHandler StartedImporting;
        event EventHandler<DORRIBEX.Shared.Core.ViewModels.ProgressImportEventArgs> ProgressImporting;
        event EventHandler FinishedImporting;
        event EventHandler CanceledImporting;
        event EventHandler PastedMeasurementToProject;
        event EventHandler<AnnotationType> AnnotationPasted;

        /// <summary>
        /// Carries the annotation type together with a string identifying what was removed.
        /// </summary>
        event EventHandler<(AnnotationType Type, string filePath)> AnnotationRemoved;
        event EventHandler<object> AnnotationsCutted;
        event EventHandler ReloadAnnotations;

        System.Windows.Input.ICommand PasteToProjectCommand { get; }
        System.Windows.Input.ICommand DropCommand { get; }
        System.Windows.Input.ICommand CopySelectedMeasToClipboardCommand { get; }
        System.Windows.Input.ICommand CopyAnnotationCommand { get; }
        System.Windows.Input.ICommand CanPasteCommand { get; }
        System.Windows.Input.ICommand CutAnnotationCommand { get; }
        System.Windows.Input.ICommand InitDragDropCommand { get; }

        /// <summary>
        /// The three CanPaste flags are settable so bound views see changes.
        /// </summary>
        bool CanPasteAnnotation { get; set; }
        bool CanPasteMeasurement { get; set; }
        bool CanPaste { get; set; }
    }
}
