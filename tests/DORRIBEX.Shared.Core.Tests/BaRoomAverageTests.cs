using DORRIBEX.Shared.Core.Models.PostProcessing;
using NUnit.Framework;
using S = DORRIBEX.Shared.Core.Models.PostProcessing.CalculationSupport;

namespace DORRIBEX.Shared.Core.Tests;

// Room average of position levels (L1, L2, B2) as RoomAverageCalculation feeds it: one spectrum per
// microphone position and source, levels in hundredths of a dB.
public class BaRoomAverageTests
{
    [Test]
    public void PositionsAreAveragedOnEnergy()
    {
        var avg = new RoomAverageLeq();
        avg.InitAverageLeq(2, 1);
        avg.AverageLeq(0, new short[] { 6000 }, new[] { S.DATAPRESENT });
        avg.AverageLeq(0, new short[] { 7000 }, new[] { S.DATAPRESENT });
        avg.GetAverageLeqPerSource(out var perSource, out _, out _, out var deviation);
        // 10 lg((10^6 + 10^7) / 2) = 67.40 dB; the levels' spread is 5 dB; source 2 has no position
        Assert.That(perSource[0][0], Is.EqualTo(6740));
        Assert.That(deviation[0][0], Is.EqualTo(500));
        Assert.That(perSource[1][0], Is.EqualTo(short.MinValue));
    }

    // One spectrum a second over most of a day: the same level each time has no spread
    [Test]
    public void ManySpectraOfOneLevelHaveNoDeviation()
    {
        var avg = new RoomAverageLeq();
        avg.InitAverageLeq(1, 1);
        for (int i = 0; i < 50000; i++)
            avg.AverageLeq(0, new short[] { 6000 }, new[] { S.DATAPRESENT });
        avg.GetAverageLeq(out _, out _, out _, out var deviation);
        Assert.That(deviation[0], Is.EqualTo(0));
    }

    [Test]
    public void StatusOfTheAverageMarksMixedSerialAndManualInputs()
    {
        var avg = new RoomAverageLeq();
        avg.InitAverageLeq(1, 1);
        avg.AverageLeq(0, new short[] { 6000 }, new[] { S.DATAPRESENT | S.SERIALMEAS | S.MANUAL });
        avg.AverageLeq(0, new short[] { 6000 }, new[] { S.DATAPRESENT });
        avg.GetAverageLeq(out var all, out _, out var status, out _);
        Assert.That(all[0], Is.EqualTo(6000));
        Assert.That(status[0], Is.EqualTo(S.DATAPRESENT | S.TASKDIFFSER | S.MANUALAFF));
    }

    [Test]
    public void AverageOfAllSourcesLeavesEachSourcesStatusAsItWas()
    {
        var avg = new RoomAverageLeq();
        avg.InitAverageLeq(2, 1);
        avg.AverageLeq(0, new short[] { 6000 }, new[] { S.DATAPRESENT });
        avg.AverageLeq(1, new short[] { 6000 }, new[] { S.DATAPRESENT | S.SERIALMEAS | S.MANUAL });
        avg.GetAverageLeqRoundTo01(out _, out _, out _, out _);
        avg.GetAverageLeqPerSource(out _, out _, out var status, out _);
        Assert.That(status[0][0], Is.EqualTo(S.DATAPRESENT));
    }

    [Test]
    public void NothingAddedGivesNoAverage()
    {
        var avg = new RoomAverageLeq();
        avg.InitAverageLeq(1, 1);
        avg.GetAverageLeq(out var all, out _, out _, out _);
        Assert.That(all, Is.Null);
    }
}
