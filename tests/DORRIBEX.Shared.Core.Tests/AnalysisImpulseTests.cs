using System.Collections.ObjectModel;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using NUnit.Framework;
using PRIROLOR.Platform.Data;

namespace DORRIBEX.Shared.Core.Tests;

// BS 4142 impulsivity on a 100 ms LAF profile of a loaded measurement, as the profile view asks for it.
public class AnalysisImpulseTests
{
    [SetUp] public void SetUp() => Core.Wire();
    [TearDown] public void TearDown() => Core.Unwire();

    [Test]
    public void OnsetsArePenalisedByTheirSlopeAndLevelDifference()
    {
        var levels = Enumerable.Repeat(40f, 60).ToArray();
        levels[10] = 50;                  // 10 dB in 0.1 s: prominence 3 lg 100 + 2 lg 10 = 8, penalty 1.8 * 3 = 5.4 dB
        levels[30] = 42;                  // 2 dB: prominence 4.5, no penalty, not kept
        levels[45] = 60; levels[46] = 80; // 40 dB at 200 dB/s: prominence above 10, penalty capped at 9 dB
        var laf = new ParameterConfiguration { Name = "LAF", PeriodTime = BKTimeSpan.FromSeconds(0.1) };
        var t0 = Core.Start.UtcDateTime;
        var data = new DataRequestData
        {
            Measurement = Core.AddMeasurement(new Project(Core.Files) { Name = "Impulses", Active = true }),
            TimeAxisBuffer = new() { [laf] = levels.Select((_, i) => t0.AddSeconds(i * 0.1)).ToList() },
            BroadbandBuffer = new()
        };
        data.BroadbandBuffer.Add(laf, new ObservableCollection<float>(levels));
        var request = new DataRequest { Data = [data], RangeStart = t0, RangeEnd = t0.AddSeconds(6) };

        var onsets = new BS4142ImpulseAnalysis().FindImpulses(laf, request, false, DecimationMethod.First);

        Assert.That(onsets.Select(o => o.Start.TotalSeconds), Is.EqualTo(new[] { 0.9, 4.4 }).Within(1e-6));
        Assert.That(onsets.Select(o => o.End.TotalSeconds), Is.EqualTo(new[] { 1.1, 4.7 }).Within(1e-6));
        Assert.That(onsets.Select(o => o.KI), Is.EqualTo(new[] { 5.4f, 9f }).Within(1e-4));
    }
}
