/*
 * Drives the environmental-noise import against a served instrument: Connect wires the container,
 * starts the instrument with 26 day folders, one full measurement and one project, and by default
 * connects. The import list view model and the import service then read from it, and tests check
 * what lands in the current project and which actions the instrument logs. Until polls for state
 * that loads in the background, and teardown always disposes the instrument and removes the temp
 * folder.
 */
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.ViewModels;
using Cheesebaron.MvxPlugins.DeviceInfo;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.IoC;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using NUnit.Framework;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using WebXiInstrumentStandIn;

namespace DORRIBEX.Shared.Core.Tests;

/// <summary>Listing, importing and deleting what the instrument holds (Data/day/measurement, AppData/UnAttached/project).</summary>
public class InstrumentImportTests
{
    /// <summary>
    /// Meas is the newest day's only measurement, which the list reports as number 3; Total is its
    /// total file, whose bytes an import must reproduce.
    /// </summary>
    private const string Day = Instrument.Data + "/2024_05_01", Meas = Day + "/2024_05_01_10_00_00$00_10_30$03", Total = Meas + "/m.total.peltavel";
    /// <summary>
    /// A project folder named by its creation time, holding the project.dat that Connect serves
    /// under the name Site A.
    /// </summary>
    private const string Project = Instrument.AppData + "/UnAttached/2024_05_01_09_00_00";
    private WebXiInstrument _instrument;
    private static T Get<T>() where T : class => Mvx.IoCProvider.Resolve<T>();
    private static IProject Current => Get<IProjectService>().CurrentProject;

    /// <summary>The environmental-noise app's wiring (its import and upload services), on the apps' device unless another is given.</summary>
    private async Task Connect(DeviceType? device = null, bool connect = true)
    {
        var ioc = Instrument.Wire();
        // Registered after Instrument.Wire, so this device replaces the apps' own for everything
        // resolved later.
        if (device != null) ioc.RegisterSingleton<IDeviceInfo>(new Device(device.Value));
        ioc.RegisterSingleton(Answering.Create<IBluetoothHandlerService>()); // the platform's: finds no instrument
        ioc.LazyConstructAndRegisterSingleton<IPlotService, PlotService>(); // the loaded measurement computes its markers
        _instrument = Instrument.Start();
        for (var day = 2; day <= 26; day++) // 25 older days: one more than the first page holds
            _instrument.Set($"{Instrument.Data}/2024_04_{day:00}/2024_04_{day:00}_09_00_00$00_01_00$01/m.total.peltavel", "File: 1");
        foreach (var file in Directory.GetFiles(Path.GetDirectoryName(Core.WriteTotalFile(Path.Combine(Core.Root, "slm"))))) // total file and its data part
        {
            // Both files of the written measurement go into Files with their byte lengths, so the
            // imported total file can be compared byte for byte.
            _instrument.Files[Meas + "/" + Path.GetFileName(file)] = File.ReadAllBytes(file);
            _instrument.Set(Meas + "/" + Path.GetFileName(file), "File: " + new FileInfo(file).Length);
        }
        Instrument.AddFile(_instrument, Project + "/project.dat", "<ArrayOfSettingsParameter><SettingsParameter><Name>Name</Name><Value>Site A</Value></SettingsParameter>" +
            "<SettingsParameter><Name>CreationTime</Name><Value>2024-05-01T09:00:00</Value></SettingsParameter></ArrayOfSettingsParameter>");
        // With connect false the caller adds what must exist first and connects itself.
        if (connect) Assert.That(await Instrument.ConnectAsync(), Is.EqualTo(ConnectionStatus.Connected));
    }

    [TearDown]
    public async Task TearDown()
    {
        // Disconnecting sits in try so the instrument is disposed and the temp folder removed even
        // when disconnecting throws.
        try { await Get<IMultiWebXiService>().Master.DisconnectAsync(); }
        finally { _instrument?.Dispose(); Core.Unwire(); }
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls every 50 ms up to 200 times, about ten seconds, then asserts once more, so a
        // timeout fails with the condition still false.
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.That(done());
    }

    /// <summary>
    /// Builds the import list as the app does; a new list starts loading by itself, which the tests
    /// wait for with Until.
    /// </summary>
    private static ImportMeasurementsViewModel NewList() => new(Get<IMvxTextProvider>(), Get<IMultiWebXiService>(), Get<IImportService>(),
        Answering.Create<IUiAccessibilityService>(), Get<IProjectService>(), Get<IMvxNavigationService>(), Get<IOpenMeasurementDialogService>());

    [Test]
    public async Task Measurements_AreListedLoadedMoreAndImported_WithProgress()
    {
        await Connect();
        var list = NewList();
        // The first page holds 25 of the 26 days, newest first.
        await Until(() => list.MeasurementCollection?.Count == 25);
        var newest = list.MeasurementCollection.First();
        Assert.That((newest.Date, newest.Entries.Single().MeasurementNumber, list.CanLoadMoreMeasurements), Is.EqualTo((new DateTime(2024, 5, 1), 3, true)));

        // Asks for up to 10 more; only one day is left, so the list reaches 26 and can load no
        // more.
        list.NumberOfMeasurementsToLoad = 10;
        await ((IMvxAsyncCommand)list.LoadMoreMeasurementsCommand).ExecuteAsync();
        await Until(() => list.MeasurementCollection.Count == 26);
        Assert.That((list.MeasurementCollection.Last().Date, list.CanLoadMoreMeasurements), Is.EqualTo((new DateTime(2024, 4, 2), false)));

        var projects = await Get<IMultiWebXiService>().Master.GetListOfProjectsAsync();
        Assert.That(projects.Item2.Single().Name, Is.EqualTo("Site A"));

        var progress = new List<int>();
        // The import's progress event is static, so the handler is removed in finally to keep it
        // from outliving the test.
        EventHandler<ProgressEventArgs> onProgress = (_, e) => progress.Add(e.Progress);
        Measurement.ProgressImporting += onProgress;
        try { await Get<IImportService>().ReadMeasurementDataAsync(newest.Entries.Single()); }
        finally { Measurement.ProgressImporting -= onProgress; }

        var imported = Current.Measurements.Single();
        Assert.That(File.ReadAllBytes(Path.Combine(imported.MeasurementFilesPath, "m.total.peltavel")), Is.EqualTo(_instrument.Files[Total]));
        Assert.That(imported.UnexpectedException, Is.Null);
        Assert.That((progress.Count > 0, progress.Last()), Is.EqualTo((true, 50)));
        // Importing also has the instrument mark the measurement archived, which shows in its
        // action log.
        Assert.That(_instrument.ActionLog, Has.Some.StartsWith(Meas + ":MarkArchived"));
    }

    [Test]
    public async Task ListOpenedBeforeConnecting_LoadsWhenTheInstrumentConnects()
    {
        // The list is created while nothing is connected and must start loading on the connect
        // that follows.
        await Connect(connect: false);
        var list = NewList();
        Assert.That(await Instrument.ConnectAsync(), Is.EqualTo(ConnectionStatus.Connected));
        await Until(() => list.MeasurementCollection?.Count == 25);
    }

    // Two entries under Data whose names are not days (a parent link, say) are passed over; the days are still listed
    [Test]
    public async Task Days_AreListed_PastTwoEntriesThatAreNotDays()
    {
        await Connect();
        // Added after connecting, each folder holding one node and named so it cannot be read as a
        // day.
        foreach (var name in new[] { "Links", "Temp" }) _instrument.Set($"{Instrument.Data}/{name}/x", "File: 1");
        var days = await Get<IMultiWebXiService>().Master.ReadMeasurementsDatesAsync(loadMeasurementCount: false);
        Assert.That((days.Item2.Count, days.Item2.First().Date), Is.EqualTo((25, new DateTime(2024, 5, 1))));
    }

    // Two project folders whose names are not times are listed with the instrument's other projects, not lost with them
    [Test]
    public async Task Projects_AreListed_WithTwoFoldersThatAreNotTimes()
    {
        await Connect(connect: false);
        // The copies reuse the served project.dat, so they differ from the original only in folder
        // name.
        var project = System.Text.Encoding.UTF8.GetString(_instrument.Files[Project + "/project.dat"]);
        foreach (var name in new[] { "Copy1", "Copy2" }) Instrument.AddFile(_instrument, $"{Instrument.AppData}/UnAttached/{name}/project.dat", project);
        // Connecting after the copies exist makes the listing see all three folders.
        Assert.That(await Instrument.ConnectAsync(), Is.EqualTo(ConnectionStatus.Connected));
        var projects = await Get<IMultiWebXiService>().Master.GetListOfProjectsAsync(count: -1);
        Assert.That(projects.Item2.Count, Is.EqualTo(3));
    }

    [Test]
    public async Task TwoMeasurements_AreImportedAsTwo()
    {
        await Connect();
        const string meas4 = Day + "/2024_05_01_11_00_00$00_10_30$04";
        // This measurement's name ends in 04 and its table starts an hour after Core.Start, so the
        // two imports are told apart by number and start hour.
        var total = Core.WriteTotalFile(Path.Combine(Core.Root, "slm4"), edit: s => s.FirstTable.StartTime = new StartTime(Core.Start.AddHours(1), new BKTimeSpan()));
        foreach (var file in Directory.GetFiles(Path.GetDirectoryName(total)))
        {
            _instrument.Files[meas4 + "/" + Path.GetFileName(file)] = File.ReadAllBytes(file);
            _instrument.Set(meas4 + "/" + Path.GetFileName(file), "File: " + new FileInfo(file).Length);
        }

        foreach (var node in new[] { Meas, meas4 })
            await Get<IImportService>().ReadMeasurementDataAsync(node, false);

        Assert.That(Current.Measurements.Select(m => (m.MeasurementNumber, m.StartDateTimeOffset.Hour)), Is.EqualTo(new[] { (3, 10), (4, 11) }));
    }

    [Test]
    public async Task UnattachedAnnotation_IsImportedUnderANewId()
    {
        await Connect();
        const string folder = Instrument.AppData + "/UnAttached/2024_05_01_10_05_00";
        var id = Guid.NewGuid();
        var metadata = new MemoryStream();
        // The metadata file holds an XML-serialized list with one text annotation that names the
        // text file by the id.
        new System.Xml.Serialization.XmlSerializer(typeof(List<AnnotationMetadata>)).Serialize(metadata,
            new List<AnnotationMetadata> { new() { Type = AnnotationType.Text, File = id + ".txt", CreationDate = new DateTime(2024, 5, 1, 10, 5, 0) } });
        Instrument.AddFile(_instrument, $"{folder}/{id}.txt", "note");
        Instrument.AddFile(_instrument, $"{folder}/{id}Metadata.dat", System.Text.Encoding.UTF8.GetString(metadata.ToArray()));

        // as the import window's batch does for an annotation row (ImportMeasurementViewModelWpf.ImportMeasurementCommandAsync)
        var annotation = (await Get<IMultiWebXiService>().Master.GetAllUnAttachedAnnotationsFromSlm()).Single().AnnotationInstance;
        await Get<IImportService>().ReadUnattachedAnnotationsAsync(annotation, new CancellationTokenSource(), true);
        // The imported copy has a new id, and its Value is the local path of the text file.
        var imported = Get<IUnattachedAnnotationService>().AnnotationNewId(annotation);

        Assert.That((imported.Id != id, File.ReadAllText(imported.Value)), Is.EqualTo((true, "note")));
        Assert.That(File.Exists(imported.AnnotationMetaDataFilePath), Is.True);
    }

    [Test]
    public async Task CancelledImport_AddsNothing()
    {
        await Connect();
        var import = Get<IImportService>();
        import.IsCancelled = true;
        await import.ReadMeasurementDataAsync(Meas, false);
        Assert.That(Current.Measurements, Is.Empty);
    }

    [Test]
    public async Task DeletingMeasurementOrProject_AsksTheInstrument()
    {
        await Connect();
        var master = Get<IMultiWebXiService>().Master;
        // Reads the measurement's metadata from its node, giving DeleteMeasurement the TopNodePath
        // it deletes.
        var measurement = await master.ParseMeasurementMetadataAsync(Meas);

        Assert.That(await master.DeleteMeasurement(measurement), Is.True);
        Assert.That(await master.DeleteAppDataFileAsync("UnAttached/2024_05_01_09_00_00"), Is.True);
        // A node that does not exist answers false and sends no delete, so the action log holds
        // only the two deletes above.
        Assert.That(await master.DeleteMeasurement(new MeasurementMetadata { TopNodePath = Day + "/gone" }), Is.False);
        Assert.That(_instrument.ActionLog, Is.EqualTo(new[] { Meas + ":Delete()", Project + ":Delete()" }));
    }

    [Test]
    public async Task InstrumentGoneMidImport_ConnectionIsLost_LoadingAndCopyingStop()
    {
        await Connect(DeviceType.Mobile); // the heartbeat that watches the link runs off the desktop
        var list = NewList();
        await Until(() => list.MeasurementCollection?.Count == 25);
        // Disposing stops the instrument answering while the client still counts it as connected.
        _instrument.Dispose();
        var master = Get<IMultiWebXiService>().Master;
        // Waits for the heartbeat to report the link as temporarily lost before using it.
        await Until(() => master.ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost);

        await ((IMvxAsyncCommand)list.LoadMoreMeasurementsCommand).ExecuteAsync();
        // The failed load changes neither the 25 entries nor CanLoadMoreMeasurements.
        Assert.That((list.MeasurementCollection.Count, list.CanLoadMoreMeasurements), Is.EqualTo((25, true)));
        var measurements = new Dictionary<string, List<ImportMetadata>> { ["100001"] = [new() { Name = "3", CreationTime = new DateTime(2024, 5, 1, 10, 0, 0) }] };
        // Sending one measurement listed under the instrument's serial returns false once the link
        // is lost.
        Assert.That(await Get<IImportService>().SendMeasurementsAsync("Site A", null, measurements, new CancellationTokenSource()), Is.False);
    }

    /// <summary>
    /// Device info of the type the test chooses, which Connect registers in place of the apps' own.
    /// </summary>
    private sealed class Device(DeviceType type) : IDeviceInfo
    {
        public string DeviceId => "test";
        public string Name => "test";
        public DeviceType DeviceType => type;
    }
}
