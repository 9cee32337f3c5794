/*
 * Writes a storage whose two int channels are kept as FLAC, reads it back sample for sample, and
 * checks that a damaged FLAC part makes opening fail. SetUp builds the sample data in a fresh
 * temporary directory, which TearDown deletes, and each test calls WriteFlacStorage itself.
 */
using NUnit.Framework;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;

namespace PRIROLOR.Platform.Data.Tests;

public class FlacFileTests
{
    private const int N = 5000; // more than one 4096-sample frame
    private string m_dir;
    private int[][] m_samples;

    [SetUp]
    public void SetUp()
    {
        m_dir = Directory.CreateTempSubdirectory("flac").FullName;
        // The fixed seed makes the noisy samples identical on every run, so a failure repeats.
        var rnd = new Random(7);
        // Channel 1 is a sine scaled to about ±1e8 plus small noise; channel 2 is the constant 42
        // for 3000 samples, then random non-negative ints, so the encoder meets both flat and
        // wide-ranging data.
        m_samples = new[]
        {
            Enumerable.Range(0, N).Select(i => (int)(Math.Sin(i / 9.0) * 1e8) + rnd.Next(-500, 500)).ToArray(),
            Enumerable.Range(0, N).Select(i => i < 3000 ? 42 : rnd.Next()).ToArray()
        };
    }

    [TearDown]
    public void TearDown() => Directory.Delete(m_dir, true);

    private string WriteFlacStorage()
    {
        string path = Path.Combine(m_dir, "rec.pltv");
        using var storage = Storage.Create(path, StreamMode.SequentialWrite);
        var table = storage.AddClockSource().AddTable();
        // Sequence 0 is the streamed time axis, mapped linearly with one 48 kHz sample period per
        // step.
        var time = table.AddSequence<BKTimeSpan>(FunctionType.StreamedTime, "Time", IndexMappingType.Linear, true);
        time.IndexMapping.LinearDelta = new BKTimeSpan(BKTimeSpan.T48000HzAsTicks);
        table.AddFlacSequence<int>("Ch1");
        table.AddFlacSequence<int>("Ch2");
        // The layout is saved before any data buffers are created and written.
        storage.Save(false);
        table.CreateDataBuffers(N, true);
        for (int c = 0; c < 2; c++)
            for (int i = 0; i < N; i++)
                table.Sequences[c + 1].Data[i, 0] = m_samples[c][i];
        table.Write(0, N, 0);
        return path;
    }

    [Test]
    public void FlacSequencesAreWrittenAndReadBackLossless()
    {
        using var read = Storage.Open(WriteFlacStorage(), StreamMode.RandomRead, true);
        var t = read.FirstClockSource.Tables.First();
        Assert.That(t.Length, Is.EqualTo(N));
        for (int c = 0; c < 2; c++)
            Assert.That(((Sequence<int>)t.Sequences[c + 1]).Data.GetColumn(0).ToArray(), Is.EqualTo(m_samples[c]));
        // The channel data lands in a separate part file, which must begin with the FLAC stream
        // marker.
        Assert.That(File.ReadAllBytes(Path.Combine(m_dir, "rec.pltv.Part1.flac")).Take(4), Is.EqualTo("fLaC"u8.ToArray()));
    }

    [Test]
    public void CorruptedFlacFrameIsRefused()
    {
        WriteFlacStorage();
        string flac = Path.Combine(m_dir, "rec.pltv.Part1.flac");
        byte[] bytes = File.ReadAllBytes(flac);
        // Flipping one bit in the middle of the file damages frame data.
        bytes[bytes.Length / 2] ^= 0x10;
        File.WriteAllBytes(flac, bytes);
        var e = Assert.Throws<PeltavelException>(() => Storage.Open(Path.Combine(m_dir, "rec.pltv"), StreamMode.RandomRead, true));
        // The InvalidDataException raised for the bad frame surfaces wrapped in a
        // PeltavelException.
        Assert.That(e.InnerException, Is.InstanceOf<InvalidDataException>());
    }
}
