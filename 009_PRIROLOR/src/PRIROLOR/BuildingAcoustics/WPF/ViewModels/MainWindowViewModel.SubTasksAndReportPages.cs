/*
 * Keeps the main window's commands, busy state, subtask panels, tabs and report files in step with
 * the project that is loaded and the tree node selected. Property changes from the save/load
 * object turn the save commands on or off and start or stop the busy display. The Show…SubTask
 * getters decide which subtask panels are visible from SelectedNode and its partition test type,
 * and several of them also rewrite SelectedSubtaskIndex, so reading them changes state.
 * InitializeTabTask rebuilds TabTasks for a node type and tries to keep the previous tab. The
 * remaining helpers gather a partition's measurements by matching metadata to recorded
 * measurements, or fill Word templates copied into temporary files, adding each file path to the
 * caller's list.
 */
using System.IO;
using System.Reflection;
using System.Collections;
using System.Windows;
using System.Windows.Input;

using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.WPF.ViewModels;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.Helpers;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using MvvmCross.ViewModels;
using WordExport = DORRIBEX.Shared.Core.Models.WordExport;

namespace PRIROLOR.BuildingAcoustics.WPF.ViewModels;

internal partial class MainWindowViewModel : MvxViewModel
{
    /// <summary>
    /// Only three property names are acted on and all others are ignored. The two CanSave branches
    /// cast the sender, while the Saving branch reads the _saveAndLoad field instead.
    /// </summary>
    private void SaveAndLoad_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SaveAndLoadSLM.CanSave))
        {
            SaveAndLoadSLM saveAndLoad = (SaveAndLoadSLM)sender;
            (ClickSaveCommand as CommandHandler)?.SetCanExecute(saveAndLoad.CanSave);
        }
        else if (e.PropertyName == nameof(SaveAndLoadSLM.CanSaveAs))
        {
            SaveAndLoadSLM saveAndLoad = (SaveAndLoadSLM)sender;
            (ClickSaveAsCommand as CommandHandler)?.SetCanExecute(saveAndLoad.CanSaveAs);
        }
        else if (e.PropertyName == nameof(SaveAndLoadSLM.Saving))
        {
            if (((SaveAndLoadSLM)_saveAndLoad).Saving)
            {
                BusyIndicationText = _textProvider.GetText("", "", "Saving");
                _projectService.IsBusy = true;
            }
            else
            {
                // After a save ends, ProjectName is read again from the current project, so the
                // window shows the name the project holds after that save.
                _projectService.IsBusy = false;
                ProjectName = _projectService.CurrentProject.Name;
            }
        }
    }

    /// <summary>
    /// Created lazily on first access and reused afterwards. Sorting sets _ignoreSelectionChanged
    /// and SortedCommand clears it, so the two must come in pairs or the flag stays set.
    /// </summary>
    public ICommand SortingCommand => _sortingCommand ??= new CommandHandler(OnSorting, true);

    private void OnSorting() => _ignoreSelectionChanged = true;

    public ICommand SortedCommand => _sortedCommand ??= new CommandHandler(OnSorted, true);

    private void OnSorted() => _ignoreSelectionChanged = false;

    /// <summary>
    /// An async void method, so callers cannot await it and an exception thrown here does not reach
    /// them. It writes the project to a uniquely named temporary file, mails the result, then
    /// deletes that file.
    /// </summary>
    private async void SendProject(string projectName, string password)
    {
        // Kept so the process working directory can be put back at the end, after the prepare and
        // mail steps.
        string savecurrentDirectory = Directory.GetCurrentDirectory();
        // A fresh GUID name keeps two shares from writing to the same temporary file.
        string projectFileName = Guid.NewGuid().ToString() + ".ba";
        string fileName = Path.Combine(Path.GetTempPath(), projectFileName);
        OfficeTask task = new OfficeTask { Progress = 0, Name = GetText("PreparingProjectForSharing") };
        AddTask(task, false, false);
        task.Status = OfficeTask.StatusTypes.Running;
        // ConfigureAwait(true) resumes on the captured context, so the task updates and the
        // message box below run there.
        string pathToProject = await _saveAndLoad.PrepareProjectForTransferAsync(_projectService.CurrentProject, password, fileName, task).ConfigureAwait(true);
        task.Name = GetText("ProjectShareDone");
        // An empty or null path from the prepare step is the only signal of failure here; the task
        // is still marked 100 percent either way.
        task.Status = string.IsNullOrEmpty(pathToProject) ? OfficeTask.StatusTypes.Failure
            : OfficeTask.StatusTypes.Success;
        task.Progress = 100;
        if (string.IsNullOrEmpty(pathToProject))
            EnvMessageBox.Show(GetText("UnexpectedExceptionDuringPrepare"), GetText("Error"), MessageBoxButton.OK, BKMessageBoxIcons.Error);
        else
            await SendFileTo.SendMailAsync(GetText("AppNameBuildingAcousticsPartner"), projectName, pathToProject).ConfigureAwait(false);
        // Deletes the file at fileName, not pathToProject, which may be a different path.
        File.Delete(fileName);
        Directory.SetCurrentDirectory(savecurrentDirectory);
    }

    /// <summary>
    /// True only for Project and Partition nodes, and only when the node object is not a
    /// RoomBckMeasurement or SPC partition. For example, a Partition node holding an SPC partition
    /// returns false. The switch lists each node type even where the result is false.
    /// </summary>
    public bool ShowReverberationSubTask
    {
        get
        {
            if (SelectedNode != null &&
                (SelectedNode.NodeObject is not Partition partition ||
                 (partition.TestType != BACalculation.SuppTask.RoomBckMeasurement && partition.TestType != BACalculation.SuppTask.SPC)))
            {
                switch (SelectedNode.Type)
                {
                    case NodeType.Project:
                        return true;
                    case NodeType.Session:
                        return false;
                    case NodeType.Sessions:
                        return false;
                    case NodeType.Setup:
                        return false;
                    case NodeType.Partition:
                        return true;
                    case NodeType.SourceRoom:
                        return false;
                    case NodeType.ReceiverRoom:
                        return false;
                    case NodeType.Points:
                        return false;
                    default:
                        return false;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Uses exactly the same rule as ShowReverberationSubTask: Project and Partition nodes only,
    /// excluding background and SPC partitions.
    /// </summary>
    public bool ShowLevelsSubTask
    {
        get
        {
            if (SelectedNode != null &&
                (SelectedNode.NodeObject is not Partition partition ||
                 (partition.TestType != BACalculation.SuppTask.RoomBckMeasurement && partition.TestType != BACalculation.SuppTask.SPC)))
            {
                switch (SelectedNode.Type)
                {
                    case NodeType.Project:
                        return true;
                    case NodeType.Session:
                        return false;
                    case NodeType.Sessions:
                        return false;
                    case NodeType.Setup:
                        return false;
                    case NodeType.Partition:
                        return true;
                    case NodeType.SourceRoom:
                        return false;
                    case NodeType.ReceiverRoom:
                        return false;
                    case NodeType.Points:
                        return false;
                    default:
                        return false;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Besides its result, this getter moves SelectedSubtaskIndex to 2 for setup, partition, room
    /// and point nodes whenever the index is 0, 1, 3, 4 or 5. For example, 4 becomes 2 while 6 is
    /// left alone. The outcome therefore depends on which Show getters the view reads, and in what
    /// order.
    /// </summary>
    public bool ShowResultSubTask
    {
        get
        {
            if (SelectedNode != null &&
                (SelectedNode.NodeObject is not Partition partition ||
                 (partition.TestType != BACalculation.SuppTask.RoomBckMeasurement && partition.TestType != BACalculation.SuppTask.SPC)))
            {
                switch (SelectedNode.Type)
                {
                    case NodeType.Project:
                    case NodeType.Session:
                    case NodeType.Sessions:
                        return false;
                    case NodeType.Setup:
                    case NodeType.Partition:
                        // The negated inner test is true when the index is 0, 1, 3 or 4, so with
                        // the trailing check the reset covers 0 through 5 except 2.
                        if (!(SelectedSubtaskIndex != 1 && SelectedSubtaskIndex != 0 && SelectedSubtaskIndex != 3 && SelectedSubtaskIndex != 4) || SelectedSubtaskIndex == 5)
                            SelectedSubtaskIndex = 2;
                        return true;
                    case NodeType.SourceRoom:
                    case NodeType.ReceiverRoom:
                    case NodeType.Points:
                        if (!(SelectedSubtaskIndex != 1 && SelectedSubtaskIndex != 0 && SelectedSubtaskIndex != 3 && SelectedSubtaskIndex != 4) || SelectedSubtaskIndex == 5)
                            SelectedSubtaskIndex = 2;
                        return true;
                    default:
                        return false;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// For a background-measurement partition this forces the index to 3 and returns true; any
    /// other node, or no node, returns false and leaves the index alone.
    /// </summary>
    public bool ShowBckResultSubTask
    {
        get
        {
            if (SelectedNode?.NodeObject is Partition partition &&
                partition.TestType == BACalculation.SuppTask.RoomBckMeasurement)
            {
                if (SelectedSubtaskIndex != 3) SelectedSubtaskIndex = 3;
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Every listed node type shows the measurement list, but Session and Sessions also force index
    /// 6. Types not listed, such as Rooms or Room, return false.
    /// </summary>
    public bool ShowMeasurementListSubTask
    {
        get
        {
            if (SelectedNode == null) return false;

            switch (SelectedNode.Type)
            {
                case NodeType.Project:
                    return true;
                case NodeType.Session:
                    SelectedSubtaskIndex = 6;
                    return true;
                case NodeType.Sessions:
                    SelectedSubtaskIndex = 6;
                    return true;
                case NodeType.Setup:
                case NodeType.Partition:
                case NodeType.SourceRoom:
                case NodeType.ReceiverRoom:
                case NodeType.Points:
                case NodeType.ReceiverPoints:
                case NodeType.Levels:
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// For an SPC partition, any index other than 4 or 5 is forced to 5. For example, 2 becomes 5
    /// and 4 stays 4.
    /// </summary>
    public bool ShowSPCLevelsSubTask
    {
        get
        {
            if (SelectedNode?.NodeObject is Partition partition &&
                partition.TestType == BACalculation.SuppTask.SPC)
            {
                if (SelectedSubtaskIndex != 4 && SelectedSubtaskIndex != 5)
                    SelectedSubtaskIndex = 5;
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Only indexes 1 and 3 are moved to 5 here. Indexes 0, 2 and 6 survive this getter but not
    /// ShowSPCLevelsSubTask.
    /// </summary>
    public bool ShowSPCResultSubTask
    {
        get
        {
            if (SelectedNode?.NodeObject is Partition partition &&
                partition.TestType == BACalculation.SuppTask.SPC)
            {
                if (SelectedSubtaskIndex == 1 || SelectedSubtaskIndex == 3) SelectedSubtaskIndex = 5;
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Rebuilds the tab labels for a node type and picks the selected tab. Labels are localized
    /// text, so when switchLanguage is set the old label cannot be matched and the old position is
    /// reused instead. Does nothing while _isInSelectedNode is set.
    /// </summary>
    private void InitializeTabTask(NodeType node, bool switchLanguage)
    {
        if (_isInSelectedNode) return;

        // The previous label and its position must be read before Clear; IndexOf gives -1 when the
        // label was not in the list.
        string currentSelectedTab = SelectedTabTask;
        int currentSelectedIndex = TabTasks.IndexOf(SelectedTabTask);

        TabTasks.Clear();

        switch (node)
        {
            case NodeType.Session:
                TabTasks.Add(GetText("SetupTask"));
                TabTasks.Add(GetText("MeasurementsTask"));
                // When empty data is shown, the Setup tab is chosen, since it is the only other
                // tab here.
                if (!ShowEmptyDataView)
                    SelectedTabTask = GetText("MeasurementsTask");
                else
                    SelectedTabTask = GetText("SetupTask");
                break;
            case NodeType.Sessions:
                TabTasks.Add(GetText("MeasurementsTask"));
                // When empty data is shown, SelectedTabTask is not set at all and keeps its old
                // value.
                if (!ShowEmptyDataView)
                    SelectedTabTask = GetText("MeasurementsTask");
                break;
            // The rooms and partitions folders and the rooms the tree creates open on their setup
            // tables.
            case NodeType.Rooms or NodeType.Room or NodeType.Partitions or NodeType.Airborne or NodeType.Impact or NodeType.Facade:
                TabTasks.Add(GetText("SetupTask"));
                SelectedTabTask = GetText("SetupTask");
                break;
            case NodeType.Setup:
                TabTasks.Add(GetText("SetupTask"));
                TabTasks.Add(GetText("MeasurementsTask"));
                if (!ShowEmptyDataView)
                {
                    TabTasks.Add(GetText("ReportTab"));
                    // The position is kept only if it is above 0 and within the new list. Example:
                    // a Setup node on index 2 after a language switch selects TabTasks[2], the
                    // report tab in the new language. Index 0 falls through to the label check.
                    if (switchLanguage && currentSelectedIndex > 0 && currentSelectedIndex < TabTasks.Count)
                        SelectedTabTask = TabTasks[currentSelectedIndex];
                    else
                        SelectedTabTask = TabTasks.Contains(currentSelectedTab) ? currentSelectedTab : GetText("MeasurementsTask");
                }
                else
                    SelectedTabTask = GetText("SetupTask");
                break;
            case NodeType.Partition:
                TabTasks.Add(GetText("MeasurementsTask"));
                if (!ShowEmptyDataView)
                {
                    TabTasks.Add(GetText("ReportTab"));
                    if (switchLanguage && currentSelectedIndex > 0 && (currentSelectedIndex < TabTasks.Count))
                        SelectedTabTask = TabTasks[currentSelectedIndex];
                    else
                        SelectedTabTask = TabTasks.Contains(currentSelectedTab) ? currentSelectedTab : GetText("MeasurementsTask");
                }
                else
                    SelectedTabTask = null;
                break;
            case NodeType.SourceRoom:
                TabTasks.Add(GetText("SetupTask"));
                TabTasks.Add(GetText("MeasurementsTask"));
                if (!ShowEmptyDataView)
                {
                    TabTasks.Add(GetText("ReportTab"));
                    if (switchLanguage && currentSelectedIndex > 0 && currentSelectedIndex < TabTasks.Count)
                        SelectedTabTask = TabTasks[currentSelectedIndex];
                    else
                        SelectedTabTask = TabTasks.Contains(currentSelectedTab) ? currentSelectedTab : GetText("MeasurementsTask");
                }
                else
                    SelectedTabTask = GetText("SetupTask");
                break;
            case NodeType.ReceiverRoom:
                TabTasks.Add(GetText("SetupTask"));
                TabTasks.Add(GetText("MeasurementsTask"));
                if (!ShowEmptyDataView)
                {
                    TabTasks.Add(GetText("ReportTab"));
                    if (switchLanguage && currentSelectedIndex > 0 && currentSelectedIndex < TabTasks.Count)
                        SelectedTabTask = TabTasks[currentSelectedIndex];
                    else
                        SelectedTabTask = TabTasks.Contains(currentSelectedTab) ? currentSelectedTab : GetText("MeasurementsTask");
                }
                else
                    SelectedTabTask = GetText("SetupTask");
                break;
            case NodeType.Points:
                TabTasks.Add(GetText("SetupTask"));
                TabTasks.Add(GetText("MeasurementsTask"));
                if (!ShowEmptyDataView)
                {
                    TabTasks.Add(GetText("ReportTab"));
                    if (switchLanguage && currentSelectedIndex > 0 && (currentSelectedIndex < TabTasks.Count))
                        SelectedTabTask = TabTasks[currentSelectedIndex];
                    else
                        SelectedTabTask = TabTasks.Contains(currentSelectedTab) ? currentSelectedTab : GetText("MeasurementsTask");
                }
                else
                    SelectedTabTask = GetText("SetupTask");
                break;
            case NodeType.ReceiverPoints:
                TabTasks.Add(GetText("MeasurementsTask"));
                if (!ShowEmptyDataView)
                {
                    TabTasks.Add(GetText("ReportTab"));
                    SelectedTabTask = GetText("MeasurementsTask");
                    // These nodes also force subtask index 6 when data is present; with empty data
                    // no tab is selected.
                    SelectedSubtaskIndex = 6;
                }
                break;
            case NodeType.Levels:
                TabTasks.Add(GetText("MeasurementsTask"));
                if (!ShowEmptyDataView)
                {
                    TabTasks.Add(GetText("ReportTab"));
                    SelectedTabTask = GetText("MeasurementsTask");
                    SelectedSubtaskIndex = 6;
                }
                break;
            default:
                TabTasks.Clear();
                break;
        }
    }

    /// <summary>
    /// Collects the Partition objects of the node's direct subnodes in order, skipping null
    /// subnodes and subnodes holding other objects. No test type is checked.
    /// </summary>
    private List<Partition> GetPartitionsFromTestType(TreeViewNode treeViewNode)
    {
        var partitionNodes = treeViewNode.Subnodes.Aggregate(new List<Partition>(), (List<Partition> nodeList, TreeViewNode s) =>
        {
            if (s?.NodeObject is Partition partitionNode)
                nodeList.Add(partitionNode);
            return nodeList;
        });
        return partitionNodes;
    }

    /// <summary>
    /// Appends to ProjectService.SelectedMeasurements without clearing it. Each partition's matched
    /// measurements are sorted by start time, and metadata with no matching measurement is dropped.
    /// </summary>
    private void SetSelectedMeasurements(List<Partition> partitions)
    {
        foreach (Partition partition in partitions)
        {
            var measurements = GetMeasurements(partition)
                .Where(m => m.measurement != null)
                .Select(x => x.measurement)
                .OrderBy(m => m.StartDateTimeOffset.DateTime);
            ProjectService.SelectedMeasurements.AddRange(measurements);
        }
    }

    /// <summary>
    /// Returns one entry per metadata record that matches the partition. Metadata with no matching
    /// measurement is kept with a null measurement.
    /// </summary>
    private IEnumerable<(Measurement measurement, MeasurementMetadata metadata)> GetMeasurements(Partition partition)
    {
        List<(Measurement measurement, MeasurementMetadata metadata)> measurements = new List<(Measurement measurement, MeasurementMetadata metadata)>();

        // SPC matches on source room, Impact and RoomBckMeasurement on receiver room, and every
        // other type on both rooms. A missing source room is compared as -1.
        IEnumerable<MeasurementMetadata> metaMeasurements =
            partition.TestType == BACalculation.SuppTask.SPC ?
                ProjectService.CurrentProject.MeasurementsMetadata.Where(m => m.SourceRoomID == partition.SourceRoom?.RoomID && m.TestType == partition.TestType) :
            partition.TestType == BACalculation.SuppTask.Impact || partition.TestType == BACalculation.SuppTask.RoomBckMeasurement ?
                ProjectService.CurrentProject.MeasurementsMetadata.Where(m => m.ReceiverRoomID == partition.ReceiverRoom?.RoomID && m.TestType == partition.TestType) :
                ProjectService.CurrentProject.MeasurementsMetadata.Where(m => m.ReceiverRoomID == partition.ReceiverRoom?.RoomID && m.TestType == partition.TestType && m.SourceRoomID == (partition.SourceRoom?.RoomID ?? -1));

        foreach (var measurementMetadata in metaMeasurements)
        {
            // A measurement matches when it has no UnexpectedException, its start DateTime equals
            // the metadata CreationTime and the serial numbers agree; the first such one wins.
            var meas = ProjectService.CurrentProject.Measurements
                .FirstOrDefault(x => x.UnexpectedException == null && x.StartDateTimeOffset.DateTime == measurementMetadata.CreationTime &&
                x.SerialNumber == measurementMetadata.SerialNo);
            measurements.Add((meas, measurementMetadata));
        }
        return measurements;
    }

    /// <summary>
    /// Replaces each character the platform forbids in file names with "-", writing back through
    /// ref. For example, "A/B:C" becomes "A-B-C" on Windows.
    /// </summary>
    private void CheckForInvalidFileName(ref string fileName)
    {
        char[] chars = Path.GetInvalidFileNameChars();
        foreach (char character in chars)
            fileName = fileName.Contains(character) ? fileName.Replace(character.ToString(), "-") : fileName;
    }

    /// <summary>
    /// Fills a background-measurement report into a temporary copy of the partition's template, so
    /// the template itself is never written. The path is added to result. It is passed as part 1 of
    /// 1 with no table of contents.
    /// </summary>
    private void GenerateBckBackgroundReport(ref List<string> result, Partition partition)
    {
        // Templates are looked up in a ReportTemplates folder beside the executing assembly.
        string templateFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ReportTemplates", TemplateName(partition));

        BACalculation.RoomBackgroundResultParameter parameter = ProjectService.CurrentProject.AppSetup.RoomsBckResultParameter;
        BckSpectrumsWrapper data = BckResultViewModel.GetAveragesAndResults(parameter);
        string imagePng = string.Empty;
        string imageSvg = string.Empty;
        // The chart images are produced through the main thread. CreateReport reads imagePng and
        // imageSvg, so the delegate must have run before that call.
        InvokeOnMainThread(() =>
        {
            (imagePng, imageSvg) = BckResultViewModel.ExportBckPNGAndSVG(_projectService.CurrentProject);
        },
        true);

        double SignatureImageWidth;
        double SignatureImageHeight;
        // The signature and logo sizes are measured even when those files are not used; the file
        // itself is passed only when its Use setting is on.
        ImageSize(_programSettings.SignatureFile, out SignatureImageWidth, out SignatureImageHeight);
        double LogoImageWidth;
        double LogoImageHeight;
        ImageSize(_programSettings.LogoFile, out LogoImageWidth, out LogoImageHeight);

        int index = 1;

        string path = Path.GetTempFileName();
        File.Copy(templateFile, path, true);

        WordExport.CreateReport(_projectService.CurrentProject,
                                partition,
                                path,
                                _textProvider,
                                imagePng,
                                imageSvg,
                                _programSettings.UseImperialUnits,
                                (int)_programSettings.CurrentDecimalPlaces,
                                _programSettings.ReportSettingsSignature,
                                _programSettings.ReportSettingsTestInstitute,
                                _programSettings.UseSignatureFile ? _programSettings.SignatureFile : null,
                                SignatureImageWidth,
                                SignatureImageHeight,
                                _programSettings.UseLogoFile ? _programSettings.LogoFile : null,
                                LogoImageWidth,
                                LogoImageHeight,
                                index,
                                1,
                                false,
                                _programSettings.ReportSettingsUseBitmaps,
                                false, null, data, false);

        result.Add(path);
    }

    /// <summary>
    /// Builds the SPC report from up to three templates in a fixed order: test procedure,
    /// geometries, then the main template. Each is copied and filled in turn, and every path is
    /// appended to result in that order.
    /// </summary>
    private void GenerateSPCReport(ref List<string> result, Partition partition, string outputPath)
    {
        string templateFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ReportTemplates", TemplateName(partition));
        string templateTestProcedure = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ReportTemplates", TemplateTestProcedureName);
        string templateGeometry = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ReportTemplates", TemplateGeometriesName);
        List<string> templates = new List<string>();
        if (_programSettings.ReportSettingsIncludeMethodEquipment)
            templates.Add(templateTestProcedure);
        if (_programSettings.ReportSettingsIncludePartitionGeometries)
            templates.Add(templateGeometry);
        templates.Add(templateFile);

        // Averages are recomputed before any template is filled, so every part uses the same
        // current values.
        SPCCalculations.CalculateAverages(_projectService);

        // No chart images are produced for this report; both image arguments stay empty.
        string imagePng = string.Empty;
        string imageSvg = string.Empty;
        double SignatureImageWidth;
        double SignatureImageHeight;
        ImageSize(_programSettings.SignatureFile, out SignatureImageWidth, out SignatureImageHeight);
        double LogoImageWidth;
        double LogoImageHeight;
        ImageSize(_programSettings.LogoFile, out LogoImageWidth, out LogoImageHeight);

        int index = 1;
        foreach (string template in templates)
        {
            bool createToc = false;
            // A table of contents is requested only for templates whose path contains
            // "TestProcedure" or "Geometries".
            if (template.Contains("TestProcedure") || template.Contains("Geometries"))
                createToc = true;
            string path = string.Empty;

            // outputPath is written directly only when the main template is the only part.
            // Example: with both include settings on there are three parts, indexes 1 to 3, and
            // all go to temporary files, so outputPath is not used.
            if (templates.Count == 1 && !string.IsNullOrWhiteSpace(outputPath))
            {
                path = outputPath;
                File.Copy(template, path, true);
            }
            else
            {
                path = Path.GetTempFileName();
                File.Copy(template, path, true);
            }

            // Unlike the background report, decimal places are passed as 0. The ASTM flag is true
            // if any template path contains "TemplateASTM", and the last argument is the inverse
            // of UseWordInterop.
            WordExport.CreateReport(_projectService.CurrentProject,
                                    partition,
                                    path,
                                    _textProvider,
                                    imagePng,
                                    imageSvg,
                                    _programSettings.UseImperialUnits,
                                    0,
                                    _programSettings.ReportSettingsSignature,
                                    _programSettings.ReportSettingsTestInstitute,
                                    _programSettings.UseSignatureFile ? _programSettings.SignatureFile : null,
                                    SignatureImageWidth,
                                    SignatureImageHeight,
                                    _programSettings.UseLogoFile ? _programSettings.LogoFile : null,
                                    LogoImageWidth,
                                    LogoImageHeight,
                                    index,
                                    templates.Count,
                                    createToc,
                                    _programSettings.ReportSettingsUseBitmaps,
                                    templates.Any(c => c.Contains("TemplateASTM")),
                                    null, null,
                                    !ReportViewModel.UseWordInterop);
            result.Add(path);
            index++;
        }
    }
    /// <summary>
    /// Raises the SelectedTabTask change through the main thread and awaits that call.
    /// </summary>
    private async Task RaiseSelectedTabTaskChangedAsync()
    {
        await InvokeOnMainThreadAsync(() =>
        {
            RaisePropertyChanged(nameof(SelectedTabTask));
        }, true);
    }
}
