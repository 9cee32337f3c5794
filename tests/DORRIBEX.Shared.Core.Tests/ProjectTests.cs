using Cheesebaron.MvxPlugins.DeviceInfo;
using Cheesebaron.MvxPlugins.Settings;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;
using DORRIBEX.Shared.Core.ViewModels;
using System.Globalization;
using DORRIBEX.LanguageResources;
using MvvmCross;
using MvvmCross.Localization;
using NUnit.Framework;

namespace DORRIBEX.Shared.Core.Tests;

public class ProjectTests
{
    [SetUp] public void SetUp() => Core.Wire();
    [TearDown] public void TearDown() => Core.Unwire();

    // As 009's Setup registers it: one BaProjectService on the core's file service.
    private static ProjectService NewService() => new BaProjectService(Core.Files, Mvx.IoCProvider.Resolve<IMvxTextProvider>(),
        Mvx.IoCProvider.Resolve<ISettings>(), Mvx.IoCProvider.Resolve<IDeviceInfo>());

    [Test]
    public void NewProject_SavedAndOpenedAgain_KeepsSettingsMeasurementListAndPostProcessing()
    {
        var project = (Project)NewService().CurrentProject;
        project.Name = "Hall";
        project.ShowCompressedArea = false;
        project.CalculateBackgroundSound = true;
        project.UpdateMeasurementsMetadata(3, new DateTime(2024, 5, 1, 10, 0, 0));
        project.AddPostProcessingParametersSettings([new PostProcessingParameter("LAeq$LAeq$Moving$10$")]);
        Core.AddMeasurement(project);
        project.Save();

        // as 009's OpenProject loads it; the scripting open waits for EverythingLoaded with the measurements in
        var opened = new Project(Core.Files) { SettingsFile = project.SettingsFile, Active = true };
        int measurementsAtEverythingLoaded = -1;
        opened.PropertyChanged += (_, e) => { if (e.PropertyName == "EverythingLoaded") measurementsAtEverythingLoaded = opened.Measurements.Count; };
        opened.Load();

        Assert.That(measurementsAtEverythingLoaded, Is.EqualTo(1));
        Assert.That((opened.Name, opened.Id, opened.ShowCompressedArea, opened.CalculateBackgroundSound), Is.EqualTo(("Hall", project.Id, false, true)));
        Assert.That(opened.MeasurementsMetadata.Select(m => (m.MeasurementNumber, m.CreationTime)), Is.EqualTo(new[] { (3, new DateTime(2024, 5, 1, 10, 0, 0)) }));
        Assert.That(opened.PostProcessingParametersSettings.Select(s => s.Value), Is.EqualTo(project.PostProcessingParametersSettings.Select(s => s.Value)).And.Not.Empty);
    }

    // At start (001's ProjectService, 006's EnvProjectService as their Setups make them): the recent list of the last run
    // comes back, and the start project is the untitled one, which has no unsaved changes.
    [Test]
    public void AtStart_TheRecentListComesBack_AndTheUntitledProjectHasNoUnsavedChanges()
    {
        var (text, settings) = (Mvx.IoCProvider.Resolve<IMvxTextProvider>(), Mvx.IoCProvider.Resolve<ISettings>());
        EnvProjectService StartEnviroNoise() => new(Core.Files, text, settings, Mvx.IoCProvider.Resolve<IDeviceInfo>());
        StartEnviroNoise().AddToRecentList("Factory.enp");

        var restarted = StartEnviroNoise();
        var untitled = text.GetText(string.Empty, string.Empty, "Untitled");
        Assert.That(restarted.RecentProjects, Is.EqualTo(new[] { "Factory.enp" }));
        Assert.That((restarted.CurrentProject.Name, restarted.CurrentProject.IsDirty), Is.EqualTo((untitled, false)));
        Assert.That(new ProjectService(Core.Files, text, settings).CurrentProject.IsDirty, Is.False);
    }

    // Rooms made on the desktop (named by the next free id, added to the project) take their own RoomID,
    // so the partition and the measurements of a pair of rooms are found by its rooms.
    [Test]
    public void DesktopRooms_TakeTheirOwnIds_SoTheirPartitionAndMeasurementsAreFoundByRoom()
    {
        var project = NewService().CurrentProject;
        Room NewRoom() { var room = new Room { Name = GeneralHelper.GetNextRoomId(project.Rooms.Select(r => r.Name)) }; project.Rooms.Add(room); return room; }
        var (a, b) = (NewRoom(), NewRoom());
        foreach (var (id, source, receiver) in new[] { (0, a, b), (1, b, a) })
            project.Partitions.Add(new Partition { PartitionID = id, SourceRoom = source, ReceiverRoom = receiver, TestType = SuppTask.Airborne });
        project.MeasurementsMetadata.Add(new MeasurementMetadata { Function = SuppFunc.L2, TestType = SuppTask.Airborne, SourceRoomID = a.RoomID, ReceiverRoomID = b.RoomID });

        project.SetRoomsAndTestType(b, a, SuppTask.Airborne);

        Assert.That((project.CurrentPartition.PartitionID, project.GetCurrentPartitionMeasurementsMetadata().Count), Is.EqualTo((1, 0)));
    }

    // A .ba project reopened as 009 opens it: its tree (rooms, partitions, setup) and the assignment of its measurements come back.
    [Test]
    public void BaProject_SavedAndOpenedAgain_KeepsRoomsPartitionSetupAndMeasurementAssignment()
    {
        var project = (Project)NewService().CurrentProject;
        var (a, b) = (new Room { RoomID = 3, Name = "A" }, new Room { RoomID = 5, Name = "B" });
        project.Rooms.AddRange([a, b]);
        project.Partitions.Add(new Partition { PartitionID = 2, SourceRoom = a, ReceiverRoom = b, TestType = SuppTask.Airborne });
        project.AppSetup = new ProjectAppSetup { TriggerLevel = 93 };
        project.UpdateMeasurementsMetadata(1, new DateTime(2024, 5, 1, 10, 0, 0));
        var meas = project.MeasurementsMetadata.Single();
        (meas.Function, meas.TestType, meas.SourceRoomID, meas.ReceiverRoomID, meas.Position) = (SuppFunc.L2, SuppTask.Airborne, 3, 5, 2);
        project.Save();

        var opened = new Project(Core.Files) { SettingsFile = project.SettingsFile, Active = true };
        opened.Load();

        var partition = opened.Partitions.Single();
        Assert.That(opened.Rooms.Select(r => (r.RoomID, r.Name)), Is.EqualTo(new[] { (3, "A"), (5, "B") }));
        Assert.That((partition.PartitionID, partition.SourceRoom, partition.ReceiverRoom), Is.EqualTo((2, opened.Rooms[0], opened.Rooms[1])));
        Assert.That((opened.AppSetup.TriggerLevel, opened.MeasurementsMetadata.Single().IsUsed(partition), opened.MeasurementsMetadata.Single().Position), Is.EqualTo((93f, true, 2)));
    }

    // An impact partition planned while the project shows an airborne test, L1 and L2 measured at once
    [Test]
    public void ImpactPartitionPlannedFromAnAirborneProject_GetsItsL2Steps()
    {
        var project = NewService().CurrentProject;
        project.AppSetup = new ProjectAppSetup { MeasureL1L2 = Models.PostProcessing.Enumerations.MeasureL1L2.Simultaneously };
        project.CurrentTestType = SuppTask.Airborne;
        var plan = new MeasurementPlan(project, project.AppSetup, new Partition { TestType = SuppTask.Impact });
        Assert.That(plan.Steps.Keys, Does.Contain(SuppFunc.L2).And.Not.Contain(SuppFunc.L1andL2));
    }

    // Serial bands set on the partition, not in the setup: the combined L1 and L2 steps take them
    [Test]
    public void SerialAirbornePartition_CombinedL1L2StepsTakeThePartitionsBands()
    {
        var project = NewService().CurrentProject;
        project.AppSetup = new ProjectAppSetup { MeasureL1L2 = Models.PostProcessing.Enumerations.MeasureL1L2.Simultaneously, MeasurementMode = Enums.MeasurementMode.Serial, SerialBands = "" };
        var plan = new MeasurementPlan(project, project.AppSetup, new Partition { TestType = SuppTask.Airborne, SerialBands = "125 250" });
        Assert.That(plan.Steps[SuppFunc.L1andL2].Count(s => s.SerialBand != 0), Is.GreaterThan(0));
    }

    // Switching to octaves resets the frequency range; the default setup for new projects follows it
    [Test]
    public void BandwidthSetInTheSetup_TheDefaultSetupTakesItsNewFrequencyRange()
    {
        var service = NewService();
        Mvx.IoCProvider.RegisterSingleton<IProjectService>(service);
        var setup = service.CurrentProject.AppSetup = new ProjectAppSetup();
        setup.SetSetup("BandwidthDelta", 1);
        Assert.That((service.DefaultProjectAppSetup.BottomFrequency, service.DefaultProjectAppSetup.TopFrequency), Is.EqualTo((setup.BottomFrequency, setup.TopFrequency)));
    }

    // The SPC setup of a project with an SPC source room level: its noise type stays as it was measured with
    [Test]
    public void SpcNoiseType_IsLockedBySpcMeasurements()
    {
        var service = NewService();
        service.CurrentProject.AppSetup = new ProjectAppSetup();
        service.CurrentProject.MeasurementsMetadata.Add(new MeasurementMetadata { Function = SuppFunc.Ls, TestType = SuppTask.SPC, TopNodePath = "" });
        var screen = new SPCSetupViewModel(Mvx.IoCProvider.Resolve<IMvxTextProvider>(), (IBaProjectService)service, null, null);
        var row = screen.TextValues.Single(t => t.Name == screen["SourceControlL1L2NoiseType"]);
        row.SetValue(row.Values[1]);
        Assert.That(service.CurrentProject.AppSetup.SourceControlSPCNoiseType, Is.EqualTo(Enums.SourceControlNoiseType.InBandFilteredPinkNoise));
    }

    // A preset time of 1:30 opened in the time picker and closed untouched: the seconds, as after a pick
    [Test]
    public void PresetTimeClosedUntouched_GivesItsSeconds()
    {
        var picker = new RelativeTimePickerEditorViewModel(Mvx.IoCProvider.Resolve<IMvxTextProvider>(), null);
        picker.Prepare(new RelativeTimePickerEditorViewModelParameter(3600, 1, Services.WebXi.Configuration.ValueUnit.Time, TimeSpan.FromSeconds(90), typeof(string), "Preset time", ""));
        Assert.That(picker.UserInput, Is.EqualTo("90"));
    }

    private static KeyValuePair<ParameterConfiguration, CPBSpectrum> Average(string name, int position) =>
        new(new ParameterConfiguration { Name = name }, new CPBSpectrum { ParameterName = name, SourceNumber = 1, PositionNumber = position, Values = [1f] });

    // The rating overview of a project that has no receiving room yet, its reverberation times listed per relation
    [Test]
    public void RatingOverviewWithRelations_WithoutAReceivingRoom_ListsThePositions()
    {
        var project = NewService().CurrentProject;
        (project.AppSetup, project.CurrentReceiverRoom) = (new ProjectAppSetup(), null);
        var overview = new[] { SuppFunc.T2 }.CreateOverviewCollection([Average("T20", 0), Average("S1P1T20", 1)], [], Mvx.IoCProvider.Resolve<IMvxTextProvider>(), project, showRelations: true);
        Assert.That(overview.Single().OverViewPositions.Single().Position, Is.EqualTo(1));
    }

    // The rating overview with the reverberation times listed per relation, followed by a level
    [Test]
    public void RatingOverviewWithRelations_ALevelAfterTheReverberationTimesKeepsItsAverageAndPositions()
    {
        var project = NewService().CurrentProject;
        project.AppSetup = new ProjectAppSetup();
        var l2 = Average("L2", 1);
        var overview = new[] { SuppFunc.T2, SuppFunc.L2 }.CreateOverviewCollection([Average("T20", 0), Average("S1P1T20", 1), l2],
            [(l2.Value, new MeasurementMetadata { Function = SuppFunc.L2, SourceNumber = 1, Position = 1 })], Mvx.IoCProvider.Resolve<IMvxTextProvider>(), project, showRelations: true);
        Assert.That((overview[1].Spectrum, overview[1].OverViewPositions.Count), Is.EqualTo((l2.Value, 1)));
    }

    [Test]
    public void ProjectAssignedAgain_StillForwardsItsChanges()
    {
        var service = NewService();
        var project = (Project)service.CurrentProject;
        service.CurrentProject = project;
        var changed = new List<string>();
        service.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        project.Name = "Hall";
        Assert.That(changed, Does.Contain(nameof(Project.Name)));
    }

    [Test]
    public async Task AutoTransferModePicked_IsShownWhenTheScreenIsOpenedAgain()
    {
        var service = NewService();
        var text = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
        var screen = new AutoTransferViewModel(text, service, null, null, Mvx.IoCProvider.Resolve<ISettings>());
        await screen.AutoTransferModeSelectedCommand.ExecuteAsync(screen.Strings[1]);
        Assert.That(new AutoTransferViewModel(text, service, null, null, null).SelectedAutoTransferMode, Is.EqualTo(screen.Strings[1]));
    }

    // The environmental noise app's project menu, its measure toolbar idle, while the open project is renamed elsewhere
    [Test]
    public void ProjectRenamedElsewhere_TheMenuShowsTheNewName()
    {
        var ioc = Mvx.IoCProvider;
        var service = new EnvProjectService(Core.Files, ioc.Resolve<IMvxTextProvider>(), ioc.Resolve<ISettings>(), ioc.Resolve<IDeviceInfo>());
        var menu = new EnviroNoise.ViewModels.ProjectMenuViewModel(ioc.Resolve<IMvxTextProvider>(), service, null, System.Reflection.DispatchProxy.Create<IMeasureToolbarService, Idle>(), null, null, null, null, null);
        menu.ViewAppeared();
        service.CurrentProject.Name = "Hall";
        Assert.That(menu.ProjectName, Is.EqualTo("Hall"));
    }

    // Share pressed offline in a wiring without the dialog service: nothing is shown and nothing fails
    [Test]
    public void ShareWithoutInternetOrDialogService_EndsQuietly()
    {
        var ioc = Mvx.IoCProvider;
        var service = new EnvProjectService(Core.Files, ioc.Resolve<IMvxTextProvider>(), ioc.Resolve<ISettings>(), ioc.Resolve<IDeviceInfo>());
        service.CurrentProject.MeasurementsMetadata.Add(new MeasurementMetadata());
        var menu = new EnviroNoise.ViewModels.ProjectMenuViewModel(ioc.Resolve<IMvxTextProvider>(), service, ioc.Resolve<Services.WebXi.IMultiWebXiService>(), null, null, System.Reflection.DispatchProxy.Create<IImportService, Idle>(), null, null, null);
        Assert.DoesNotThrowAsync(() => ((MvvmCross.Commands.MvxAsyncCommand)menu.ShareCommand).ExecuteAsync());
    }

    public class Idle : System.Reflection.DispatchProxy
    {
        protected override object Invoke(System.Reflection.MethodInfo method, object[] args) =>
            method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
    }

    // ASTM airborne needs third-octave bands up to 4 kHz (display band 25): a partition ending at 3.15 kHz (24) is raised to it.
    [Test]
    public void AstmAirbornePartitionEndingAt3150Hz_IsRaisedTo4kHz()
    {
        var service = NewService();
        var project = service.CurrentProject;
        project.AppSetup = new ProjectAppSetup { Standard = SuppStd.ASTM };
        var partition = new Partition { PartitionID = 1, TestType = SuppTask.Airborne, FrequencyRange = new FrequencyRangeSetting(0, 3, 32, false, 9, 24, true, false) };
        project.Partitions.Add(partition);

        service.EnforceRequiredSettings(SuppStd.ASTM, partition);

        Assert.That(partition.FrequencyRange.TopFrequencyDisplay, Is.EqualTo(25));
    }

    [Test]
    public void ProjectFileOfANewerVersion_IsRefused()
    {
        var project = (Project)NewService().CurrentProject;
        project.Name = "Newer";
        File.WriteAllText(project.SettingsFile, File.ReadAllText(project.SettingsFile).Replace($"<Value>{project.Version}</Value>", $"<Value>{project.Version + 1}</Value>"));

        var opened = new Project(Core.Files, project.SettingsFile);

        Assert.That((opened.ProjectVersionIsUnknown, opened.Load()), Is.EqualTo((true, (List<SettingsParameter>)null)));
    }

    [Test]
    public void RecentProjects_AddedListedAfterRestartAndCleared()
    {
        var service = NewService();
        service.AddToRecentList("a.ba");
        service.AddToRecentList("b.ba");
        service.AddToRecentList("a.ba");
        Assert.That(NewService().RecentProjects, Is.EqualTo(new[] { "b.ba", "a.ba" }));

        service.ClearRecentList();
        Assert.That(service.RecentProjects, Is.Empty);
    }

    [Test]
    public void NewProjectIsNamedByTheRegisteredTextProvider_BeforeAndAfterALanguageSwitch()
    {
        Assert.That(NewService().CurrentProject.Name, Is.EqualTo("Untitled"));
        // As ProgramSettings.CurrentLanguage switches it. The resources hold only the neutral texts, which stand in for every language.
        Mvx.IoCProvider.Resolve<ResxTextProvider>().CurrentLanguage = CultureInfo.GetCultureInfo("de-DE");
        Assert.That(NewService().CurrentProject.Name, Is.EqualTo("Untitled"));
    }

    // 009's wiring (BaProjectService behind IProjectService): 011's decay and profile views take the EnviroNoise marker service,
    // which finds no EnviroNoise upload service in this app.
    [Test]
    public void BaAppResolvesTheEnviroNoiseMarkerServiceWithoutAnEnviroNoiseUpload()
    {
        var service = NewService();
        Mvx.IoCProvider.RegisterSingleton<IProjectService>(service);
        Mvx.IoCProvider.RegisterSingleton((IBaProjectService)service);
        Assert.That(Mvx.IoCProvider.Resolve<EnviroNoise.Services.IMarkerService>(), Is.Not.Null);
        Assert.That(Mvx.IoCProvider.Resolve<EnviroNoise.Services.IEnvUploadService>(), Is.Null);
    }

    // An image annotation removed by itself (no file name given): its image and JSON go, and so does their folder
    [Test]
    public async Task AnnotationRemoved_ItsFilesAreDeleted()
    {
        var service = new AnnotationService(Mvx.IoCProvider.Resolve<MvvmCross.Base.IMvxJsonConverter>());
        var annotation = new Annotation { Id = Guid.NewGuid(), ParentId = Guid.NewGuid(), Type = AnnotationType.Image, Duration = TimeSpan.FromSeconds(1) };
        await service.SaveAnnotation(annotation);
        await service.SaveImage(new byte[] { 1 }, annotation);
        service.RemoveAnnotation(annotation);
        Assert.That(Directory.Exists(service.GetAnnotationFolder(annotation.ParentId)), Is.False);
    }

    // The metadata file of a note that is re-uploaded is rewritten with the instrument folder (as UploadService.ConsumeItemAsync does)
    [Test]
    public void NoteMetadata_RewrittenForReUpload_KeepsItsProfileTime()
    {
        var note = Path.Combine(Directory.CreateDirectory(Path.Combine(Core.Root, "Annots")).FullName, Guid.NewGuid() + ".txt");
        File.WriteAllText(note, "note");
        var annotation = new Annotation { Value = note, Type = AnnotationType.Text, ProfileTime = new DateTime(2024, 5, 1, 10, 0, 5) };
        Core.Files.SaveAnnotationMetadata(annotation);

        Core.Files.AddDestinationPathForReUpload(annotation.AnnotationMetaDataFilePath, "2024_05_01/2024_05_01_10_00_00");

        var metadata = SaveAndLoad.LoadXML<List<AnnotationMetadata>>(annotation.AnnotationMetaDataFilePath).Single();
        Assert.That((metadata.ProfileTime, metadata.DestinationOnDorribex), Is.EqualTo((new DateTime(2024, 5, 1, 10, 0, 5), "2024_05_01/2024_05_01_10_00_00")));
    }
}
