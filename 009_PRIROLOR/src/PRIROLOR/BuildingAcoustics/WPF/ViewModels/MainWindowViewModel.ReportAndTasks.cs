/*
 * Builds Word reports for the selected tree node and drives the status-bar task display. Report
 * branches on the selected node: a single partition gets a save dialog, temporary result settings,
 * one or more filled template copies and an optional merge into the output file, while group nodes
 * are handed to ReportPartitions with a list of node types. TemplateName, TemplateGeometriesName
 * and TemplateTestProcedureName pick template file names from the test type and standard, and read
 * the project's CurrentTestType, which Report sets first. OrderNodesByPartitionOrder sorts
 * partition nodes by a stored ID list. AddTask and the UI properties mirror the newest task into
 * the progress bar, title and icon.
 */
using PRIROLOR.BuildingAcoustics.WPF.Helpers;
using PRIROLOR.BuildingAcoustics.WPF.Services;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DevExpress.Mvvm.Native;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using MvvmCross.Views;
using Newtonsoft.Json.Linq;
using OxyPlot;
using OxyPlot.Series;
using Serilog;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using WordExport = DORRIBEX.Shared.Core.Models.WordExport;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Converters;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.ViewModels;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Velopack;
using Velopack.Sources;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxResult = System.Windows.Forms.DialogResult;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;
using System.IO.Pipes;
using Serilog.Core;
using PRIROLOR.BuildingAcoustics.WPF.Properties;
using System.Xml.Serialization;
using System.Windows.Controls;
using System.Text.Json;
using System.Numerics;

namespace PRIROLOR.BuildingAcoustics.WPF.ViewModels
{
    internal partial class MainWindowViewModel : MvxViewModel
    {
        #region private methods
        /// <summary>
        /// Writes the report to outputPath. When outputPath is null or empty and a partition is
        /// selected, the user is asked for a path first. A cancelled dialog leaves outputPath
        /// empty, so no document is generated.
        /// </summary>
        internal void Report(string outputPath = null)
        {
            // Only a node that wraps a Partition object takes this path. The Report command is
            // disabled until generation finishes, so it cannot be started twice.
            if (SelectedNode?.NodeObject is Partition partition)
            {
                (ClickReportCommand as CommandHandler)?.SetCanExecute(false);
                if (string.IsNullOrEmpty(outputPath))
                {
                    // Falls back to the project folder when no export folder has been remembered
                    // yet.
                    string folder = string.IsNullOrEmpty(_programSettings.ExportReportFolder) ? _programSettings.ProjectFolder : _programSettings.ExportReportFolder;
                    // SPC names the file after the source room and adds the extension itself.
                    // Facade and room background use the receiver room, and every other test uses
                    // both rooms, for example project "P", rooms "A" and "B" gives "P (A - B)".
                    string fileName = _projectService?.CurrentProject?.CurrentTestType == SuppTask.SPC
                        ? $"{_projectService.CurrentProject.Name} ({partition.SourceRoom.Name}).docx"
                        : _projectService.CurrentProject.CurrentTestType is SuppTask.Facade or SuppTask.RoomBckMeasurement
                            ? $"{_projectService.CurrentProject.Name} ({partition.ReceiverRoom.Name})"
                            : $"{_projectService.CurrentProject.Name} ({partition.SourceRoom.Name} - {partition.ReceiverRoom.Name})";
                    // Passed by ref so the helper can replace the proposed name in place before it
                    // reaches the dialog.
                    CheckForInvalidFileName(ref fileName);

                    SaveFileDialog saveFileDialog = new()
                    {
                        OverwritePrompt = true,
                        InitialDirectory = Directory.Exists(folder) ? folder : null,
                        DefaultExt = "*.docx",
                        FileName = fileName,
                        Filter = _textProvider.GetText("", "", "WordDocumentFilter")
                    };
                    // The main window is disabled while the modal WinForms dialog is open and
                    // re-enabled right after, whatever the user chose.
                    MainWindow.TheMainWindow.IsEnabled = false;
                    MessageBoxResult messageBoxResult = saveFileDialog.ShowDialog(MainWindow.TheMainWindow.GetIWin32Window());
                    MainWindow.TheMainWindow.IsEnabled = true;
                    if (messageBoxResult == MessageBoxResult.OK)
                    {
                        outputPath = saveFileDialog.FileName;
                    }
                }
                if (!string.IsNullOrEmpty(outputPath))
                {
                    // Keeps the current SourceNumberToShow. When it is non-zero and averages
                    // exist, results are recalculated with 0 for the report, using the axis
                    // descriptor of the first average key. The finally block restores the value.
                    int srcNoToShow = ResultCalculation.SourceNumberToShow;
                    if (srcNoToShow != 0 && _projectService.CurrentProject.Averages.Keys.Any())
                    {
                        ResultCalculation.SourceNumberToShow = 0;
                        ResultCalculation.ResultCalculations(_projectService.CurrentProject, _projectService.CurrentProject.Averages.Keys.First()?.AxisConfiguration?.AxisDescriptor);
                    }
                    try
                    {
                        List<string> exportFiles = [];
                        // Current test type and rooms are switched to this partition before any
                        // template is chosen, because TemplateName and the template-name
                        // properties read CurrentTestType.
                        _projectService.CurrentProject.CurrentTestType = partition.TestType;
                        _projectService.CurrentProject.CurrentSourceRoom = partition.SourceRoom;
                        _projectService.CurrentProject.CurrentReceiverRoom = partition.ReceiverRoom;
                        if (partition.TestType == SuppTask.RoomBckMeasurement)
                        {
                            GenerateBckBackgroundReport(ref exportFiles, partition);
                        }
                        else if (partition.TestType == SuppTask.SPC)
                        {
                            GenerateSPCReport(ref exportFiles, partition, outputPath);
                        }
                        else
                        {
                            // Page counter for CreateReport. The post-increment gives the first
                            // template page 1, the second page 2, and so on.
                            int imgCount = 1;
                            // All templates are resolved from a ReportTemplates folder next to the
                            // running assembly.
                            string templatePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ReportTemplates", TemplateName(partition));
                            string templateTestProcedurePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ReportTemplates", TemplateTestProcedureName);
                            string templateGeometriesPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ReportTemplates", TemplateGeometriesName);
                            ImageSize(_programSettings.SignatureFile, out double sigWidth, out double sigHeight);
                            ImageSize(_programSettings.LogoFile, out double logoWidth, out double logoHeight);

                            // Order sets the page order: test procedure, then geometries, then the
                            // partition's main template last. With both options on, the count is
                            // 3.
                            List<string> templates = [];
                            if (_programSettings.ReportSettingsIncludeMethodEquipment) templates.Add(templateTestProcedurePath);
                            if (_programSettings.ReportSettingsIncludePartitionGeometries) templates.Add(templateGeometriesPath);
                            templates.Add(templatePath);

                            foreach (string template in templates)
                            {
                                bool isInstrumentation = false;
                                // Test-procedure and geometry templates are flagged from their
                                // file names so CreateReport can treat them differently from the
                                // result template.
                                if (template.Contains("TestProcedure") || template.Contains("Geometries")) isInstrumentation = true;

                                string tempFile = string.Empty;
                                // With only the main template, it is copied straight to outputPath
                                // and filled there. Otherwise each template is filled in its own
                                // temporary file and the files are merged afterwards.
                                if (templates.Count == 1)
                                {
                                    tempFile = outputPath;
                                    File.Copy(templatePath, tempFile, overwrite: true);
                                }
                                else
                                {
                                    tempFile = Path.GetTempFileName();
                                    File.Copy(template, tempFile, overwrite: true);
                                }

                                (string PNG, string SVG) imgPath = ResultViewModel.ExportPNGAndSVG(_projectService.CurrentProject);
                                WordExport.CreateReport(
                                    project: _projectService.CurrentProject,
                                    partition: partition,
                                    filePath: tempFile,
                                    textProvider: _textProvider,
                                    filePng: imgPath.PNG,
                                    fileSvg: imgPath.SVG,
                                    useImperialUnits: _programSettings.UseImperialUnits,
                                    nrDecimals: _projectService.CurrentProject.CurrentTestType == SuppTask.SPC ? 0 : _programSettings.CurrentDecimalPlaces,
                                    defaultSignature: _programSettings.ReportSettingsSignature,
                                    defaultTestInstitute: _programSettings.ReportSettingsTestInstitute,
                                    signatureFile: _programSettings.UseSignatureFile ? _programSettings.SignatureFile : null,
                                    signatureWidth: sigWidth,
                                    signatureHeight: sigHeight,
                                    logoFile: _programSettings.UseLogoFile ? _programSettings.LogoFile : null,
                                    logoWidth: logoWidth,
                                    logoHeight: logoHeight,
                                    currentPageNr: imgCount++,
                                    totalPageNr: templates.Count,
                                    isGeoOrTest: isInstrumentation,
                                    useBitmap: _programSettings.ReportSettingsUseBitmaps,
                                    isASTMTemplate: template.Contains("TemplateASTM")
                                    );

                                // Collects every filled file in page order for the merge step.
                                exportFiles.Add(tempFile);
                            }
                        }

                        // Merging happens when several files were produced, for example two
                        // temporary files from test procedure plus main template. It also always
                        // happens for room background, whose report is built only through
                        // exportFiles.
                        if (exportFiles.Count > 1 || partition.TestType == SuppTask.RoomBckMeasurement)
                        {
                            WordExport.MergeDocuments(outputPath, exportFiles);
                        }
                        // Explorer opens with the new file selected only for interactive runs, not
                        // when a script is executing.
                        if (!ThreadHelpers.ExecutingScript)
                        {
                            _ = Process.Start("explorer.exe", " /select,\"" + outputPath + "\"");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure during generation is shown as a warning with the exception
                        // message and does not propagate to the caller.
                        _ = EnvMessageBox.Show(
                        MainWindow.TheMainWindow,
                        ex.Message,
                        _textProvider.GetText("", "", "Error"),
                        MessageBoxButton.OK,
                        BKMessageBoxIcons.Warning
                    );
                    }
                    finally
                    {
                        // Runs on success and failure alike, restoring the saved
                        // SourceNumberToShow and recalculating so the on-screen results return to
                        // their previous state.
                        if (srcNoToShow != 0 && _projectService?.CurrentProject?.Averages?.Keys != null && _projectService.CurrentProject.Averages.Keys.Any())
                        {
                            ResultCalculation.SourceNumberToShow = srcNoToShow;
                            ResultCalculation.ResultCalculations(_projectService.CurrentProject, _projectService.CurrentProject.Averages.Keys.First()?.AxisConfiguration?.AxisDescriptor);
                        }
                    }
                }
                (ClickReportCommand as CommandHandler)?.SetCanExecute(true);
                // Remembers the folder of the chosen path as the default for the next report.
                _programSettings.ExportReportFolder = Path.GetDirectoryName(outputPath);
            }
            else if (SelectedNode?.Type == NodeType.Partitions)
            {
                (ClickReportCommand as CommandHandler)?.SetCanExecute(false);

                // Collects the type of every child of the partitions node, in tree order, so all
                // groups are reported.
                List<NodeType> types = _partitionsNode.Subnodes.Aggregate(new List<NodeType>(), (nodeList, s) => { nodeList.Add(s.Type); return nodeList; });
                ReportPartitions(types, outputPath);

                (ClickReportCommand as CommandHandler)?.SetCanExecute(true);
            }
            else if (
                SelectedNode?.Type == NodeType.Airborne ||
                SelectedNode?.Type == NodeType.Impact ||
                SelectedNode?.Type == NodeType.Facade ||
                SelectedNode?.Type == NodeType.RoomBackground ||
                SelectedNode?.Type == NodeType.SPC
                )
            {
                (ClickReportCommand as CommandHandler)?.SetCanExecute(false);
                // A single group node reports only the partitions of its own type.
                ReportPartitions(new List<NodeType> { SelectedNode.Type }, outputPath);
                (ClickReportCommand as CommandHandler)?.SetCanExecute(true);
            }
            else
            {
                // Any other node, or no selection, produces an error message and no report.
                _ = EnvMessageBox.Show(
                    MainWindow.TheMainWindow,
                    _textProvider.GetText("", "", "NoPartitionSelected"),
                    _textProvider.GetText("", "", "Error"),
                    MessageBoxButton.OK,
                    BKMessageBoxIcons.Warning
                    );
            }
        }

        /// <summary>
        /// Conditions are tested in order and the first match wins. Room background and SPC depend
        /// only on the test type. ISO 10140 comes next, then DIN or DIN_UNI combined with three
        /// specific test types, then ASTM. Everything else falls back to an ISO template: full
        /// octave when BandwidthDelta is 1, third octave otherwise.
        /// </summary>
        private string TemplateName(Partition partition)
        {
            return partition.TestType == SuppTask.RoomBckMeasurement
                ? "TemplateRoomBackgroundNoise - Svg.docx"
                : partition.TestType == SuppTask.SPC
                ? "TemplateASTMSPC.docx"
                : _projectService?.CurrentProject?.AppSetup?.Standard == SuppStd.ISO10140
                ? "TemplateISO10140 - Svg.docx"
                : _projectService?.CurrentProject?.AppSetup?.Standard is SuppStd.DIN or SuppStd.DIN_UNI && _projectService?.CurrentProject?.CurrentTestType == SuppTask.FacadeSourceInfrontOfPartition
                ? "TemplateDIN formblatt A - Svg.docx"
                : _projectService?.CurrentProject?.AppSetup?.Standard is SuppStd.DIN or SuppStd.DIN_UNI && _projectService?.CurrentProject?.CurrentTestType == SuppTask.FlankingTransmission
                ? "TemplateDIN formblatt C - Svg.docx"
                : _projectService?.CurrentProject?.AppSetup?.Standard is SuppStd.DIN or SuppStd.DIN_UNI && _projectService?.CurrentProject?.CurrentTestType == SuppTask.FacadeLongitudinalTransmission
                ? "TemplateDIN formblatt H - Svg.docx"
                : _projectService?.CurrentProject?.AppSetup?.Standard is SuppStd.ASTM
                ? "TemplateASTM - Svg.docx"
                : partition.FrequencyRange.BandwidthDelta == 1 ? "TemplateISO Full Octave - Svg.docx" : "TemplateISO Third Octave - Svg.docx";
        }
        /// <summary>
        /// Combines a standard prefix with a test-type suffix. DIN with a facade test gives
        /// "TemplateDIN PartitionGeometriesFacade.docx", ASTM otherwise gives
        /// "TemplateASTMPartitionGeometries.docx", and other standards give
        /// "TemplatePartitionGeometries.docx".
        /// </summary>
        private string TemplateGeometriesName =>
            "Template" +

            (
                _projectService?.CurrentProject?.AppSetup?.Standard
                switch
                {
                    // The DIN prefix ends with a space, so DIN file names contain "DIN " before
                    // the rest of the name.
                    SuppStd.DIN or SuppStd.DIN_UNI => "DIN ",
                    SuppStd.ASTM => "ASTM",
                    _ => ""
                }
            ) +

            (
                _projectService?.CurrentProject?.CurrentTestType == SuppTask.Facade
                ? "PartitionGeometriesFacade.docx"
                : "PartitionGeometries.docx"
            );
        /// <summary>
        /// Uses the same prefix rule as the geometry template, but the suffix does not depend on
        /// the test type. ASTM yields "TemplateASTMTestProcedureInstrumentation.docx".
        /// </summary>
        private string TemplateTestProcedureName =>
            "Template" +

            (
                _projectService?.CurrentProject?.AppSetup?.Standard
                switch
                {
                    SuppStd.DIN or SuppStd.DIN_UNI => "DIN ",
                    SuppStd.ASTM => "ASTM",
                    _ => ""
                }
            ) +

            (
                "TestProcedureInstrumentation.docx"
            );

        /// <summary>
        /// Sums the child counts of each requested group. RoomBackground and SPC are read from
        /// their own nodes rather than from the partitions node. A type with no matching group adds
        /// 0.
        /// </summary>
        private int NumberOfPartitions(List<NodeType> types)
        {
            int numberOfPartitions = 0;
            foreach (NodeType type in types)
            {
                TreeViewNode nodeGroup = _partitionsNode.Subnodes.FirstOrDefault(x => x.Type == type);
                if (type == NodeType.RoomBackground) nodeGroup = _roomBackgroundNode;
                if (type == NodeType.SPC) nodeGroup = _sPCPartitionNode;
                numberOfPartitions += nodeGroup?.Subnodes.Count ?? 0;
            }
            return numberOfPartitions;
        }

        /// <summary>
        /// Returns the nodes as a list ordered by the comma-separated partition IDs stored in the
        /// project setup. An empty setting, or zero or one node, returns the input order unchanged.
        /// </summary>
        private IEnumerable<TreeViewNode> OrderNodesByPartitionOrder(IEnumerable<TreeViewNode> nodes)
        {
            string partitionOrder = _projectService?.CurrentProject?.AppSetup?.PartitionOrder;
            var nodeList = nodes?.ToList() ?? [];

            if (string.IsNullOrWhiteSpace(partitionOrder) || nodeList.Count <= 1)
                return nodeList;

            // IDs are compared as exact strings against PartitionID.ToString(), with no trimming.
            // Example: order "3,1" with partition nodes 1, 2, 3 yields 3, 1, 2.
            string[] orderedPartitionIds = partitionOrder.Split(',');

            // Create ordered list based on orderedPartitionIds
            var orderedNodes = orderedPartitionIds
                .SelectMany(id => nodeList.Where(n =>
                    n.NodeObject is Partition p && p.PartitionID.ToString() == id))
                .ToList();

            // Add remaining nodes (those not in the ordered list) at the end
            var remainingNodes = nodeList
                .Where(n => !(n.NodeObject is Partition p && orderedPartitionIds.Contains(p.PartitionID.ToString())))
                .ToList();

            return orderedNodes.Concat(remainingNodes).ToList();
        }

        #endregion
        #region public properties
        /// <summary>
        /// Created once on first access and reused afterwards. It always opens the
        /// import-measurement help topic.
        /// </summary>
        public ICommand ImportHelpCommand => _importHelpCommand ??= new CommandHandler(() =>
        {
            _helpService.ShowHelp(HelpIdEnums.ImportMeasurementButton);
        }, true);
        /// <summary>
        /// Picks the help topic from the current tab. Until the project has measurements, or when
        /// no tab or subtask matches, the main-page topic is shown.
        /// </summary>
        public ICommand ClickHelpCommand => _clickHelpCommand ??= new CommandHandler(() =>
        {
            HelpIdEnums helpIdEnums = HelpIdEnums.MainPage;
            if (_projectService.CurrentProject.Measurements.Any())
            {
                if (SelectedTabTask == GetText("SetupTask")) helpIdEnums = HelpIdEnums.MeasurementConfigPage;
                else if (SelectedTabTask == GetText("MeasurementsTask"))
                {
                    // Subtask indices 0 to 3 map to band levels, test results, curves and
                    // comments. Any other index keeps the main-page topic.
                    switch (SelectedSubtaskIndex)
                    {
                        case 0:
                            helpIdEnums = HelpIdEnums.BandLevelsTables;
                            break;
                        case 1:
                            helpIdEnums = HelpIdEnums.TestResultsTables;
                            break;
                        case 2:
                            helpIdEnums = HelpIdEnums.ResultsCurves;
                            break;
                        case 3:
                            helpIdEnums = HelpIdEnums.CommentsPage;
                            break;
                    }
                }
                else if (SelectedTabTask == GetText("ReportTab")) helpIdEnums = HelpIdEnums.ReportPage;
            }
            _helpService.ShowHelp(helpIdEnums);
        }, true);
        #region UI properties
        public bool BarMode
        {
            get { return _barMode; }
            set
            {
                SetProperty(ref _barMode, value);
            }
        }
        /// <summary>
        /// Setting any non-zero progress gives the task area the row background. Zero makes it
        /// transparent, so an idle bar is hidden.
        /// </summary>
        public int OverallProgress
        {
            get { return _overallProgress; }
            set
            {
                SetProperty(ref _overallProgress, value);
                TaskProgressBackground = value != 0 ? BKThemeBrushes.RowBackground : Brushes.Transparent;
            }
        }
        public string CurrentTaskTitle
        {
            get { return _currentTaskTitle; }
            set
            {
                SetProperty(ref _currentTaskTitle, value);
            }
        }
        public ImageSource CurrentTaskStatusImage
        {
            get { return _currentTaskStatusImage; }
            set
            {
                SetProperty(ref _currentTaskStatusImage, value);
            }
        }
        public Brush TaskProgressBackground
        {
            get { return _taskProgressBackground; }
            set
            {
                SetProperty(ref _taskProgressBackground, value);
            }
        }
        /// <summary>
        /// Clicking the status icon cancels only the newest task, which sits at index 0, and only
        /// while it is running. Otherwise the click does nothing.
        /// </summary>
        public ICommand CurrentTaskIconClicked
        {
            get
            {
                return _currentTaskIconClicked ??= new CommandHandler(() =>
                {
                    if (_tasks.Count > 0 && _tasks[0].Status == OfficeTask.StatusTypes.Running)
                    {
                        _tasks[0].OfficeTask.Cancel();
                    }
                }, true);
            }
        }
        /// <summary>
        /// Wraps the task in a list entry and puts it at the front of _tasks, which is the entry
        /// the icon command cancels. The entry's initial progress, name, bar mode and icon are then
        /// copied to the status-bar properties.
        /// </summary>
        private void AddTask(OfficeTask task, bool indeterminate = false, bool hideIcon = false)
        {
            var entry = new TaskListEntry(task);
            entry.BarMode = indeterminate;
            // Subscribed before insertion so later changes on the entry reach
            // TaskEntry_PropertyChanged.
            entry.PropertyChanged += TaskEntry_PropertyChanged;

            if (hideIcon)
            {
                // Hiding the icon clears the entry's image, and CurrentTaskStatusImage then
                // receives null too.
                entry.StatusImage = null;
            }

            _tasks.Insert(0, entry);

            OverallProgress = entry.Progress;
            CurrentTaskTitle = entry.Name;
            // Indeterminate tasks switch both the entry and the main bar into BarMode.
            BarMode = indeterminate;
            CurrentTaskStatusImage = entry.StatusImage;
        }
        #endregion
        #endregion
    }
}
