using System.IO;
using System.Windows;
using System.Windows.Media;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Views;
using Newtonsoft.Json;

namespace DORRIBEX.Shared.WPF.Helpers
{
    /// <summary>
    /// Clipboard and drag-and-drop formats of measurements and annotations, and the text that
    /// carries a measurement's metadata in them.
    /// </summary>
    public static class CopyPasteHelper
    {
        public const string BaseMeasurementCopyFormat = "DORRIBEX.MeasurementCopy";
        public const string BaseMeasurementsFileCopyFormat = "DORRIBEX.MeasurementsFileCopy";
        public const string BaseAnnotationCopyFormat = "DORRIBEX.AnnotationCopy";
        public const string BaseAnnotationCutFormat = "DORRIBEX.AnnotationCut";

        /// <summary>Separates the fields of a copied text; it cannot occur in a file path.</summary>
        public const string Delimiter = "<|>";

        // A measurement text: name, measurement name, creation time, additional information, then
        // the whole metadata as JSON (five fields, the count a drop checks for).
        private const int MeasurementFields = 5;

        public static string MeasurementToString(MeasurementMetadata measurement)
        {
            return string.Join(Delimiter, measurement.Name, measurement.MeasurementName, measurement.CreationTime.ToString("o"),
                measurement.AdditionalInformation, JsonConvert.SerializeObject(measurement));
        }

        /// <summary>The metadata in a measurement text; null for any other text (such as a plain path of an older copy).</summary>
        public static MeasurementMetadata MeasurementFromString(string text)
        {
            var fields = text?.Split(new[] { Delimiter }, StringSplitOptions.None);
            if (fields == null || fields.Length != MeasurementFields)
                return null;
            try
            {
                return JsonConvert.DeserializeObject<MeasurementMetadata>(fields[MeasurementFields - 1]);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public static MeasurementMetadata MeasurementFromClipBoard => MeasurementFromString(ClipboardText(BaseMeasurementCopyFormat));

        public static string MeasurementListFromClipBoard => ClipboardText(BaseMeasurementsFileCopyFormat);

        public static MeasurementMetadata AnnotationFromClipBoard(string format) => MeasurementFromString(ClipboardText(format));

        public static void CopyMeasurementToClipboard(MeasurementMetadata measurement) => SetClipboard(BaseMeasurementCopyFormat, MeasurementToString(measurement));

        public static void CopyMeasurementsStringToClipboard(string measurements)
        {
            if (!string.IsNullOrEmpty(measurements))
                SetClipboard(BaseMeasurementsFileCopyFormat, measurements);
        }

        /// <summary>True when the measurement's (or annotation's) files lie in the folder of the given project.</summary>
        public static bool SourceEqualsDestination(MeasurementMetadata measurement, string settingsFile)
        {
            return IsInProjectFolder(measurement?.FilePaths?.FirstOrDefault(), settingsFile);
        }

        /// <summary>
        /// True when a copied measurement list comes from the given project. The list holds four
        /// project fields (partition, source room, receiving room, setup), then the files path and
        /// metadata of each measurement.
        /// </summary>
        public static bool SourceEqualsDestination(string measurements, string settingsFile)
        {
            var fields = measurements?.Split(new[] { Delimiter }, StringSplitOptions.None);
            return fields != null && fields.Length > 4 && IsInProjectFolder(fields[4], settingsFile);
        }

        /// <summary>The tree node under the point of a drag.</summary>
        public static TreeViewNode NodeFromDragEventArgs(DragEventArgs e)
        {
            for (var element = e.OriginalSource as DependencyObject; element != null; element = Parent(element))
            {
                if (element is FrameworkElement { DataContext: TreeViewNode node })
                    return node;
            }
            return null;
        }

        /// <summary>True when a drag is over the annotation side bar.</summary>
        public static bool IsDragEventToAnnotations(DragEventArgs e)
        {
            for (var element = e.OriginalSource as DependencyObject; element != null; element = Parent(element))
            {
                if (element is SidebarAnnotationView)
                    return true;
            }
            return false;
        }

        private static DependencyObject Parent(DependencyObject element)
        {
            return element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
        }

        private static bool IsInProjectFolder(string path, string settingsFile)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(settingsFile))
                return false;
            var projectFolder = Path.GetFullPath(Path.GetDirectoryName(settingsFile)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(projectFolder, StringComparison.OrdinalIgnoreCase);
        }

        private static string ClipboardText(string format)
        {
            return Clipboard.ContainsData(format) ? Clipboard.GetData(format) as string : null;
        }

        private static void SetClipboard(string format, string text)
        {
            Clipboard.Clear();
            var data = new DataObject();
            data.SetData(format, text);
            Clipboard.SetDataObject(data);
        }
    }
}
