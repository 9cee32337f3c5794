using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using NUnit.Framework;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;

namespace DORRIBEX.Shared.Core.Tests;

// Reverberation time of a T2 measurement as 009's CalculateReverberation runs it: the measurement's
// third-octave spectra (one per 5 ms sample) with the generator switch-off sample and decay length,
// then the DecayFunction that the decay plot and results read.
public class BaReverberationTests
{
    [Test]
    public void LinearDecayGivesSixtyDecibelsOverItsSlope()
    {
        // 80 dB up to the switch-off at sample 20, then 40 dB/s (0.2 dB a sample) down to a 20 dB floor: T = 60 / 40 = 1.5 s
        var axis = new AxisDescriptor(AxisType.CPB10, 11, 3, 33);
        var spectra = Enumerable.Range(0, 401).Select(k => new CPBSpectrum
            { AxisDescriptor = axis, Values = Enumerable.Repeat(Math.Clamp(80 - 0.2f * (k - 20), 20f, 80f), 33).ToArray() }).ToList();
        var partition = new Partition { FrequencyRange = new FrequencyRangeSetting(0, 3, 32, false, 11, 26, true, true) };

        var decay = ReverberationCalculation.CalculateReverberation(axis, spectra, Excitation.InterruptedNoise, 50, 5, 20, 0, 400, SuppStd.ISO, partition);
        var function = new DecayFunction(new ParameterConfiguration { Name = "T20", AxisConfiguration = new DataAxisConfiguration(axis) }, "T20", decay,
            DateTime.Today, false, partition.FrequencyRange.OffsetDisplay);

        Assert.That(function.T20Spectrum.Values, Is.All.EqualTo(1.5f).Within(0.005f));
        Assert.That(function.T30Spectrum.Values, Is.All.EqualTo(1.5f).Within(0.005f));
        Assert.That(function.ResultCPBSpectrum().Status[19], Is.EqualTo(CalculationSupport.DATAPRESENT), "1 kHz band");
        Assert.That(function.ValidData);

        // The decay plot's edit: the line's end point dragged so that it falls from -5 to -25 dB in 266 ms.
        // The edited reverberation time is 60 dB over that slope: 60 / (20 dB / 266 ms) = 0.798 s.
        function.EditRegression(DecayEditLineEnum.Second, function.Evolution[0].Time.AddMilliseconds(266));
        Assert.That(function.ResultCPBSpectrum().Values[function.IndexDisplay], Is.EqualTo(0.798f).Within(0.001f));
    }
}
