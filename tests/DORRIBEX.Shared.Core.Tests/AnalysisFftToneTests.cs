using System.Linq;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using NUnit.Framework;

namespace DORRIBEX.Shared.Core.Tests;

// FFT tone assessment after ISO 1996-2 Annex C, as the FFT tone search runs it for the ISO 1996 setting.
public class AnalysisFftToneTests
{
    [Test]
    public void SineInNoiseIsFoundAtItsFrequencyWithItsAudibility()
    {
        // 1 Hz lines 0..2000 Hz (hundredths of a dB): noise 20 +-0.5 dB per line, a 60 dB sine at 1000 Hz through Hanning.
        var spectrum = new double[2001];
        for (int i = 0; i < spectrum.Length; i++)
        {
            double sine = i == 1000 ? 60 : System.Math.Abs(i - 1000) == 1 ? 60 - 6.02 : -100;
            spectrum[i] = 1000 * System.Math.Log10(System.Math.Pow(10, sine / 10) + System.Math.Pow(10, (20 + (i % 2 == 0 ? 0.5 : -0.5)) / 10));
        }
        var engine = new FFTToneISO { ToneSeekCriterion = 100, FrequencySpan = 2000, IsWindowHanning = true, NumberOfFFTLines = 2000 };
        engine.DoToneAssessment(spectrum, false);

        var tone = engine.ToneObject.ToneResultData.Cast<FFTToneData>().Single();
        Assert.That(tone.ToneFrequency, Is.EqualTo(1000));
        // masking noise 20 + 10 lg(200 Hz / 1.5 Hz) = 41.25 dB; audibility 60 - 41.25 + 2 + lg(1 + (1000/502)^2.5) = 21.57 dB
        Assert.That(tone.MaskingNoiseLevel / 100, Is.EqualTo(41.25).Within(0.05));
        Assert.That(tone.Audibility / 100, Is.EqualTo(21.57).Within(0.05));
        Assert.That(tone.Adjustment, Is.EqualTo(600));
    }
}
