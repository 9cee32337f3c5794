using DORRIBEX.Shared.Core.Models.PostProcessing;
using NUnit.Framework;

namespace DORRIBEX.Shared.Core.Tests;

// Tone assessment on third-octave spectra as ToneTableViewModel runs it: levels in hundredths of a dB,
// BandValue = number of the first band (band 30 = 1 kHz), here 25 Hz ... 10 kHz.
public class AnalysisToneTests
{
    private const short FirstBand = 14;
    private const int At250Hz = 24 - FirstBand, At1kHz = 30 - FirstBand, At63Hz = 18 - FirstBand;

    private static short[] Flat40dBWith(params (int index, short level)[] peaks)
    {
        var s = Enumerable.Repeat((short)4000, 27).ToArray();
        foreach (var (index, level) in peaks)
            s[index] = level;
        return s;
    }

    private static int[] Tones(short[] toneResult) => toneResult.Select((t, i) => (t, i)).Where(x => x.t > 0).Select(x => x.i).ToArray();

    [Test]
    public void IsoCriterionDependsOnTheFrequencyRange()
    {
        var iso = new CPBToneISO { BandValue = FirstBand, LowBandCriterion = 15, MidBandCriterion = 8, HighBandCriterion = 5, LowMidFrequency = 125, MidHighFrequency = 400 };
        var result = new short[27];
        // the same 6 dB step stays below the 8 dB criterion at 250 Hz and exceeds the 5 dB one at 1 kHz
        int count = iso.DoToneAssessment(ref result, Flat40dBWith((At250Hz, 4600), (At1kHz, 4600)));
        Assert.That((count, Tones(result)), Is.EqualTo((1, new[] { At1kHz })));
    }

    [Test]
    public void DispersionMethodDropsATonePartlyMaskedByLouderSoundingBands()
    {
        var dm = new CPBToneDM { BandValue = FirstBand };
        var result = new short[27];
        // 50 dB at 63 Hz is about 25 phon, below what flat 40 dB gives at mid frequencies; 50 dB at 1 kHz is 50 phon
        int count = dm.DoToneAssessment(ref result, Flat40dBWith((At63Hz, 5000), (At1kHz, 5000)));
        Assert.That((count, Tones(result)), Is.EqualTo((1, new[] { At1kHz })));
    }

    [Test]
    public void FrenchMethodUsesTenDecibelsUpTo315HzAndKeepsToTheToneRange()
    {
        var fr = new CPBToneFrance { BandValue = FirstBand, LowestToneFrequency = 63, HighestToneFrequency = 8000 };
        var result = new short[27];
        int count = fr.DoToneAssessment(ref result, Flat40dBWith((At250Hz, 4600), (At1kHz, 4600), (At63Hz - 1, 6000)), false);
        // 50 Hz lies below the lowest tone frequency; 250 Hz needs 10 dB above its neighbours' energy average
        Assert.That((count, Tones(result)), Is.EqualTo((1, new[] { At1kHz })));
        Assert.That(CPBToneFrance.LeftDifference(Flat40dBWith((At1kHz, 4600)), At1kHz, false), Is.EqualTo(600).Within(1e-9));
    }
}
