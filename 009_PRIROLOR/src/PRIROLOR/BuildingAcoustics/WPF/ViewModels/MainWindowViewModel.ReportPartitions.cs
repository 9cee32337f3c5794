/*
 * Builds partition reports and the data behind them for the main window's view model.
 * CalculateReverberation turns a measurement's first spectrum buffer entry into a decay curve on
 * its newest spectral reverberation-time marker. SelectedGetPartitions collects the partitions
 * under the selected tree node as export models, and OrderByPartitionOrder sorts them by the
 * comma-separated ID list in the project setup. ReportPartitions walks the tree nodes for the
 * requested types and points the current project at each partition in turn. For each section it
 * fills a copy of a Word template in a temporary file, can add a result summary, and merges all
 * temporary files into the chosen document.
 */
using DevExpress.Mvvm;
using Microsoft.Extensions.Logging.Abstractions;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using Serilog;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using MvxApplication = MvvmCross.ViewModels.MvxApplication;
using Color = System.Windows.Media.Color;
using DORRIBEX.Shared.WPF.ViewModels;
using PRIROLOR.Platform.Presentation.WPFStyles;
using Newtonsoft.Json.Linq;

namespace PRIROLOR.BuildingAcoustics.WPF.ViewModels
{
    internal partial class MainWindowViewModel : MvxViewModel
    {
        /// <summary>
        /// Attaches a reverberation decay curve to the measurement's newest spectral
        /// reverberation-time marker. Nothing changes when no such marker exists or the spectrum
        /// buffer is empty.
        /// </summary>
        private void CalculateReverberation(Measurement measurement, MeasurementMetadata metadata)
        {
            // LastOrDefault picks the most recent marker of this type when there are several; a
            // null Markers collection gives null and skips the calculation.
            Marker marker = measurement.Markers?.LastOrDefault(m => m.MarkerType == BKMarkerType.DataSpectralTrSpectrum);

            // Both checks are needed, because First() below throws on an empty buffer.
            if (marker is not null && measurement.SpectrumBuffer.Count > 0)
            {
                // Only the first buffer entry is used, named here as the primary microphone; any
                // further entries are not read.
                KeyValuePair<ParameterConfiguration, ObservableCollection<CPBSpectrum>> primaryMic = measurement.SpectrumBuffer.First();

                // ToList hands the calculation a separate list rather than the observable
                // collection itself.
                List<CPBSpectrum> sourceSpectrum = primaryMic.Value.ToList();

                // The decay comes from the axis descriptor, the spectra, the excitation and
                // trigger settings, the project's sampling interval and standard, and the
                // generator-on and decay sample counts cast to int.
                ReverberationDecay revDec = ReverberationCalculation.CalculateReverberation(primaryMic.Key.AxisConfiguration.AxisDescriptor, 
                                                                                            sourceSpectrum, 
                                                                                            metadata.Excitation, 
                                                                                            metadata.TriggerLevelCurrent, 
                                                                                            ProjectService.CurrentProject.AppSetup.SamplingInterval, 
                                                                                            (int)measurement.GeneratorOnSamples, 
                                                                                            (int)measurement.GeneratorOnSamplesStart, 
                                                                                            (int)measurement.DecayLength, 
                                                                                            ProjectService.CurrentProject.AppSetup.Standard, 
                                                                                            measurement.Partition);

                (var spectrum, var extremesOffsets_dB) = MeasurementHelper.GetEditedSpectrum(measurement, ProjectService.CurrentProject.CalculationsFile, primaryMic.Key);

                // The curve starts at the marker's start time. The display offset applies only
                // when the partition's frequency range allows display frequencies, and is 0
                // otherwise.
                DecayFunction rangeFunction = new DecayFunction(primaryMic.Key, 
                                                                 primaryMic.Key.Name, 
                                                                 revDec, 
                                                                 marker.StartTime, 
                                                                 false, 
                                                                 measurement.Partition.FrequencyRange.AllowDisplayFrequencies ? measurement.Partition.FrequencyRange.OffsetDisplay : 0);

                // Edited data from the calculations file replaces the computed values only when
                // both the spectrum and its dB offsets were found.
                if(spectrum is not null && extremesOffsets_dB is not null)
                    rangeFunction.SetEditedData(spectrum.Values, extremesOffsets_dB);

                // Assigning a new one-item list replaces any range functions the marker held
                // before, so repeated calls don't pile up curves.
                marker.RangeFunctions = new List<RangeFunction>() { rangeFunction };
            }
        }

        /// <summary>
        /// Collects export models for the partitions reachable from the selected tree node, then
        /// orders them by the project's partition order. Node types not handled in the switch give
        /// an empty list.
        /// </summary>
        private List<ExcelExportModel> SelectedGetPartitions()
        {
            var partitions = new List<ExcelExportModel>();
            switch (SelectedNode.Type)
            {
                // Under the root partitions node the tree has two levels, test-type nodes and then
                // partition nodes. Both levels are flattened, and subnodes whose object isn't a
                // Partition are skipped.
                case NodeType.Partitions:
                    partitions.AddRange(_partitionsNode.Subnodes.Aggregate(new List<ExcelExportModel>(),
                        (nodeList, s) =>
                        {
                            nodeList.AddRange(s.Subnodes.Aggregate(new List<ExcelExportModel>(), (nodeTypeList, s1) =>
                            {
                                if (s1.NodeObject is Partition node)
                                    nodeTypeList.Add(new ExcelExportModel(node));
                                return nodeTypeList;
                            }));
                            return nodeList;
                        }));
                    break;

                // For a single test type, only the matching test-type node under the root is
                // flattened, so selecting Impact exports impact partitions only.
                case NodeType.Airborne:
                case NodeType.Impact:
                case NodeType.Facade:
                    partitions.AddRange(_partitionsNode.Subnodes.Where(x => x.Type == SelectedNode.Type).Aggregate(new List<ExcelExportModel>(),
                        (nodeList, s) =>
                        {
                            nodeList.AddRange(s.Subnodes.Aggregate(new List<ExcelExportModel>(), (nodeTypeList, s1) =>
                            {
                                if (s1.NodeObject is Partition node)
                                    nodeTypeList.Add(new ExcelExportModel(node));
                                return nodeTypeList;
                            }));
                            return nodeList;
                        }));
                    break;
                case NodeType.Partition:
                    // A partition node stands for a single partition, and it is added only if its
                    // object is a partition.
                    if (SelectedNode.NodeObject is Partition partNode)
                        partitions.Add(new ExcelExportModel(partNode));
                    break;
                case NodeType.RoomBackground: // Room Background Noise

                    // Background noise and SPC partitions sit one level lower, directly under
                    // their root node as partition nodes.
                    partitions.AddRange(_roomBackgroundNode.Subnodes.Where(x => x.Type == NodeType.Partition).Aggregate(new List<ExcelExportModel>(),
                        (nodeList, s) =>
                        {
                            if (s.NodeObject is Partition node)
                                nodeList.Add(new ExcelExportModel(node));
                            return nodeList;
                        }));
                    break;

                case NodeType.SPC: //SPC

                        // Same one-level flattening as for background noise, over the SPC root
                        // node.
                        partitions.AddRange(_sPCPartitionNode.Subnodes.Where(x => x.Type == NodeType.Partition).Aggregate(new List<ExcelExportModel>(),
                        (nodeList, s) =>
                        {
                            if (s.NodeObject is Partition node)
                                nodeList.Add(new ExcelExportModel(node));
                            return nodeList;
                        }));
                    break;
            }

            return OrderByPartitionOrder(partitions);
        }

        /// <summary>
        /// Sorts by the comma-separated ID list in the project setup. Listed IDs come first in list
        /// order, and unlisted partitions follow in their original order. Example: order "3,1" with
        /// partitions 1, 2 and 3 gives 3, 1, 2.
        /// </summary>
        private List<ExcelExportModel> OrderByPartitionOrder(List<ExcelExportModel> partitions)
        {
            var partitionOrder = _projectService?.CurrentProject?.AppSetup?.PartitionOrder;

            // With no order set, or with at most one partition, the input list itself is returned
            // unsorted.
            if (string.IsNullOrWhiteSpace(partitionOrder) || partitions.Count <= 1)
                return partitions;

            // IDs are compared as strings with no trimming, so an entry such as " 3" matches no
            // partition and partition 3 falls into the remaining group.
            var orderedPartitionIds = partitionOrder.Split(',');

            // Each listed ID is matched on its own, so an ID listed twice adds its partition
            // twice.
            var orderedPartitions = orderedPartitionIds.SelectMany(PartitionId => partitions.Where(p => p.Partition.PartitionID.ToString() == PartitionId)).ToList();

            var remainingPartitions = partitions.Where(x => !orderedPartitionIds.Contains(x.Partition.PartitionID.ToString())).ToList();

            return orderedPartitions.Concat(remainingPartitions).ToList();
        }

        public ICommand ClickTransferCommand
        {
            get
            {
                // Created once on first read and cached; its can-execute state comes from
                // ItPolicies.IsDataSharingAllowed.
                return _clickTransferCommand ?? (_clickTransferCommand = new CommandHandler(() => ClickTransferProject(), ItPolicies.IsDataSharingAllowed));
            }
        }

        public ICommand ClickUploadProjectCommand
        {
            get
            {
                // Created once on first read and always enabled.
                return _clickUploadProjectCommand ?? (_clickUploadProjectCommand = new CommandHandler(() => ClickUploadProject(), true));
            }
        }

        /// <summary>
        /// Reads an image's pixel size into width and height, which stay 0 when the file doesn't
        /// exist. SVG files are measured from the Svg document's dimensions, and other formats are
        /// loaded through System.Drawing.
        /// </summary>
        private void ImageSize(string imageFile, out double width, out double height)
        {
            width = 0;
            height = 0;
            if (!File.Exists(imageFile))
                return;
            // The extension check ignores case, so a file ending in ".SVG" is read as a vector
            // image.
            if (imageFile.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
            {
                var svg = Svg.SvgDocument.Open(imageFile);
                var dimensions = svg.GetDimensions();
                width = dimensions.Width;
                height = dimensions.Height;
            }
            else
            {
                // GDI+ needs the stream to stay open while the Image is in use, which the nested
                // using blocks keep.
                using (var stream = File.Open(imageFile, FileMode.Open, FileAccess.Read))
                {
                    // Both false flags turn off embedded color management and image data
                    // validation, so only the header needs to be read to get the size.
                    using (var image = Image.FromStream(stream, false, false))
                    {
                        height = image.Height;
                        width = image.Width;
                    }
                }
            }
        }

        public ICommand ClickReportCommand
        {
            get
            {
                // While IsBusy is set a click is ignored, not queued.
                return _clickReportCommand ?? (_clickReportCommand = new CommandHandler(() =>
                {
                    if (IsBusy)
                        return;

                    Report(null);
                }, true));
            }
        }

        /// <summary>
        /// Builds one Word report for all partitions under the given node types and writes it to
        /// outputPath. When no path is given, a save dialog asks for one. The report command is
        /// disabled at the start and enabled again at the end.
        /// </summary>
        private void ReportPartitions(List<NodeType> types, string outputPath = null)
        {
            ((ClickReportCommand as CommandHandler))?.SetCanExecute(false);

            // When these types hold no partitions, only a warning is shown and no file is written.
            if (NumberOfPartitions(types) == 0)
            {
                EnvMessageBox.Show(MainWindow.TheMainWindow, GetText("NoMeasurementsFound"), GetText("Warning"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
            }
            else
            {
                if (string.IsNullOrEmpty(outputPath))
                {
                    // The dialog opens in the last export folder, or in the project folder if none
                    // is set. If that folder no longer exists, the initial directory is left
                    // unset.
                    var basedir = string.IsNullOrEmpty(_programSettings.ExportReportFolder) ? _programSettings.ProjectFolder : _programSettings.ExportReportFolder;
                    // A single type names the file after that type's text, with room background
                    // mapped to its own text key. Several types use the generic partitions text,
                    // e.g. "<project> - <Partitions text>".
                    var filename = types.Count == 1 ? $"{_projectService.CurrentProject.Name} - {GetText(types.First() == NodeType.RoomBackground ? "RoomBckMeasurement" : types.First().ToString())}" : $"{_projectService.CurrentProject.Name} - {GetText(NodeType.Partitions.ToString())}";
                    var dlg = new SaveFileDialog { OverwritePrompt = true, InitialDirectory = Directory.Exists(basedir) ? basedir : null, DefaultExt = "*.docx", FileName = filename, Filter = GetText("WordDocumentFilter") };

                    // Cancelling leaves outputPath empty, so the block below is skipped and
                    // nothing is exported.
                    if (dlg.ShowDialog() == DialogResult.OK)
                        outputPath = dlg.FileName;
                }

                if (!string.IsNullOrEmpty(outputPath))
                {
                    var tempFiles = new List<string>();

                    // The selection is kept here and put back after the documents are merged.
                    var selectedNodeTemp = SelectedNode;

                    List<TreeViewNode> nodes = new List<TreeViewNode>();

                    foreach (var type in types)
                    {
                        // SPC and room background have their own root nodes; other types are
                        // looked up among the children of the partitions root.
                        var typeNode = type == NodeType.SPC ? _sPCPartitionNode : type == NodeType.RoomBackground ? _roomBackgroundNode : _partitionsNode.Subnodes.FirstOrDefault(x => x.Type == type);
                        // A missing type node stops the export here, before any file is written.
                        if (typeNode == null)
                            return;

                        
                            nodes.AddRange(typeNode.Subnodes);
                    }

                    //Get partitions in the same order than nodes in treView
                    var orderedNodes = OrderNodesByPartitionOrder(nodes);

                    foreach (var node in orderedNodes)
                    {
                        // Nodes whose object isn't a Partition get no report section.
                        if (node.NodeObject is not Partition partition)
                            continue;
                        List<string> templates = new();

                        // The project's current test type and rooms are switched to this partition
                        // first, because the plot export and report below read the current
                        // project. CurrentTestType also sets decimal places to 0 for SPC.
                        _projectService.CurrentProject.CurrentTestType = partition.TestType;
                        _projectService.CurrentProject.CurrentSourceRoom = partition.SourceRoom;
                        _projectService.CurrentProject.CurrentReceiverRoom = partition.ReceiverRoom;

                        // Background noise and SPC partitions use their own report builders, which
                        // add their temp files to tempFiles.
                        if (partition.TestType == SuppTask.RoomBckMeasurement)
                        {
                            GenerateBckBackgroundReport(ref tempFiles, partition);
                        }
                        else if (partition.TestType == SuppTask.SPC)
                        {
                            GenerateSPCReport(ref tempFiles, partition, string.Empty);
                        }
                        else
                        {
                            // Regular partitions use the template that TemplateName picks from the
                            // ReportTemplates folder next to the executable.
                            var templatePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ReportTemplates",
                                TemplateName(partition));

                            var templateTestProcedure = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ReportTemplates", TemplateTestProcedureName);



                                // Sections come in a fixed order: the optional method and
                                // equipment annex, then the optional geometries annex, then the
                                // partition's main template.
                                if (_programSettings.ReportSettingsIncludeMethodEquipment) templates.Add(templateTestProcedure);
                            
                            

                            if (_programSettings.ReportSettingsIncludePartitionGeometries)
                            {
                                var templateGeometries = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ReportTemplates", TemplateGeometriesName);
                                templates.Add(templateGeometries);
                            }

                            templates.Add(templatePath);

                            try
                            {
                                // page counts this partition's sections from 1 and is passed with
                                // templates.Count, so a section knows its place, e.g. page 2 of 3.
                                int page = 1;
                                // Image sizes are read even when the signature or logo is switched
                                // off; those settings only decide whether the file path is passed
                                // on.
                                ImageSize(_programSettings.SignatureFile, out var widthSignature, out var heightSignature);
                                ImageSize(_programSettings.LogoFile, out var widthLogo, out var heightLogo);

                                foreach (var templ in templates)
                                {
                                    var isAnnex = false;
                                    // A section is flagged as an annex when its template path
                                    // contains the test procedure or geometries name.
                                    if (templ.Contains("TestProcedure") || templ.Contains("Geometries"))
                                        isAnnex = true;
                                    // Each template is copied to a fresh temp file and filled
                                    // there, so the template file itself is not written to.
                                    var tempFile = Path.GetTempFileName();
                                    File.Copy(templ, tempFile, true);
                                    // Plots are exported again for each section from the current
                                    // project state set above, and both items of the result are
                                    // passed to the report.
                                    var plotsFiles = ResultViewModel.ExportPNGAndSVG(_projectService.CurrentProject);
                                    DORRIBEX.Shared.Core.Models.WordExport.CreateReport(_projectService.CurrentProject, partition, tempFile, _textProvider,
                                        plotsFiles.Item1, plotsFiles.Item2,
                                        _programSettings.UseImperialUnits,
                                        _projectService.CurrentProject.CurrentTestType == DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation.SuppTask.SPC ? 0 : _programSettings.CurrentDecimalPlaces,
                                        _programSettings.ReportSettingsSignature,
                                        _programSettings.ReportSettingsTestInstitute,
                                        _programSettings.UseSignatureFile ? _programSettings.SignatureFile : null, widthSignature, heightSignature,
                                        _programSettings.UseLogoFile ? _programSettings.LogoFile : null, widthLogo, heightLogo, page, templates.Count,
                                        isAnnex,
                                        _programSettings.ReportSettingsUseBitmaps,templ.Contains("TemplateASTM"));
                                    // A section's temp file is added only after it is filled. If
                                    // CreateReport throws, the rest of this partition's sections
                                    // are skipped and an error box is shown. The loop then goes on
                                    // with the next partition.
                                    tempFiles.Add(tempFile);
                                    page++;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Show exceptions
                                EnvMessageBox.Show(MainWindow.TheMainWindow, ex.Message, GetText("Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                            }
                        }
                    }

                    // Whether the summary page is added depends on the selected tree node, not on
                    // the types argument. It is left out for room background and SPC.
                    if (_programSettings.ReportSettingsIncludeResultSummary && SelectedNode.Type != NodeType.RoomBackground && SelectedNode.Type != NodeType.SPC)
                    {
                        // export result summary page
                        var partitions = new List<Partition>();
                        var partitionItems = new List<PartitionResultItemWrapper>();
                        // The finally block builds the summary rows even when collecting the
                        // selected partitions throws. That exception still propagates once the
                        // rows are built.
                        try
                        {
                        PartitionResultViewModel.SelectedNode = SelectedNode;
                        PartitionResultViewModel.GetSelectedPartitions(partitions);
                        }
                        finally
                        {
                            PartitionResultViewModel.GeneratePartitionsResultItems(partitions);

                            foreach (var partitionItem in PartitionResultViewModel.PartitionResultItems)
                            {
                                var passing = partitionItem.Difference;
                                var checkImage = String.Empty;
                                // Each pass/fail state maps to a badge image in the Resources
                                // folder; any other state leaves the image path empty.
                                switch (partitionItem.PassFail)
                                {
                                    case PassFailEnums.Ok:
                                        checkImage = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Resources", "badgeChecked.png");                                        
                                        break;
                                    case PassFailEnums.Fail:
                                        checkImage = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Resources", "badgeError.png");
                                        break;
                                    case PassFailEnums.Uncertain:
                                        checkImage = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Resources", "help.png");                                        
                                        break;
                                }
                                // The area follows the imperial-units setting. The other columns
                                // are taken from the result items as they are.
                                var partitionArea = _programSettings.UseImperialUnits ? partitionItem.PartitionAreaImperialUnit : partitionItem.PartitionArea;
                                partitionItems.Add(new PartitionResultItemWrapper(partitionItem.ID.ToString(), partitionItem.SourceRoom, partitionItem.ReceivingRoom, partitionArea.StringValue, partitionItem.TestType, partitionItem.TargetParameter.TargetParameter, partitionItem.TargetLevel.StringValue, partitionItem.MeasuredLevel, partitionItem.Notes.StringValue, partitionItem.Uncertainty, checkImage, passing));
                            }
                        }
                        var templatePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ReportTemplates", "TemplateResultSummary.docx");
                        ImageSize(_programSettings.SignatureFile, out var widthSignature, out var heightSignature);
                        ImageSize(_programSettings.LogoFile, out var widthLogo, out var heightLogo);
                        var tempFile = Path.GetTempFileName();                        
                        File.Copy(templatePath, tempFile, true);

                        // The summary fills a single template, so it is page 1 of 1 and not an
                        // annex. The first collected partition is passed to it, or null when none
                        // were collected.
                        DORRIBEX.Shared.Core.Models.WordExport.CreateReport(_projectService.CurrentProject, partitions.FirstOrDefault(), tempFile, _textProvider,
                            string.Empty, string.Empty,
                            _programSettings.UseImperialUnits,
                            _programSettings.CurrentDecimalPlaces,
                            _programSettings.ReportSettingsSignature,
                            _programSettings.ReportSettingsTestInstitute,
                            _programSettings.UseSignatureFile ? _programSettings.SignatureFile : null, widthSignature, heightSignature,
                            _programSettings.UseLogoFile ? _programSettings.LogoFile : null, widthLogo, heightLogo, 1, 1, false, _programSettings.ReportSettingsUseBitmaps, templatePath.Contains("TemplateASTM"),
                            partitionItems);

                        // The summary is added after all partition sections, so it comes last in
                        // the merged document.
                        tempFiles.Add(tempFile);
                    }

                    // The temp files are merged into outputPath in the order they were added.
                    DORRIBEX.Shared.Core.Models.WordExport.MergeDocuments(outputPath, tempFiles, false);
                    SelectedNode = selectedNodeTemp;
                    // Explorer opens with the new file selected only when no script is running.
                    if (ThreadHelpers.ExecutingScript == false)
                        Process.Start("explorer.exe", " /select,\"" + outputPath + "\"");

                    // The output folder becomes the default folder for the next export.
                    _programSettings.ExportReportFolder = Path.GetDirectoryName(outputPath);
                }
            }

            ((ClickReportCommand as CommandHandler))?.SetCanExecute(true);
        }
    }
}
