using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using NUnit.Framework;

namespace DORRIBEX.Shared.Core.Tests;

// Background sound: the L90 (custom percentile 90.00 %) of the background markers' level statistics, combined
// by the sum method of the background-sound settings, as the background calculation takes it.
public class AnalysisBackgroundTests
{
    // 90 % of the time at or above the level: 9 counts in its 0.2 dB class, 1 in the lowest class.
    private static StatisticsFunction L90(int hundredthsOfDb)
    {
        var f = new StatisticsFunction(new ParameterConfiguration { Name = "LAF" }, "LAF", [9000], 1);
        var counters = new int[(hundredthsOfDb + 1220) / 20 + 1];
        (counters[0], counters[^1]) = (1, 9);
        f.Add(counters, 10, DateTime.UtcNow);
        return f;
    }

    [TestCase(true, SumMethods.Total, 48.6f)]
    [TestCase(true, SumMethods.Min, 45.4f)]
    [TestCase(true, SumMethods.Max, 50.2f)]
    [TestCase(true, SumMethods.Mean, 47.8f)]
    [TestCase(true, SumMethods.Mode, 45f)]   // whole dB; of two groups of one the first
    [TestCase(false, SumMethods.Max, 48.6f)] // not active: the total's own L90
    public void MarkersL90AreCombinedByTheSumMethod(bool active, SumMethods method, float expected)
    {
        BackgroundSound.BackgroundSoundCalculationActive = active;
        BackgroundSound.SumMethod = method;
        var markers = new[] { 4540, 5020 }.Select(l => new Marker { Name = "Bck", MarkerType = BKMarkerType.Sum, RangeFunctions = [L90(l)] }).ToList();
        Assert.That(BackgroundSound.CalculateBackgroundSoundValue(L90(4860), markers), Is.EqualTo(expected).Within(0.001f));
    }
}
