using DORRIBEX.Shared.Core.Models.PostProcessing;
using NUnit.Framework;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;

namespace DORRIBEX.Shared.Core.Tests;

// Single-number airborne rating (ISO 717-1 reference curve fit) as ResultCalculation calls it:
// third-octave bands 20..35 (100 Hz..3150 Hz), levels in hundredths of a dB.
public class BaInsulationTests
{
    private static readonly short[] Reference52 = { 33, 36, 39, 42, 45, 48, 51, 52, 53, 54, 55, 56, 56, 56, 56, 56 };

    private static (short single, short[] refCurve) Rate(short[] curve, long[] status, Airb_SingleVal value = Airb_SingleVal.Rw)
    {
        var refCurve = new short[curve.Length];
        new Sound_Insulation_Calc().Calc_Airborne_SingleValue(SuppStd.ISO, value, Precision.onedB, 50, 10, 0.5, 0, BandwidthCpb.ThirdOctaves,
            curve, status, 20, 35, CalculationSupport.DATAPRESENT, refCurve, out _, out _, out var single, out _, out _, out _);
        return (single, refCurve);
    }

    private static long[] Present() => Enumerable.Repeat(CalculationSupport.DATAPRESENT, 16).ToArray();

    [Test]
    public void CurveEqualToTheReferenceCurveRatesTwoDecibelsAboveIt()
    {
        // 16 bands may fall short of the shifted curve by 32 dB in total: 2 dB each
        var (rw, refCurve) = Rate(Reference52.Select(v => (short)(v * 100)).ToArray(), Present());
        Assert.That(rw, Is.EqualTo(5400));
        Assert.That(refCurve, Is.EqualTo(Reference52.Select(v => (short)(v * 100 + 200)).ToArray()));
    }

    [Test]
    public void FlatCurveRatesWhereTheDeviationsStayWithin32Decibels()
    {
        // 50 dB flat: at Rw 50 the deviations are 1+2+3+4*5 = 26 dB, at Rw 51 they would be 35 dB
        Assert.That(Rate(Enumerable.Repeat((short)5000, 16).ToArray(), Present()).single, Is.EqualTo(5000));
    }

    // CNS 8465 on the octave bands 125 Hz..4 kHz (6..12), the result on its weighting curve: class 0 dB, deviation 6 dB
    [Test]
    public void CnsImpactGrade_IsTheDeviationOfTheClassFound()
    {
        short[] curve = { 8800, 7800, 7100, 6500, 6200, 6100, 6100 };
        new Impact_calc().Calc_Impact_SingleValue(SuppStd.CNS, Impact_SingleVal.Ll_Grade, Precision.onedB, 50, 0.5, BandwidthCpb.Octaves, false, FloorType.stone,
            curve, Enumerable.Repeat(CalculationSupport.DATAPRESENT, 7).ToArray(), 6, 12, CalculationSupport.DATAPRESENT, new short[7], out _, out _, out var grade, out _, out _, out _);
        Assert.That(grade, Is.EqualTo(600));
    }

    // CNS 8465 airborne classification of third-octave data that stops at 3150 Hz, short of the 4 kHz group it needs
    [Test]
    public void CnsAirborneClassificationWithoutTheBandsItNeedsGivesNoRating() =>
        Assert.That(Rate(Reference52.Select(v => (short)(v * 100)).ToArray(), Present(), Airb_SingleVal.D_Classification).single, Is.EqualTo(short.MinValue));

    [Test]
    public void BandWithoutDataGivesNoRating()
    {
        var status = Present();
        status[7] = 0;
        Assert.That(Rate(Reference52.Select(v => (short)(v * 100)).ToArray(), status).single, Is.EqualTo(short.MinValue));
    }
}
