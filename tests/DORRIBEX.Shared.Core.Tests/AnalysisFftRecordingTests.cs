/*
 * Writes a 2 s recording of a 1 kHz sine at 1 Pa rms as a peltavel storage plus its FLAC part,
 * then adds it to a project as a measurement. The test has FFTService compute the spectrum at the
 * recording's start and checks the line spacing, the peak's line and its level. SpectrumReady
 * releases a semaphore, which the test uses to wait for each spectrum.
 */
using System.Xml.Linq;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using FlacBox;
using MvvmCross;
using NUnit.Framework;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;

namespace DORRIBEX.Shared.Core.Tests;

// FFT spectrum of a measurement's sound recording at the profile cursor, as the FFT view asks for it
// (default 25600 Hz span, 6400 lines: 4 Hz lines).
public class AnalysisFftRecordingTests
{
    [SetUp] public void SetUp() => Core.Wire();
    [TearDown] public void TearDown() => Core.Unwire();

    [Test]
    public void OnePascalSineAt1kHzPeaksAtItsLineWith94dB()
    {
        var m = Core.AddMeasurement(new Project(Core.Files) { Name = "FFT", Active = true }, s => WriteRecording(Path.GetDirectoryName(s.Path)));
        var audio = m.AudioRecordsFilePath.Single();
        var file = new FFTAudioFile(audio.FileName, audio.StartTime, audio.Duration, 1, m.Id, FFTService.GetCorrectionFactor(audio.FileName), m.SoundFreqWeight, false);
        var fft = new FFTService(Mvx.IoCProvider.Resolve<IAppDetails>(), Mvx.IoCProvider.Resolve<IProjectService>());
        var ready = new SemaphoreSlim(0);
        fft.SpectrumReady += (_, _) => ready.Release();
        fft.IsEnabled = true;
        // The outcome is ignored: this wait only takes up a release that enabling may raise, so
        // the wait after SetCursorTime counts the cursor's spectrum.
        ready.Wait(5000);
        fft.SetCursorTime(new FFTItem([file], m.Id, audio.StartTime, 1, null));
        Assert.That(ready.Wait(30000) && fft.Spectrum != null);

        var peak = Array.IndexOf(fft.Spectrum.Magnitude, fft.Spectrum.Magnitude.Max());
        Assert.That((fft.Spectrum.Frequencies[1], fft.Spectrum.Frequencies[peak]), Is.EqualTo((4.0, 1000.0)));
        // 20 lg(1 Pa / 20 µPa) is 93.98 dB.
        Assert.That(fft.Spectrum.Magnitude[peak], Is.EqualTo(94).Within(0.05)); // 1 Pa rms, A-weighting 0 dB at 1 kHz
    }

    // 2 s at 48 kHz in the layout the core reads: the storage 2024_05_01_10_00_00.flac.peltavel (sample period,
    // microphone sensitivity 50 mV/Pa) and its FLAC part in 24-bit counts, full scale 15.6263 V peak.
    private static void WriteRecording(string folder)
    {
        const int rate = 48000;
        var name = Path.Combine(folder, "2024_05_01_10_00_00.flac.peltavel");
        using (var storage = Storage.Create(name, StreamMode.SequentialWrite))
        {
            storage.MeasurementChain = new XElement("Configuration", new XElement("Signal", new XElement("CalibrationSensitivity", "0.05")));
            storage.AddClockSource().AddTable().AddSequence<BKTimeSpan>(FunctionType.StreamedTime, "Time", IndexMappingType.Linear, true)
                .IndexMapping.LinearDelta = new BKTimeSpan(BKTimeSpan.TicksPerSecond / rate);
            storage.Save(false);
        }
        // 1 Pa rms at 50 mV/Pa peaks at 70.7 mV; scaled to 8388607 counts per 15.6263 V, that is
        // about 37,960 counts.
        var peakCounts = Math.Sqrt(2) * 0.05 * 8388607 / 15.6263;
        using var stream = File.Create(name + ".Part1.flac");
        var flac = new FlacWriter(stream, true);
        flac.StartStream(new FlacStreaminfo { SampleRate = rate, ChannelsCount = 1, BitsPerSample = 24, MinBlockSize = 4096, MaxBlockSize = 4096, TotalSampleCount = 2 * rate });
        // 96000 samples give 23 full frames of 4096 samples, and Math.Min cuts the last frame to
        // 1792.
        for (int i = 0; i < 2 * rate; i += 4096)
            flac.WriteFrame([Enumerable.Range(i, Math.Min(4096, 2 * rate - i)).Select(n => (int)Math.Round(peakCounts * Math.Sin(2 * Math.PI * 1000 * n / rate))).ToArray()], 0);
        flac.EndStream();
    }
}
