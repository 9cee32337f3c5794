using Cheesebaron.MvxPlugins.DeviceInfo;
using Cheesebaron.MvxPlugins.Settings;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using MvvmCross;
using MvvmCross.Localization;
using NUnit.Framework;
using PRIROLOR.Platform.Data;

namespace DORRIBEX.Shared.Core.Tests;

// An Lden parameter as the project stores it (day 07:00, evening 19:00, night 23:00, penalties 5 and 10 dB) computed over a logged day.
public class AnalysisPostProcessingTests
{
    [SetUp] public void SetUp() => Core.Wire();
    [TearDown] public void TearDown() => Core.Unwire();

    [Test]
    public void SteadySixtyDecibelsForADayGivesLdenWithThePenalties()
    {
        var setup = new PostProcessingParameter("LAeq$LAeq$Lden$25200$68400$82800$50$100$");
        var lden = new LdenAverageFunction(new ParameterConfiguration { Name = "LAeq", PostProcessingParameterSetup = setup }, "Lden");
        var midnight = new DateTime(2024, 5, 1);
        for (int i = 0; i < 96; i++)
            lden.Add(60, 900, midnight.AddMinutes(15 * i));
        // 10 lg((12 h * 10^6 + 4 h * 10^6.5 + 8 h * 10^7) / 24 h) = 66.40 dB; each period alone stays at 60 dB
        Assert.That(lden.Result(), Is.EqualTo(66.40f).Within(0.01f));
        Assert.That((lden.DayResult, lden.EveningResult, lden.NightResult), Is.EqualTo((60f, 60f, 60f)));
        Assert.That((lden.DayDoseCount, lden.EveningDoseCount, lden.NightDoseCount), Is.EqualTo((12 * 3600.0, 4 * 3600.0, 8 * 3600.0)));
    }

    [Test]
    public void WithoutAnEveningBetweenDayAndNightLdnCountsOnlyTheNightPenalty()
    {
        // evening start 19:00 after the night start 18:00: no evening period
        var setup = new PostProcessingParameter("LAeq$LAeq$Lden$25200$68400$64800$50$100$");
        var lden = new LdenAverageFunction(new ParameterConfiguration { Name = "LAeq", PostProcessingParameterSetup = setup }, "Lden");
        lden.Add(60, 3600, new DateTime(2024, 5, 1, 12, 0, 0));
        lden.Add(60, 3600, new DateTime(2024, 5, 1, 20, 0, 0));
        Assert.That(lden.Result(), Is.EqualTo(67.40f).Within(0.01f)); // 10 lg((10^6 + 10^7) / 2)
        Assert.That(lden.EveningDoseCount, Is.Zero);
    }

    [Test]
    public void MovingSoundExposureOfHalfSecondSamplesStaysSteadyOnceTheWindowIsFull()
    {
        var setup = new PostProcessingParameter("LAE$LAE$Moving$10$");
        var sel = new MovingSoundExposureFunction(new ParameterConfiguration { Name = "LAE", PeriodTime = BKTimeSpan.FromSeconds(0.5), PostProcessingParameterSetup = setup }, "LAE", false);
        for (int i = 0; i < 30; i++)
            sel.Add(60, 0.5, Core.Start.UtcDateTime.AddSeconds(0.5 * i));
        // 20 samples of 60 dB in the 10 s window: 10 lg(20 * 10^6) = 73.01 dB
        Assert.That(sel.Result(), Is.EqualTo(73.01f).Within(0.01f));
    }

    [Test]
    public void PercentileParameterOfAMarkedProfileIsTheLevelExceededForItsShare()
    {
        // "LN$LN$Percentile$9500$" as the project stores LAF95.0, over the marker's statistics (0.2 dB classes from -12.2 dB)
        var setup = new PostProcessingParameter("LN$LN$Percentile$9500$");
        var statistics = new StatisticsFunction(new ParameterConfiguration { Name = "StatisticCounters" }, "StatisticCounters", [1000, 9000], 1);
        var l95 = new CustomPercentileFunction(setup.CreateParameterConfiguration(new ParameterConfiguration { Name = "LN1" }), setup.PersistedName, (short)(setup.Percentile * 100), statistics);
        for (int level = 40; level < 60; level++) // 20 s at 40, 41 ... 59 dB
        {
            var counters = new int[653];
            counters[(level * 100 + 1220) / 20] = 1;
            statistics.Add(counters, 1, Core.Start.UtcDateTime.AddSeconds(level));
        }
        Assert.That(l95.Result(), Is.EqualTo(41f)); // 19 of the 20 s at 41 dB or above
    }

    [Test]
    public void StoredPercentileKeyIsWrittenBackUnchanged()
    {
        // LAF95.1 as the project stores it; a save after loading must not turn it into 9509
        Assert.That(new PostProcessingParameter("LN$LN$Percentile$9510$").PersistedName, Is.EqualTo("LN$LN$Percentile$9510$"));
    }

    [Test]
    public void OverRangeCountsShareTheRebuiltTotal()
    {
        // counters added without their total (0): 10 s over range and 10 s at 40 dB, so L90 lies in the 40 dB class
        var setup = new PostProcessingParameter("LN$LN$Percentile$9000$");
        var statistics = new StatisticsFunction(new ParameterConfiguration { Name = "StatisticCounters" }, "StatisticCounters", [1000, 9000], 1);
        var l90 = new CustomPercentileFunction(setup.CreateParameterConfiguration(new ParameterConfiguration { Name = "LN1" }), setup.PersistedName, (short)(setup.Percentile * 100), statistics);
        var counters = new int[653];
        counters[(40 * 100 + 1220) / 20] = 10;
        counters[652] = 10;
        statistics.Add(counters, 20, Core.Start.UtcDateTime);
        Assert.That(l90.Result(), Is.EqualTo(40.04f).Within(0.005f)); // 2 of the class's 10 counts above the 90 % point
    }

    [Test]
    public void ParametersAddedOneByOneInTheEditor_AreAllReadBackWhenTheProjectIsOpenedAgain()
    {
        var ioc = Mvx.IoCProvider;
        var project = (Project)new EnvProjectService(Core.Files, ioc.Resolve<IMvxTextProvider>(), ioc.Resolve<ISettings>(), ioc.Resolve<IDeviceInfo>()).CurrentProject;
        var added = new[] { new PostProcessingParameter("LAeq$LAeq$Lden$25200$68400$82800$50$100$"), new PostProcessingParameter("LN$LN$Percentile$9500$") };
        foreach (var parameter in added)
        {
            // as 006's PostProcessingSettingsViewModel adds a parameter: read the stored list, add, store the list
            var parameters = project.ReadPostProcessingParametersSettings();
            parameters.Add(parameter);
            project.AddPostProcessingParametersSettings(parameters);
        }
        var opened = new Project(Core.Files, project.SettingsFile) { Active = true };
        opened.Load();
        Assert.That(opened.ReadPostProcessingParametersSettings().Select(p => p.PersistedName), Is.EqualTo(added.Select(p => p.PersistedName)));
    }
}
