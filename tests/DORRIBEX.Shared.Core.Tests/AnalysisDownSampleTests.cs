using Cheesebaron.MvxPlugins.DeviceInfo;
using Cheesebaron.MvxPlugins.Settings;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services.Measuring;
using MvvmCross;
using MvvmCross.Localization;
using NUnit.Framework;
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
        new GenerateDownSampledRecordings().GenerateDownSampledData(measurement, false);

        var logging = PELTAVELStorageService.GetLoggingFile(measurement);
        Assert.That(logging, Does.EndWith("loggingx1.peltavel"));
        using var storage = Storage.Open(logging, StreamMode.RandomRead, false);
        Assert.That(storage.Domaindata.First(d => d.Name == "PostProcessingParameter0").Value, Is.EqualTo(lden.PersistedName));
        Assert.That((short)storage.Domaindata.First(d => d.Name == "PostProcessingParameter0Value").Value, Is.EqualTo(5740)); // 10 lg((10^5 + 10^6) / 2)
        Assert.That((short)storage.Domaindata.First(d => d.Name == "PostProcessingParameter0DayValue").Value, Is.EqualTo(5740));
        Assert.That((int)storage.Domaindata.First(d => d.Name == "PostProcessingParameter0DayDoseCount").Value, Is.EqualTo(10));
    }
}
