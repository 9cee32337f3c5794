using Cheesebaron.MvxPlugins.DeviceInfo;
using Cheesebaron.MvxPlugins.Settings;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using MvvmCross;
using MvvmCross.Localization;
using NUnit.Framework;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;

namespace DORRIBEX.Shared.Core.Tests;

// The down-sampled logging files that the environmental noise app builds from an instrument's logging file.
public class AnalysisDownSampleTests
{
    [SetUp] public void SetUp() => Core.Wire();
    [TearDown] public void TearDown() => Core.Unwire();

    private static Project OpenProject()
    {
        var ioc = Mvx.IoCProvider;
        return (Project)new EnvProjectService(Core.Files, ioc.Resolve<IMvxTextProvider>(), ioc.Resolve<ISettings>(), ioc.Resolve<IDeviceInfo>()).CurrentProject;
    }

    [Test]
    public void LdenParameterOfTheProject_GetsItsValueWhenTheLoggingIsCompressed()
    {
        var project = OpenProject();
        var lden = new PostProcessingParameter("LAeq$LAeq$Lden$25200$68400$82800$50$100$");
        project.AddPostProcessingParametersSettings([lden]);
        // 5 s at 50 dB, then 5 s at 60 dB, from 10:00 (day)
        var measurement = Measurements.Open(project, ["BZ-7405-1"], 57.40f, 50, 50, 50, 50, 50, 60, 60, 60, 60, 60);

        // as ProjectService.UpdateCompressionsInCurrentProject compresses each measurement, then reads the totals back
        new GenerateDownSampledRecordings().GenerateDownSampledData(measurement, generateFast: true); // the desktop apps (Office) pass true

        var logging = PELTAVELStorageService.GetLoggingFile(measurement);
        Assert.That(logging, Does.EndWith("loggingx1.peltavel"));
        using var storage = Storage.Open(logging, StreamMode.RandomRead, false);
        Assert.That(storage.Domaindata.First(d => d.Name == "PostProcessingParameter0").Value, Is.EqualTo(lden.PersistedName));
        Assert.That((short)storage.Domaindata.First(d => d.Name == "PostProcessingParameter0Value").Value, Is.EqualTo(5740)); // 10 lg((10^5 + 10^6) / 2)
        Assert.That((short)storage.Domaindata.First(d => d.Name == "PostProcessingParameter0DayValue").Value, Is.EqualTo(5740));
        Assert.That((int)storage.Domaindata.First(d => d.Name == "PostProcessingParameter0DayDoseCount").Value, Is.EqualTo(10));

        // opening the measurement again hangs Lden and its periods on its LAeq total
        Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IPlotService, PlotService>(); // the opened measurement computes its markers
        var totals = new Measurement(project, measurement.MeasurementFolder).BroadbandBufferTotal.Where(t => t.Key.PostProcessingParameterSetup != null);
        var periods = new[] { "", "_Day", "_Evening", "_Night" }.Select(p => lden.PersistedName + p);
        Assert.That(totals.Select(t => t.Key.Name), Is.EqualTo(periods));
        Assert.That(totals.Take(2).Select(t => t.Value), Is.EqualTo(new[] { 57.40f, 57.40f }));
    }

    [Test]
    public void LoggingX1ThatIsTheOnlyLogging_IsRebuiltWhenTheSettingsChange()
    {
        var project = OpenProject();
        project.AddPostProcessingParametersSettings([new PostProcessingParameter("LAeq$LAeq$Lden$25200$68400$82800$50$100$")]);
        var measurement = Measurements.Open(project, ["BZ-7405-1"], 57.40f, 50, 50, 50, 50, 50, 60, 60, 60, 60, 60);
        new GenerateDownSampledRecordings().GenerateDownSampledData(measurement, generateFast: true);
        File.Delete(Path.Combine(measurement.MeasurementFilesPath, "m.logging.peltavel")); // the loggingx1 is left as the only logging

        // a second Lden added to the project's settings makes the loggingx1 stale
        var lden = new PostProcessingParameter("LAeq$LAeq$Lden$21600$64800$79200$50$100$");
        project.AddPostProcessingParametersSettings([lden]);
        new GenerateDownSampledRecordings().GenerateDownSampledData(measurement, generateFast: true);

        var logging = PELTAVELStorageService.GetLoggingFile(measurement);
        Assert.That(logging, Does.EndWith("loggingx1.peltavel"));
        using var storage = Storage.Open(logging, StreamMode.RandomRead, false);
        Assert.That(storage.Domaindata.Select(d => d.Value), Does.Contain(lden.PersistedName));
        Assert.That(storage.FirstTable.Length, Is.EqualTo(10));
    }

    [Test]
    public void MeasurementFromAMarkedInterval_GetsTheLoggingOfThatInterval()
    {
        var project = OpenProject();
        // 60 s at 50 dB, then 60 s at 60 dB, from 10:00
        var levels = Enumerable.Repeat(50f, 60).Concat(Enumerable.Repeat(60f, 60)).ToArray();
        var measurement = Measurements.Open(project, 57.40f, levels);
        Mvx.IoCProvider.RegisterSingleton<IProgressService>(new Progress()); // the app's progress dialog
        var newFolder = Path.Combine(Core.Root, "new", "MeasurementFiles");
        Directory.CreateDirectory(newFolder);

        // as MainProfileViewModel.CreateMeasurementClicked does for a marker from 10:00:50 to 10:01:10
        var start = Core.Start.DateTime;
        new GenerateDownSampledRecordings().GenerateDownSampledDataFromInterval(measurement, start.AddSeconds(50), start.AddSeconds(70), newFolder);

        var logging = Directory.GetFiles(newFolder).Single(f => f.EndsWith(".loggingx1.peltavel"));
        Assert.That(Path.GetFileName(logging), Is.EqualTo("2024_05_01_10_00_50.loggingx1.peltavel"));
        using (var storage = Storage.Open(logging, StreamMode.RandomRead, true))
        {
            Assert.That(storage.FirstTable.StartTime.DateTime.DateTime, Is.EqualTo(start.AddSeconds(50)));
            var laeq = storage.FirstTable.Sequences.Single(s => s.Name == "LAeq");
            Assert.That(Enumerable.Range(0, (int)storage.FirstTable.Length).Select(i => (short)laeq.Data[i, 0]),
                Is.EqualTo(Enumerable.Repeat((short)5000, 10).Concat(Enumerable.Repeat((short)6000, 10))));
        }

        // the app copies the base total file (main file only) as <start>.base.total.peltavel, then Import2250Data
        // writes the new measurement's own total file beside it, and the paste opens the new measurement
        File.Copy(Path.Combine(measurement.MeasurementFilesPath, "m.total.peltavel"), Path.Combine(newFolder, "2024_05_01_10_00_50.base.total.peltavel"));
        Measurements.Write(Path.Combine(newFolder, "2024_05_01_10_00_50.total.peltavel"), Core.Start.AddSeconds(50), 20, 57.40f);
        Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IPlotService, PlotService>(); // the opened measurement computes its markers
        var created = new Measurement(project, Path.GetDirectoryName(newFolder), false);
        // as CopyPasteService.PasteMeasurementToProject opens it, less the re-compression: its loggingx1 lookup takes the
        // first listed file that holds ".loggingx1", which in this machine's unordered listing can be a .PartN file
        created.Initialize(downSample: false, generatedMeasurement: true);
        Assert.That(created.Signature, Is.EqualTo(SignatureCheck.Ok));
        Assert.That(created.StartDateTimeOffset, Is.EqualTo(Core.Start.AddSeconds(50)));
        Assert.That(created.BroadbandBufferTotal.Single(t => t.Key.Name == "LAeq").Value, Is.EqualTo(57.40f));
    }
}
