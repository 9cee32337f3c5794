/*
 * Builds a Word report as a background office task, writes it as <name>.docx in the project's
 * cache folder, and passes that file to ReportViewModel for a preview address. The first
 * constructor fills ReportTemplateSvg.docx from a list of report elements. The second, used for a
 * selected tree node, builds pages for each partition under that node from standard-specific
 * templates, adds a result summary for groups, and merges the pages into the preview file. Execute
 * runs under a lock shared by all instances and checks Canceled between steps. Cancel sets that
 * flag, and WaitForCancel waits for the completion source that Execute sets when it ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.ViewModels;
using PRIROLOR.Platform.Presentation.WPFStyles;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;

namespace DORRIBEX.Shared.WPF.Models;

public class ReportGeneration : OfficeTask
{
    protected ReportViewModel _reportViewModel;
    protected IProject _project;

    protected readonly MvvmCross.Localization.IMvxTextProvider _textProvider;

    /// <summary>
    /// Set by Cancel and read only between steps, so a CreateReport or merge call that is already
    /// running is not interrupted.
    /// </summary>
    protected bool Canceled;

    protected string _fileName;

    protected string _measurementPlotPath;
    protected string _measurementTable;
    protected string _spectrumPlotPath;
    protected string _spectrumTable;
    protected string _toneTable;
    protected string _fftPlotPath;
    /// <summary>
    /// Element triples used by the template path; null when the report is built for a tree node.
    /// </summary>
    protected List<(string,string,string)> _reportElements;

    public ReportGeneration(List<(string, string, string)> reportElements, MvvmCross.Localization.IMvxTextProvider textProvider, ReportViewModel reportViewModel, IProject project, string filename)
    {
        _textProvider = textProvider;
        _reportViewModel = reportViewModel;
        _project = project;
        _fileName = filename;
        _reportElements = reportElements;

        Name = _textProvider.GetText("", "", "GeneratingReportPreview");
    }

    // Building acoustics: the report tab's preview of the selected tree node.
    private readonly IProgramSettings _programSettings;
    private readonly TreeViewNode _selectedNode;
    private readonly IProjectService _projectService;
    private readonly TreeViewNode _partitionsNode;
    private readonly ResultViewModel _resultViewModel;
    private readonly PartitionResultViewModel _partitionResultViewModel;
    private readonly BckResultViewModel _bckResultViewModel;
    /// <summary>
    /// Completed in Execute's finally on success, failure or cancellation. Its continuations run
    /// asynchronously instead of inline on the thread that completes it.
    /// </summary>
    private readonly TaskCompletionSource _finished = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// The room background and SPC group nodes are reached as the selected node itself, so only
    /// the partitions node (which the project node stands for) is kept.
    /// </summary>
    public ReportGeneration(MvvmCross.Localization.IMvxTextProvider textProvider, IProgramSettings programSettings, ReportViewModel reportViewModel,
        TreeViewNode selectedNode, IProjectService projectService, TreeViewNode partitionsNode, TreeViewNode roomBackgroundNode,
        ResultViewModel resultViewModel, PartitionResultViewModel partitionResultViewModel, BckResultViewModel bckResultViewModel, TreeViewNode spcPartitionNode)
        : this(null, textProvider, reportViewModel, projectService.CurrentProject, "BuildingAcousticsReportPreview")
    {
        // The chained call passes null elements and the preview name
        // "BuildingAcousticsReportPreview". The non-null selectedNode set here is what sends
        // Execute down the building acoustics path.
        _programSettings = programSettings;
        _selectedNode = selectedNode;
        _projectService = projectService;
        _partitionsNode = partitionsNode;
        _resultViewModel = resultViewModel;
        _partitionResultViewModel = partitionResultViewModel;
        _bckResultViewModel = bckResultViewModel;
    }

    /// <summary>Cancels this report and waits until its Execute has ended (or the token is cancelled).</summary>
    public async Task WaitForCancel(CancellationToken token)
    {
        // Cancels first, then waits. If Execute never runs, _finished is never set and only the
        // token ends the wait.
        Cancel();
        await _finished.Task.WaitAsync(token);
    }

    /// <summary>
    /// Static, so report builds from all instances run one at a time and never write the cache
    /// files at once.
    /// </summary>
    private static readonly object fileLock = new();

    public override void Execute(object arguments)
    {
        try
        {
            lock (fileLock)
            {
                var reportTemplate = "";
                // The view is pointed away from the preview file before that file is rewritten.
                _reportViewModel.Source = new Uri("about:blank");

                // Exactly one path runs. A selected node builds the building acoustics document;
                // otherwise the template is copied over the preview file and filled with the
                // report elements. Canceled is checked again before each step.
                if (!Canceled && _selectedNode != null)
                    CreateBuildingAcousticsReport(TempFileFullPath(_fileName));
                if (!Canceled && _selectedNode == null)
                    reportTemplate = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ReportTemplates", "ReportTemplateSvg.docx");
                if (!Canceled && _selectedNode == null)
                    File.Copy(reportTemplate, TempFileFullPath(_fileName), true);

                if (!Canceled && _selectedNode == null)
                    WordExport.CreateReport(_reportElements, TempFileFullPath(_fileName), _project, _textProvider);
                if (!Canceled)
                {
                    // The preview is applied only when the returned string parses as an absolute
                    // URI; otherwise the view stays on about:blank.
                    var newUri = _reportViewModel.GeneratePreviewFromDocument(TempFileFullPath(_fileName));
                    if (Uri.TryCreate(newUri, UriKind.Absolute, out var uri))
                        _reportViewModel.Source = uri;
                }
            }
            if (!Canceled)
                Progress = 100;
            if (!Canceled)
                Name = _textProvider.GetText("", "", "GenerateReportPreviewCompleted");
            // After this, TempFileFullPath has no project to read, so an instance builds one
            // report.
            _project = null;
        }
        catch (Exception e)
        {
            if (!Canceled)
            {
                var message = e.Message;
                // The message box is queued to the UI thread without waiting. The exception is
                // rethrown in every case, including after a cancel.
                Application.Current.Dispatcher.BeginInvoke(() => {
                    MessageBox.Show(message, _textProvider.GetText("", "", "Error"), MessageBoxButton.OK);
                });
                
                Name = _textProvider.GetText("", "", "GenerateReportPreviewFailed");
            }
            throw;
        }
        finally
        {
            _finished.TrySetResult();
        }
    }

    /// <summary>
    /// The pages of every partition under the selected node (the partition itself, or the
    /// partitions of a group), built as the app's report export builds them, plus the result
    /// summary for a group of partitions, merged into filePath.
    /// </summary>
    private void CreateBuildingAcousticsReport(string filePath)
    {
        var project = _projectService.CurrentProject;
        var templateFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ReportTemplates");
        // The project node stands for the partitions node; any other node is searched itself.
        var root = _selectedNode.Type == NodeType.NodeProject ? _partitionsNode : _selectedNode;
        // A selected partition is reported alone. Otherwise every Partition anywhere below the
        // root is included, in tree order.
        var partitions = _selectedNode.NodeObject is Partition selected ? new List<Partition> { selected }
            : Descendants(root).Select(n => n.NodeObject).OfType<Partition>().ToList();
        // Image sizes are read once for all pages; a missing file gives 0 x 0.
        ImageSize(_programSettings.SignatureFile, out var signatureWidth, out var signatureHeight);
        ImageSize(_programSettings.LogoFile, out var logoWidth, out var logoHeight);
        var files = new List<string>();
        foreach (var partition in partitions)
        {
            if (Canceled)
                return;
            // The report and the plot export read the project's current test type and rooms.
            project.CurrentTestType = partition.TestType;
            project.CurrentSourceRoom = partition.SourceRoom;
            project.CurrentReceiverRoom = partition.ReceiverRoom;
            var isSpc = partition.TestType == SuppTask.SPC;
            var templates = new List<string>();
            // Page order for each partition is method and equipment, then geometries (each only
            // when enabled and never for background noise), then the main template. For example,
            // ASTM with both enabled gives TemplateASTMTestProcedureInstrumentation.docx,
            // TemplateASTMPartitionGeometries.docx and "TemplateASTM - Svg.docx".
            if (partition.TestType != SuppTask.RoomBckMeasurement && _programSettings.ReportSettingsIncludeMethodEquipment)
                templates.Add(TemplatePrefix(project) + "TestProcedureInstrumentation.docx");
            if (partition.TestType != SuppTask.RoomBckMeasurement && _programSettings.ReportSettingsIncludePartitionGeometries)
                templates.Add(TemplatePrefix(project) + (project.CurrentTestType == SuppTask.Facade ? "PartitionGeometriesFacade.docx" : "PartitionGeometries.docx"));
            templates.Add(TemplateName(project, partition));

            // Background-noise pages get averaged spectra as bckData and a plot from the
            // background view model. SPC pages get no plot (png and svg stay empty) and call
            // CalculateAverages first. All other types export the result plot. Dispatcher.Invoke
            // waits until each UI-thread export has finished.
            BckSpectrumsWrapper bckData = null;
            string png = string.Empty, svg = string.Empty;
            // Plot export works with UI objects, so it runs on the UI thread.
            if (partition.TestType == SuppTask.RoomBckMeasurement)
            {
                bckData = _bckResultViewModel.GetAveragesAndResults(project.AppSetup.RoomsBckResultParameter);
                Application.Current.Dispatcher.Invoke(() => (png, svg) = _bckResultViewModel.ExportBckPNGAndSVG(project));
            }
            else if (isSpc)
                SPCCalculations.CalculateAverages(_projectService);
            else
                Application.Current.Dispatcher.Invoke(() => (png, svg) = _resultViewModel.ExportPNGAndSVG(project));

            // Page numbers restart at 1 for each partition and run up to templates.Count.
            var page = 1;
            foreach (var template in templates)
            {
                // Each page is a new temp copy of its template, filled in place and kept for the
                // merge.
                var file = Path.GetTempFileName();
                File.Copy(Path.Combine(templateFolder, template), file, true);
                // Decimal places are 0 for SPC. For SPC the ASTM flag tests the whole template
                // list, and because the main SPC template is TemplateASTMSPC.docx, the flag is
                // true on every SPC page.
                DORRIBEX.Shared.Core.Models.WordExport.CreateReport(project, partition, file, _textProvider, png, svg,
                    _programSettings.UseImperialUnits, isSpc ? 0 : _programSettings.CurrentDecimalPlaces,
                    _programSettings.ReportSettingsSignature, _programSettings.ReportSettingsTestInstitute,
                    _programSettings.UseSignatureFile ? _programSettings.SignatureFile : null, signatureWidth, signatureHeight,
                    _programSettings.UseLogoFile ? _programSettings.LogoFile : null, logoWidth, logoHeight, page++, templates.Count,
                    template.Contains("TestProcedure") || template.Contains("Geometries"), _programSettings.ReportSettingsUseBitmaps,
                    isSpc ? templates.Any(t => t.Contains("TemplateASTM")) : template.Contains("TemplateASTM"),
                    null, bckData, isSpc && !_reportViewModel.UseWordInterop);
                files.Add(file);
            }
        }

        // A summary is added only for a group selection with the setting enabled, never for the
        // background-noise or SPC group nodes.
        if (!Canceled && _selectedNode.NodeObject is not Partition && _programSettings.ReportSettingsIncludeResultSummary
            && _selectedNode.Type != NodeType.RoomBackgroundNoiseNode && _selectedNode.Type != NodeType.SPCPartitionsNode)
        {
            var summaryPartitions = new List<Partition>();
            var items = new List<PartitionResultItemWrapper>();
            // The partition result view model is pointed at the selected node, gathers its
            // partitions and builds result items. Those items are then copied into wrappers that
            // carry badge image paths.
            _partitionResultViewModel.SelectedNode = _selectedNode;
            _partitionResultViewModel.GetSelectedPartitions(summaryPartitions);
            _partitionResultViewModel.GeneratePartitionsResultItems(summaryPartitions);
            var resources = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Resources");
            foreach (var item in _partitionResultViewModel.PartitionResultItems)
            {
                // Ok maps to badgeChecked.png, Fail to badgeError.png and Uncertain to help.png in
                // the Resources folder. Any other state gets an empty path.
                var badge = item.PassFail switch { PassFailEnums.Ok => "badgeChecked.png", PassFailEnums.Fail => "badgeError.png", PassFailEnums.Uncertain => "help.png", _ => null };
                var area = _programSettings.UseImperialUnits ? item.PartitionAreaImperialUnit : item.PartitionArea;
                items.Add(new PartitionResultItemWrapper(item.ID.ToString(), item.SourceRoom, item.ReceivingRoom, area.StringValue, item.TestType, item.TargetParameter.TargetParameter,
                    item.TargetLevel.StringValue, item.MeasuredLevel, item.Notes.StringValue, item.Uncertainty, badge == null ? string.Empty : Path.Combine(resources, badge), item.Difference));
            }
            var file = Path.GetTempFileName();
            File.Copy(Path.Combine(templateFolder, "TemplateResultSummary.docx"), file, true);
            // The summary is a single page (1 of 1) built for the first collected partition, or
            // for null when none was collected.
            DORRIBEX.Shared.Core.Models.WordExport.CreateReport(project, summaryPartitions.FirstOrDefault(), file, _textProvider, string.Empty, string.Empty,
                _programSettings.UseImperialUnits, _programSettings.CurrentDecimalPlaces, _programSettings.ReportSettingsSignature, _programSettings.ReportSettingsTestInstitute,
                _programSettings.UseSignatureFile ? _programSettings.SignatureFile : null, signatureWidth, signatureHeight,
                _programSettings.UseLogoFile ? _programSettings.LogoFile : null, logoWidth, logoHeight, 1, 1, false, _programSettings.ReportSettingsUseBitmaps, false, items);
            files.Add(file);
        }

        // filePath is written only when the build was not cancelled and at least one page exists.
        // A cancel inside the loop returns before this step.
        if (!Canceled && files.Count > 0)
            DORRIBEX.Shared.Core.Models.WordExport.MergeDocuments(filePath, files, false);
    }

    /// <summary>
    /// Pre-order walk below node, without node itself: each child comes before its own subtree. A
    /// null node yields nothing.
    /// </summary>
    private static IEnumerable<TreeViewNode> Descendants(TreeViewNode node)
        => node == null ? Enumerable.Empty<TreeViewNode>() : node.Subnodes.SelectMany(s => Descendants(s).Prepend(s));

    /// <summary>The main template: background and SPC first, then by standard and test type (as the app's export).</summary>
    private static string TemplateName(IProject project, Partition partition)
    {
        // The first match wins. The DIN rules read project.CurrentTestType, which the caller has
        // just set from the partition. For example, an ISO standard other than ISO10140 with
        // BandwidthDelta 1 gives "TemplateISO Full Octave - Svg.docx"; any other delta gives the
        // third-octave template.
        var standard = project?.AppSetup?.Standard;
        var dinOrUni = standard is SuppStd.DIN or SuppStd.DIN_UNI;
        return partition.TestType == SuppTask.RoomBckMeasurement ? "TemplateRoomBackgroundNoise - Svg.docx"
            : partition.TestType == SuppTask.SPC ? "TemplateASTMSPC.docx"
            : standard == SuppStd.ISO10140 ? "TemplateISO10140 - Svg.docx"
            : dinOrUni && project.CurrentTestType == SuppTask.FacadeSourceInfrontOfPartition ? "TemplateDIN formblatt A - Svg.docx"
            : dinOrUni && project.CurrentTestType == SuppTask.FlankingTransmission ? "TemplateDIN formblatt C - Svg.docx"
            : dinOrUni && project.CurrentTestType == SuppTask.FacadeLongitudinalTransmission ? "TemplateDIN formblatt H - Svg.docx"
            : standard is SuppStd.ASTM ? "TemplateASTM - Svg.docx"
            : partition.FrequencyRange.BandwidthDelta == 1 ? "TemplateISO Full Octave - Svg.docx" : "TemplateISO Third Octave - Svg.docx";
    }

    /// <summary>
    /// The DIN prefix keeps a trailing space ("TemplateDIN ") and the ASTM prefix has none
    /// ("TemplateASTM"). Every other standard gives "Template".
    /// </summary>
    private static string TemplatePrefix(IProject project)
        => "Template" + (project?.AppSetup?.Standard switch { SuppStd.DIN or SuppStd.DIN_UNI => "DIN ", SuppStd.ASTM => "ASTM", _ => "" });

    /// <summary>Pixel size of a signature or logo image (SVG by its document size); 0 x 0 when the file is missing.</summary>
    private static void ImageSize(string file, out double width, out double height)
    {
        width = 0;
        height = 0;
        // File.Exists is false for null or empty paths, so a setting that is not set also gives 0
        // x 0.
        if (!File.Exists(file))
            return;
        // An SVG is sized by its document dimensions; any other format by the pixel size of its
        // first frame.
        if (file.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
        {
            var dimensions = Svg.SvgDocument.Open(file).GetDimensions();
            (width, height) = (dimensions.Width, dimensions.Height);
            return;
        }
        using var stream = File.OpenRead(file);
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
        (width, height) = (frame.PixelWidth, frame.PixelHeight);
    }

    public override void Cancel()
    {
        // The flag only stops the remaining steps; Name changes at once to the cancelled text.
        base.Cancel();

        Canceled = true;
        Name = _textProvider.GetText("", "", "GenerateReportPreviewCancelled");
    }

    private string TempFileFullPath(string fileName)
    {
        // Cache folder next to the project settings file, created if needed. For example,
        // "BuildingAcousticsReportPreview" becomes <settings
        // folder>\cache\BuildingAcousticsReportPreview.docx. ProjectArchiver.Compress leaves
        // folders named cache out of project archives.
        var folder = Path.GetDirectoryName(_project.SettingsFile);
        var tempfolder = Path.Combine(folder, "cache");
        Directory.CreateDirectory(tempfolder);
        fileName += ".docx";
        return Path.Combine(tempfolder, fileName);
    }
}
