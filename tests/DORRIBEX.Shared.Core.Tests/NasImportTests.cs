/*
 * Tests importing from a folder on disk shaped like an instrument's storage. The tests list its
 * projects and measurement days, import one measurement into the current project, delete that
 * measurement at the source, check that a measurement whose file is missing releases its loading
 * semaphore, and list an empty folder. SetUp registers a plain ProjectService and the dialog and
 * import services, resolves INASService, and points its NasPath at a new folder under Core.Root.
 * WriteInstrumentData fills that folder before the listing calls.
 */
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;
using MvvmCross;
using MvvmCross.Localization;
using Cheesebaron.MvxPlugins.Settings;
using NUnit.Framework;

namespace DORRIBEX.Shared.Core.Tests;

/// <summary>Import from a folder laid out as the instrument stores its data (Data/day/measurement, appdata/UnAttached/project).</summary>
public class NasImportTests
{
    /// <summary>
    /// The NAS service resolved from the container, whose NasPath is set in SetUp.
    /// </summary>
    private INASService _nas;

    [SetUp]
    public void SetUp()
    {
        var ioc = Core.Wire();
        ioc.RegisterSingleton<IProjectService>(new ProjectService(Core.Files, ioc.Resolve<IMvxTextProvider>(), ioc.Resolve<ISettings>()));
        ioc.LazyConstructAndRegisterSingleton<IOpenMeasurementDialogService, OpenMeasurementDialogService>();
        ioc.LazyConstructAndRegisterSingleton<IImportService, ImportService>();
        _nas = ioc.Resolve<INASService>();
        // NasPath is a Uri made from the folder's full path; LocalPath turns it back into a file
        // path below.
        _nas.NasPath = new Uri(Directory.CreateDirectory(Path.Combine(Core.Root, "nas-BZ7300-100001")).FullName);
    }

    [TearDown] public void TearDown() => Core.Unwire();

    private string WriteInstrumentData()
    {
        // The listing reads the measurement from this folder name. The test expects a start of
        // 10:00:00, an elapsed time of 00:10:30 and measurement number 3.
        var measurement = Path.Combine(_nas.NasPath.LocalPath, "Data", "2024_05_01", "2024_05_01_10_00_00$00_10_30$03");
        Core.WriteTotalFile(measurement);
        var project = Directory.CreateDirectory(Path.Combine(_nas.NasPath.LocalPath, "appdata", "UnAttached", "2024_05_01_09_00_00")).FullName;
        // project.dat holds the Name that the listing returns and a CreationTime.
        Core.Files.SaveXML<List<SettingsParameter>>(null, Path.Combine(project, "project.dat"),
            [new() { Name = "Name", Value = "Site A" }, new() { Name = "CreationTime", Value = "2024-05-01T09:00:00.0000000+00:00" }]);
        foreach (var ready in new[] { measurement, project })
            File.WriteAllText(Path.Combine(ready, ".UpdatedTime.xml"), "");
        return measurement;
    }

    [Test]
    public async Task NasFolder_ListsProjectsAndMeasurements_ImportsOne_DeletesOne()
    {
        var folder = WriteInstrumentData();

        // Item2 of the result is the project list, compared by name.
        Assert.That((await _nas.GetSortedProjectsAsync()).Item2.Select(p => p.Name), Is.EqualTo(new[] { "Site A" }));
        var day = (await _nas.ReadMeasurementsDatesAsync()).Single();
        var entry = day.Entries.Single();
        Assert.That((day.Date, entry.MeasurementNumber, entry.CreationTime, entry.ElapsedTime),
            Is.EqualTo((new DateTime(2024, 5, 1), 3, new DateTime(2024, 5, 1, 10, 0, 0), new TimeSpan(0, 10, 30))));

        // The import copies the total file into the new measurement's MeasurementFilesPath in the
        // current project.
        await Mvx.IoCProvider.Resolve<IImportService>().ReadMeasurementDataAsync(entry);
        var imported = Mvx.IoCProvider.Resolve<IProjectService>().CurrentProject.Measurements.Single();
        Assert.That(File.Exists(Path.Combine(imported.MeasurementFilesPath, "m.total.peltavel")));

        // Deleting the entry must report true and remove its folder from the NAS.
        Assert.That(await _nas.DeleteMeasurement(entry), Is.True);
        Assert.That(Directory.Exists(folder), Is.False);
    }

    // A measurement whose NAS file is gone: the load stops early, and the view waiting for it goes on.
    [Test]
    public void NasCopyFailing_StillReleasesTheLoadingSemaphore()
    {
        var project = Mvx.IoCProvider.Resolve<IProjectService>().CurrentProject;
        // The semaphore starts with no free slot, so any count after Initialize comes from a
        // Release.
        var measurement = new Measurement(project, Core.Files.GetUniqueMeasurementFolder(project, Guid.NewGuid()), false) { Semaphore = new SemaphoreSlim(0) };
        measurement.Initialize(null, new MeasurementMetadata { TopNodePath = "/Data/m", FilePaths = [Path.Combine(_nas.NasPath.LocalPath, "gone.peltavel")] });
        // A count of 1 shows exactly one Release on the failing path.
        Assert.That(measurement.Semaphore.CurrentCount, Is.EqualTo(1));
    }

    [Test]
    public async Task EmptyNasFolder_ListsNothing()
    {
        Assert.That((await _nas.ReadMeasurementsDatesAsync()), Is.Empty);
        var projects = await _nas.GetSortedProjectsAsync();
        // An empty folder gives false in Item1 and an empty project list.
        Assert.That((projects.Item1, projects.Item2.Count), Is.EqualTo((false, 0)));
    }
}
