/*
 * Exports the spectrum plot as PNG and SVG files, copies or removes measurement rows, and decides
 * which context-menu commands are enabled. ExportPNGAndSVG refreshes the table and reformats the
 * spectrum plot without legend or cursor. It then renders the plot to a bitmap and, through
 * ExportSvg, to SVG, and writes both to new temporary files. ExportSvg rewrites OxyPlot's SVG: it
 * adds a viewBox, swaps image placeholders for embedded SVG resources, drops elements with NaN
 * geometry, and shifts text to match its baseline. The remove, cut and paste commands are created
 * on first use and cached in fields. ContextMenu_Opened disables them, then re-enables them from
 * the selected row and the clipboard contents.
 */
#region Using
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using DevExpress.Mvvm.Native;

using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using OxyPlot;
using OxyPlot.Wpf;
using Svg;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using DORRIBEX.Shared.Core.Helpers;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using CommandHandler = DORRIBEX.Shared.WPF.Models.CommandHandler;
using Path = System.IO.Path;
// ReSharper disable FieldCanBeMadeReadOnly.Local
// ReSharper disable ConvertToUsingDeclaration
// ReSharper disable RedundantLambdaParameterType
// ReSharper disable UnusedVariable
// ReSharper disable UseNullPropagation

#pragma warning disable CA1416, CA1422
#endregion

namespace DORRIBEX.Shared.WPF.ViewModels;

public partial class BaseResultTableViewModel : MvxNotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// The getter falls back to the first key when the stored value is not a key of
    /// SPCSingleValueViewsCollection. An empty collection gives the enum's default.
    /// </summary>
    public virtual SPCSingleValue SelectedSPCView
    {
        get => SPCSingleValueViewsCollection.ContainsKey(_selectedSPCView) ? _selectedSPCView : SPCSingleValueViewsCollection.Keys.FirstOrDefault();
        set
        {
            if (_selectedSPCView == value) return;
            _selectedSPCView = value;
            foreach (var view in SPCSingleValueViewsCollection)
            {
                // Compares against the getter, not the new value. So if value is not a key, the
                // first key's view is the one marked Selected and all others are cleared.
                view.Value.Selected = view.Key == SelectedSPCView;
            }
        }
    }

    /// <summary>
    /// Encodes the bitmap as a single-frame PNG. FileMode.Create overwrites any existing file at
    /// the path.
    /// </summary>
    protected void SaveImageToFile(BitmapSource image, string filePath)
    {
        using (var fileStream = new FileStream(filePath, FileMode.Create))
        {
            BitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            encoder.Save(fileStream);
        }
    }

    /// <summary>
    /// Writes the SVG text as UTF-8 bytes. A null svg produces an empty file.
    /// </summary>
    protected void SaveImageToSvgFile(string svg, string filePath)
    {
        using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(svg ?? "")))
        {
            using (FileStream fs = new FileStream(filePath, FileMode.Create))
            {
                ms.Seek(0, SeekOrigin.Begin);
                ms.CopyTo(fs);
            }
        }
    }

    /// <summary>
    /// Returns the PNG and SVG paths, each a new GUID name in the temp folder. When no spectrum
    /// plot model exists, nothing is written but both paths are still returned.
    /// </summary>
    public (string,string) ExportPNGAndSVG(IProject project)
    {
        //dummy tabel updat to avoid race condition
        ForceUpdate = true;
        UpdateAll(false);
        ForceUpdate = false;
        string filePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()+".png");
        if (File.Exists(filePath))
            File.Delete(filePath);

        string svgFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()+".svg");
        if (File.Exists(svgFilePath))
            File.Delete(svgFilePath);

        var overviewView = ViewsCollection[SuppFunc.Spectrum];

        BKResultSpectrumPlotModelOffice image = overviewView?.ResultOverviewViewmodel?.SpectrumPlotModel;
        if (image != null)
        {
            try
            {
                image.SetCursorVisibility(false);
                // Picks the legend-free format from the standard: ISO717_2020 uses
                // PNG717_NO_LEGEND, EN_12354_3_2024 uses PNG_Facade_NO_Legend, and any other
                // standard uses PNG_NO_LEGEND.
                image.FormatSpectrum(project.AppSetup.Standard == SuppStd.ISO717_2020 ? OverviewSpectrumPlotModel.SpectrumFormats.PNG717_NO_LEGEND
                    : project.AppSetup.Standard == SuppStd.EN_12354_3_2024 ? OverviewSpectrumPlotModel.SpectrumFormats.PNG_Facade_NO_Legend :  OverviewSpectrumPlotModel.SpectrumFormats.PNG_NO_LEGEND
                    , project); //remove Legend
                // Renders at 441 by 498 px and 96 dpi. ExportSvg gets the same size so both files
                // show the same layout.
                BitmapSource pngImage = PngExporter.ExportToBitmap(image, 441, 498, OxyColors.Undefined, 96);
                SaveImageToFile(pngImage, filePath);
                
                string svgCode = ExportSvg(image, 441, 498);
                SaveImageToSvgFile(svgCode, svgFilePath);
                
                // Cursor and default format are restored only when both exports succeed. The
                // finally block resets just the axis theme, so after an exception the cursor stays
                // hidden and the legend-free format remains.
                image.SetCursorVisibility(true);
                image.FormatSpectrum(OverviewSpectrumPlotModel.SpectrumFormats.Default, project); //set Legend back on
            }
            finally
            {
                overviewView.ResultOverviewViewmodel.SetThemeOnAxis();
            }
        }

        return (filePath, svgFilePath);
    }

    /// <summary>
    /// Returns the processed SVG root as a string. Each step below edits the parsed XML in place
    /// before the final ToString.
    /// </summary>
    protected string ExportSvg(PlotModel plotModel, int width, int height)
    {
        var canvas = new Canvas();
        var rc = new CanvasRenderContext(canvas);

        // Asks OxyPlot for a complete SVG document, passing a WPF canvas render context for text
        // measurement.
        string svgString = OxyPlot.SvgExporter.ExportToString(plotModel, width, height, true, rc);
        XElement mainSvgXml = XElement.Parse(svgString);

        //set viewbox
        mainSvgXml = mainSvgXml.DescendantsAndSelf(mainSvgXml.GetDefaultNamespace() + "svg").First();
        // The viewBox uses the plot's current size truncated to whole pixels. A 441 by 498 render
        // gives "0 0 441 498".
        mainSvgXml.SetAttributeValue("viewBox", "0 0 " + ((int)plotModel.Width).ToString() + " " + ((int)plotModel.Height).ToString());

        //collect img names and opacity
        List<string> imageNames = new List<string>();
       
        // Only annotations whose X lies inside the axis's actual range, and which have an image
        // name, are collected. Image-annotation names come first, then date-line names.
        List<(string ImageName, double Opacity)> bkImageNames = plotModel.Annotations.OfType<BkImageAnnotation>()
            .Where(a => a.X.Value >= a.XAxis.ActualMinimum && a.X.Value <= a.XAxis.ActualMaximum)
            .Select(a => (a.ImageName, a.Opacity)).Where(n => !string.IsNullOrEmpty(n.ImageName))
            .ToList();

        List<string> dateLineImageNames = plotModel.Annotations.OfType<DateLineAnnotation>()
            .Where(a => a.X >= a.XAxis.ActualMinimum && a.X <= a.XAxis.ActualMaximum)
            .Select(a => a.ImageName)
            .Where(n => !string.IsNullOrEmpty(n))
            .ToList();

        if (bkImageNames.Count > 0)
            imageNames.AddRange(bkImageNames.Select(n => n.ImageName));
        if (dateLineImageNames.Count > 0)
            imageNames.AddRange(dateLineImageNames);

        //collect img elements from svg an save their parents
        List<XElement> imageXElements = mainSvgXml.Descendants(mainSvgXml.GetDefaultNamespace() + "image").ToList();
        // Parents are captured before any replacement, so each placeholder can still be swapped
        // for its group later.
        List<XElement> imageParents = imageXElements.Select(n => n.Parent).ToList();

        // index pairs the n-th collected name with the n-th <image> element in document order. The
        // order of the name list must therefore match the order of the rendered images.
        int index = 0;
        //iterate all image names, add to svg
        foreach (var fileName in imageNames.Where(s => s.Count() >= 1).ToList())
        {
            //read image url x/y
            string svgX = imageXElements.ElementAt(index).Attributes("x").FirstOrDefault().Value;
            string svgY = imageXElements.ElementAt(index).Attributes("y").FirstOrDefault().Value;

            //load internal svg
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // The embedded resource name is the fixed prefix plus the annotation's image name, so
            // the name must carry whatever suffix the resource was embedded with.
            Stream iStream = assembly.GetManifestResourceStream("DORRIBEX.Shared.WPF.Resources.Svg." + fileName);
            var document = Svg.SvgDocument.Open<Svg.SvgDocument>(iStream);
            XElement customSource = XElement.Parse(document.GetXML());

            int.TryParse(imageXElements.ElementAt(index).Attributes("width").FirstOrDefault().Value, out int imgWidth);
            int.TryParse(customSource.Attributes("width").FirstOrDefault().Value, out int sourceWidth);
            double scaleFactor = (double)imgWidth / (double)sourceWidth;
            
            var numberDecimalSeparator =  System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            // SVG needs a dot as decimal mark. Under a culture that writes "0,5", the culture
            // separator is replaced to give "0.5".
            var scale = !double.IsInfinity(scaleFactor) ? $"{scaleFactor}".ToString().Replace(numberDecimalSeparator, ".") : "1";      //svg scale has [10.00]   format

            //get SVG G konte
            XElement gContainer = customSource.Descendants(mainSvgXml.GetDefaultNamespace() + "g").FirstOrDefault();
                
            //set transformation parameters to g container
            if (gContainer != null)
            {
                // The first <g> of the resource (searched in the SVG namespace) is moved to the
                // placeholder's x/y and scaled. It then replaces the placeholder's parent element.
                gContainer.SetAttributeValue("transform", $"translate({svgX},{svgY}) scale({scale})");
                
                // When any in-range image annotation exists, every replaced group gets opacity
                // 0.5, including date-line images.
                if(bkImageNames.Select(o=>o.Opacity).Count() > 0)
                    gContainer.SetAttributeValue("opacity", "0.5");

                 //replace with g
                 imageParents.ElementAt(index).ReplaceWith(gContainer);
            }

            // Advances even when the resource has no <g>, so later names stay paired with their
            // own placeholders.
            index++;
        }

        //clear NaN elements from svg
        string[] attributes = { "transform", "cy", "cx", "points" };
        // Removes each element, with its children, whose transform, cx, cy or points value
        // contains "NaN". XContainer's Remove extension takes a snapshot of the query before
        // deleting, so removal during the lazy enumeration is not an issue.
        foreach (string attrName in attributes)
        {
            IEnumerable<XElement> elementsToRemove = mainSvgXml.Descendants().Where(e => e.Attribute(attrName)?.Value.Contains("NaN") ?? false);
            elementsToRemove.Remove();
        }

        //modify the text algngin issue
        List<XElement> textXElements = mainSvgXml.Descendants(mainSvgXml.GetDefaultNamespace() + "text").ToList();
        string resultString;
        // Each text element is read for a transform and a dominant-baseline value; .Value is taken
        // directly, so both attributes must be present.
        foreach (XElement textAttribute in textXElements)
        {
            string tAttribute = textAttribute.Attribute("transform").Value;
            // Whatever follows the translate, such as " rotate(-90)", is kept as it is.
            int translateEnd = tAttribute.IndexOf(')') + 1;

            // Keeps only digits, signs, dots and commas of the translate. For example,
            // "translate(12.5,-30.25)" becomes "12.5,-30.25", which splits into x "12.5" and y "-30.25".
            resultString = string.Join("", tAttribute.Substring(0, translateEnd).ToCharArray().Where(c => char.IsDigit(c) || c == '.' || c == ',' || c == '-'));

            // x is kept as text and written back unchanged; only y is parsed and shifted.
            string[] xAndY = resultString.Split(',');

            // y is shifted as a decimal, so its digits and sign are kept. For example, y "30.25"
            // with a hanging baseline becomes "40.25", and "-30.25" becomes "-20.25".
            decimal yValue = decimal.Parse(xAndY[1], System.Globalization.CultureInfo.InvariantCulture);

            int alignmentShift = 0;
            // Shifts depend on the baseline. With "middle", translate(100,50) becomes
            // translate(100,54). With "baseline", "translate(12,30) rotate(-90)" becomes
            // "translate(12,27) rotate(-90)". Any other value leaves y unchanged.
            if (textAttribute.Attribute("dominant-baseline").Value == "hanging")
                alignmentShift = 10;//10 px shift to bottom
            if (textAttribute.Attribute("dominant-baseline").Value == "middle")
                alignmentShift = 4;//4 px shift to bottom
            if (textAttribute.Attribute("dominant-baseline").Value == "baseline")
                alignmentShift = -3;//3 px shift to top

            string y = (yValue + alignmentShift).ToString(System.Globalization.CultureInfo.InvariantCulture);
            var add = textXElements.FirstOrDefault(a => a.Attribute("transform")?.Value.Equals(tAttribute) ?? false);
            add.SetAttributeValue("transform",$"translate({xAndY[0]},{y}){tAttribute.Substring(translateEnd)}");
        }

        // Font family and size are forced on all text after positioning, replacing whatever
        // OxyPlot wrote.
        foreach (XElement text in textXElements)
        {
            text.SetAttributeValue("font-family","Segoe UI");
            text.SetAttributeValue("font-size","12");
        }

        return mainSvgXml.ToString();
    }

    /// <summary>
    /// Built on first access and cached. It puts the text from TableStringBuilder on the clipboard
    /// as a plain data object.
    /// </summary>
    public ICommand CopyTableCommand
    {
        get
        {
            return _copyTableCommand ?? (_copyTableCommand = new CommandHandler(() =>
            {
                StringBuilder sb = TableStringBuilder();
                Clipboard.SetDataObject(sb.ToString());
            }, true));
        }
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        // MvvmCross SetProperty raises PropertyChanged only when the value actually changes.
        set => SetProperty(ref _isExpanded, value);
    }

    public ICommand RemovePositionCommand
    {
        get
        {
            return _removePositionCommand ?? (_removePositionCommand = new CommandHandler(() =>
            {
                // Acts only when the selected index is within RowObjects and that row maps to an
                // OverviewPositionModel. Averages and other row kinds are ignored.
                if (RowObjects.Count > SelectedRowIndex && RowObjects[DataTable.Rows[SelectedRowIndex]] is OverviewPositionModel positionVm)
                {
                    // A linked measurement from another partition of the same project gets a
                    // message naming that partition. For LipAndPower the partition is matched by
                    // receiver room alone; otherwise both source and receiver room must match.
                    if (positionVm.Linked && positionVm.FromAnotherPartition && !positionVm.FromAnotherProject)
                    {
                        string message = ProjectService.CurrentProject.CurrentTestType == SuppTask.LipAndPower
                            ? string.Format(_textProvider.GetText("","", "DeletingLinkedMeasurementText"), ProjectService.CurrentProject.Partitions.FirstOrDefault(p => p.ReceiverRoom?.RoomID == positionVm.Measurement.ReceiverRoomID))
                            : string.Format(_textProvider.GetText("","", "DeletingLinkedMeasurementText"), ProjectService.CurrentProject.Partitions.FirstOrDefault(p => p.SourceRoom?.RoomID == positionVm.Measurement.SourceRoomID && p.ReceiverRoom?.RoomID == positionVm.Measurement.ReceiverRoomID));
                        MessageBoxResult conf = EnvMessageBox.Show(Application.Current.MainWindow, message, _textProvider.GetText("","", "DeletingLinkedMeasurement"), MessageBoxButton.YesNo, BKMessageBoxIcons.Warning);
                        // In the linked case only Yes continues. In the other branch, No is the
                        // default and only an explicit No cancels.
                        if (conf != MessageBoxResult.Yes) return;
                    }
                    else
                    {
                        MessageBoxResult conf = EnvMessageBox.Show(Application.Current.MainWindow, _textProvider.GetText("","", "DeleteProjectMeasurements"), _textProvider.GetText("","", "Warning"), MessageBoxButton.YesNo, BKMessageBoxIcons.Warning, MessageBoxResult.No);
                        if (conf == MessageBoxResult.No) return;
                    }

                    // Annotations are deleted before the measurement and its files are removed
                    // from the project.
                    DeleteMeasurementAnnotations(positionVm.Measurement);
                    ProjectService.RemoveMeasurementFromProjectAndDeleteFiles(positionVm.Measurement, ProjectService.CurrentProject);

                    // After removal, listeners are told Excluded changed, the
                    // selected-measurements handler is rerun with null arguments, a manual change
                    // is raised, and the selection returns to the first row.
                    positionVm.RaisePropertyChanged(nameof(positionVm.Excluded));
                    ProjectServiceSelectedMeasurementsChanged(this, null);
                    OnManualChange(new RoutedEventArgs());
                    SelectedRowIndex = 0;
                }
            }, true));
        }
    }

    public ICommand CutPositionCommand
    {
        get
        {
            return _cutPositionCommand ?? (_cutPositionCommand = new CommandHandler(() =>
            {
                // Reads the row through DefaultView, so here SelectedRowIndex is taken in view
                // order. RemovePositionCommand indexes DataTable.Rows directly.
                DataRowView sourceRowView = DataTable.DefaultView[SelectedRowIndex];
                if (sourceRowView == null) return;

                // Finds the RowObjects entry keyed by that DataRow. When no entry matches or it is
                // not a position, the model is null and the command returns.
                OverviewPositionModel positionVm = RowObjects.ElementAtOrDefault((RowObjects.IndexOf(
                    p => p.Key == sourceRowView.Row))).Value as OverviewPositionModel;

                if (positionVm == null) return;

                MeasurementMetadata positionMeasurement = positionVm.Measurement;

                // The project measurement is matched by start time (the offset's DateTime part)
                // equal to CreationTime plus equal serial number. Its folder becomes the only path
                // copied to the clipboard; with no match nothing is copied.
                var measure = positionVm.Project.Measurements.FirstOrDefault(x => x.StartDateTimeOffset.DateTime == positionMeasurement.CreationTime && x.SerialNumber == positionMeasurement.SerialNo);

                if (measure != null)
                {
                    positionMeasurement.FilePaths = new List<string>() { measure.MeasurementFolder };
                    CopyPasteHelper.CopyMeasurementToClipboard(positionMeasurement);
                }
            }, true));
        }
    }

    
    /// <summary>
    /// Set only by ContextMenu_Opened and raises no change notification. Consumers learn of new
    /// values through the paste command's RaiseCanExecuteChanged.
    /// </summary>
    public bool CanPasteMeas  { get; set; }
    #region ContextMenu
    /// <summary>
    /// Early returns leave remove, cut and paste disabled when: there are no rows, the group names
    /// an SPC value that is not also a SuppFunc, the group is not a SuppFunc, or it is a
    /// low-frequency function.
    /// </summary>
    public virtual void ContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        ((CommandHandler)_removePositionCommand)?.SetCanExecute(false);
        ((CommandHandler)_cutPositionCommand)?.SetCanExecute(false);
        CanPasteMeas = false;
        _pastePositionCommand.RaiseCanExecuteChanged();
        if (RowObjects.Count == 0) return;
        DataRow selectedRow = DataTable.Rows[SelectedRowIndex];
        string header = ((TypeText)selectedRow.ItemArray[1])?.Group;
        if (Enum.TryParse(header, out SPCSingleValue spc) && !Enum.IsDefined(typeof(SuppFunc), header)) return;
        if (!Enum.TryParse(header, out SuppFunc overview)) return;
        if (IsLFMeasurement(overview)) return;
        object selected = RowObjects[DataTable.Rows[SelectedRowIndex]];

        // Remove and cut need a position row. In a ReverberationViewModel they are allowed when
        // relations are hidden or a relation is being shown; elsewhere, whenever the group is not
        // Reverberation.
        bool allowRemoveCut = selected is OverviewPositionModel && (this is ReverberationViewModel ? !ShowRelations || ShowingRelation : overview != SuppFunc.Reverberation);
        ((CommandHandler)_removePositionCommand)?.SetCanExecute(allowRemoveCut);
        ((CommandHandler)_cutPositionCommand)?.SetCanExecute(allowRemoveCut);

        if (selected == null) return;

        //measurement in clipboard
        var measurementFromClipBoard = CopyPasteHelper.MeasurementFromClipBoard;
        // A measurement on the clipboard takes priority; annotation data is checked only when
        // there is none.
        if (measurementFromClipBoard != null)
        {
            CanPasteMeas = CanPaste(measurementFromClipBoard, selected);
            _pastePositionCommand.RaiseCanExecuteChanged();
        }
        else
        {
            //annotation in clipboard (copy)
            var xmlMetaDataToCopy = CopyPasteHelper.AnnotationFromClipBoard(CopyPasteHelper.BaseAnnotationCopyFormat);
            // Parsed copy data is checked against the selection. When parsing gives null but raw
            // data exists in that format, any position row is accepted.
            if(xmlMetaDataToCopy != null)
            {
                CanPasteMeas = CanPasteAnnotation(xmlMetaDataToCopy,selected);
                _pastePositionCommand.RaiseCanExecuteChanged();
            }
            else
            {
                var file =Clipboard.GetData(CopyPasteHelper.BaseAnnotationCopyFormat);
                if (file != null)
                {
                    CanPasteMeas = CanPasteAnnotation(selected);
                    _pastePositionCommand.RaiseCanExecuteChanged();
                }
            }

            //annotation in clipboard (cut)
            var xmlMetaDataToCopyCut = CopyPasteHelper.AnnotationFromClipBoard(CopyPasteHelper.BaseAnnotationCutFormat);
            // The cut format is checked after the copy format, so when both are present the cut
            // result is the one CanPasteMeas keeps.
            if(xmlMetaDataToCopyCut != null)
            {
                CanPasteMeas = CanPasteAnnotation(xmlMetaDataToCopyCut,selected);
                _pastePositionCommand.RaiseCanExecuteChanged();
            }
            else
            {
                var file =Clipboard.GetData(CopyPasteHelper.BaseAnnotationCutFormat);
                if (file != null)
                {
                    CanPasteMeas = CanPasteAnnotation(selected);
                    _pastePositionCommand.RaiseCanExecuteChanged();
                }
            }
        }
    }

    /// <summary>
    /// Low-frequency level functions and LowFrequency itself are excluded from remove, cut and
    /// paste.
    /// </summary>
    bool IsLFMeasurement(SuppFunc func)
    {
        List<SuppFunc> lfFunctions = new List<SuppFunc>()
        {
            SuppFunc.LVL_D_2m,
            SuppFunc.LVL_D_4m,
            SuppFunc.LVL_D_2m,
            SuppFunc.LVL_NT_2m,
            SuppFunc.LVL_NT_4m,
            SuppFunc.LowFrequency
        };

        return lfFunctions.Contains(func);
    }

    /// <summary>
    /// Returns false for null input, low-frequency functions, or a measurement whose settings
    /// source differs from the current project's settings file.
    /// </summary>
    private bool CanPaste(MeasurementMetadata sourceMeasurement, object destinationOverviewPosition)
    {
        if ((sourceMeasurement == null) || (destinationOverviewPosition == null) || IsLFMeasurement(sourceMeasurement.Function)) return false;
        if (!CopyPasteHelper.SourceEqualsDestination(sourceMeasurement,ProjectService.CurrentProject.SettingsFile)) return false;

        SuppFunc source = sourceMeasurement.Function;
        if (destinationOverviewPosition is OverviewPositionModel mea)
        {
            if (IsLFMeasurement(mea.Function)) return false;

            // Same function: allowed only with a different source number, e.g. source 1 onto a
            // position measured with source 2.
            if (mea.Function == source)   return sourceMeasurement.SourceNumber != mea.Measurement.SourceNumber; //mq, different source number is required for copy/paste
            // Different functions: allowed unless either side is Reverberation.
            return source != SuppFunc.Reverberation && mea.Function != SuppFunc.Reverberation;
        }

        if (destinationOverviewPosition is OverviewAverageModel avg)
        {
            if (IsLFMeasurement(avg.Function)) return false;

            // An average of a different function, with neither side Reverberation, accepts the
            // paste. Other average cases fall through to the partition check.
            if (avg.Function != source && source != SuppFunc.Reverberation && avg.Function != SuppFunc.Reverberation) return true;
        }

        // Finds the partition with the measurement's test type and rooms; a missing room is
        // compared as -1.
        Partition currentPartition = ProjectService.CurrentProject.Partitions.FirstOrDefault(x => x.TestType == sourceMeasurement.TestType && (x.SourceRoom?.RoomID ?? -1) == sourceMeasurement.SourceRoomID && (x.ReceiverRoom?.RoomID ?? -1) == sourceMeasurement.ReceiverRoomID);

        if (currentPartition == null) return false;

        int currentPartitionID = currentPartition.PartitionID;

        // Pasting is allowed only from a partition other than the current one. A measurement with
        // no matching partition returns false above.
        return currentPartitionID != ProjectService.CurrentProject.CurrentPartition.PartitionID;
    }

    /// <summary>
    /// Used when annotation clipboard data exists but cannot be parsed. Any position row accepts
    /// it.
    /// </summary>
    protected bool CanPasteAnnotation(object destinationOverviewPosition)
    {
        return destinationOverviewPosition is OverviewPositionModel;
    }
    #endregion
}
