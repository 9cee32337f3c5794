/*
 * Checks that RoomBckCalculations.Average combines two position spectra band by band, by energetic
 * mean, arithmetic mean or highest level.
 */
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using NUnit.Framework;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;

namespace DORRIBEX.Shared.Core.Tests;

// Room background noise: the positions' spectra are combined as the room setting says, before the NR/NC rating.
public class BaBackgroundTests
{
    /// <summary>
    /// Every spectrum gets the same axis, so bands line up by index.
    /// </summary>
    private static CPBSpectrum Octaves(params float[] v) => new() { AxisDescriptor = new AxisDescriptor(AxisType.CPB10, 18, 3, v.Length), Values = v };

    /// <summary>
    /// Bands of 60/70 and 40/50 dB: 10 lg((10^6 + 10^7) / 2) = 67.40 dB, (60 + 70) / 2 = 65 dB,
    /// highest 70 dB.
    /// </summary>
    [TestCase(RoomBackgroundResult.CalculationEnergeticAverage, 67.40f, 47.40f)]
    [TestCase(RoomBackgroundResult.CalculationArithmeticAverage, 65f, 45f)]
    [TestCase(RoomBackgroundResult.CalculateHighestLevel, 70f, 50f)]
    public void PositionsAreCombinedByTheRoomSetting(RoomBackgroundResult how, float first, float second)
    {
        var room = RoomBckCalculations.Average([Octaves(60, 40), Octaves(70, 50)], how);
        Assert.That(room.Values, Is.EqualTo(new[] { first, second }).Within(0.01f));
    }
}
