/*
 * NUnit tests that write Peltavel storage files into a fresh temporary directory, open them again
 * and check that the data comes back unchanged. Most tests create a storage, add a clock source
 * and table with sequences, save the description, write values, then dispose and reopen the file
 * for reading. Other tests corrupt the saved text, run the writer under a Thai culture, move bytes
 * within a stream, or link a signal to a channel without writing a file. SetUp and TearDown give
 * every test its own directory and remove it afterwards.
 */
using NUnit.Framework;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;

namespace PRIROLOR.Platform.Data.Tests;

public class PeltavelStorageTests
{
    /// <summary>
    /// Per-test working directory, assigned in SetUp and deleted recursively in TearDown.
    /// </summary>
    private string m_dir;

    [SetUp]
    public void SetUp() => Directory.CreateDirectory(m_dir = Path.Combine(Path.GetTempPath(), "pltv-" + Guid.NewGuid().ToString("N")));

    [TearDown]
    public void TearDown() => Directory.Delete(m_dir, true);

    /// <summary>
    /// Shared start time in UTC, which lets the round-trip test compare the read-back StartTime
    /// with an exact offset.
    /// </summary>
    private static readonly DateTimeOffset Start = new DateTimeOffset(2024, 5, 1, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds a file with a linear time sequence at a 0.5 s step and two scalar channels of
    /// different element types, plus a test name and one domain metadata item. Returns the path
    /// after the using block has disposed the storage.
    /// </summary>
    private string WriteTwoChannelStorage()
    {
        string path = Path.Combine(m_dir, "m.pltv");
        using (var storage = Storage.Create(path, StreamMode.SequentialWrite))
        {
            storage.TestName = "Room 12";
            storage.Domaindata.Set(new MetadataItem<string>("Operator", "Ann"));
            var table = storage.AddClockSource().AddTable();
            table.StartTime = new StartTime(Start, new BKTimeSpan());
            var time = table.AddSequence<BKTimeSpan>(FunctionType.StreamedTime, "Time", IndexMappingType.Linear, true);
            time.IndexMapping.LinearDelta = BKTimeSpan.FromSeconds(0.5);
            table.AddSequence<float>(FunctionType.ScalarValue, "Left");
            table.AddSequence<short>(FunctionType.ScalarValue, "Right");
            // The description is saved before any data buffers are created or written, the same
            // order every writing test here follows.
            storage.Save(false);
            table.CreateDataBuffers(3, true);
            for (int i = 0; i < 3; i++)
            {
                // Fills three rows, giving Left 0, 1.5 and 3 and Right 0, -1 and -2, the values
                // the read test expects.
                table.Sequences[1].Data[i, 0] = 1.5f * i;
                table.Sequences[2].Data[i, 0] = (short)(-i);
            }
            table.Write(0, 3, 0);
        }
        return path;
    }

    [Test]
    public void StorageWithTwoChannelsAndMetadataIsReadBack()
    {
        using var read = Storage.Open(WriteTwoChannelStorage(), StreamMode.RandomRead, true);
        Assert.That(read.TestName, Is.EqualTo("Room 12"));
        Assert.That(read.Domaindata.First(m => m.Name == "Operator").Value, Is.EqualTo("Ann"));
        var t = read.FirstClockSource.Tables.First();
        // Three rows were written, so the table length must be 3.
        Assert.That(t.Length, Is.EqualTo(3));
        Assert.That(t.StartTime.DateTime, Is.EqualTo(Start));
        var left = (Sequence<float>)t.Sequences.First(s => s.Name == "Left");
        var right = (Sequence<short>)t.Sequences.First(s => s.Name == "Right");
        // Sequences are found by name and cast to their element type. Column 0 holds the scalar
        // values.
        Assert.That(left.Data.GetColumn(0).ToArray(), Is.EqualTo(new[] { 0f, 1.5f, 3f }));
        Assert.That(right.Data.GetColumn(0).ToArray(), Is.EqualTo(new short[] { 0, -1, -2 }));
        // The time step is not stored as samples, so it is checked through the primary sequence's
        // index mapping.
        Assert.That(((Sequence<BKTimeSpan>)t.PrimarySequence).IndexMapping.LinearDelta, Is.EqualTo(BKTimeSpan.FromSeconds(0.5)));
    }

    [Test]
    public void TableWithoutClockSourceGivesItsXml()
    {
        // A table created with Guid.Empty and no clock source must still produce its XML.
        // BKTimeSpan(5) must appear as Ticks "5".
        var table = new Table(Guid.Empty) { StartTime = new StartTime(Start, new BKTimeSpan(5)) };
        Assert.That(table.Xml.Element("StartTime").Element("Ticks").Value, Is.EqualTo("5"));
    }

    /// <summary>
    /// Each case breaks the description in one way: the attribute name, the start of the version
    /// value, or the element name. Every case must be refused with PeltavelFormatException.
    /// </summary>
    [TestCase("<Storage Version=", "<Storage Versiom=")]
    [TestCase("<Storage Version=\"", "<Storage Version=\"9")]
    [TestCase("<Storage ", "<Storagf ")]
    public void StorageWithBrokenDescriptionIsRefused(string text, string broken)
    {
        string path = WriteTwoChannelStorage();
        // Replace changes every occurrence of the text in the file, not only the first.
        File.WriteAllText(path, File.ReadAllText(path).Replace(text, broken));
        Assert.Throws<PeltavelFormatException>(() => Storage.Open(path, StreamMode.RandomRead, true));
    }

    [Test]
    public void ImplicitSequenceStoresWrittenValuesAsDeviations()
    {
        string path = Path.Combine(m_dir, "i.pltv");
        using (var storage = Storage.Create(path, StreamMode.SequentialWrite))
        {
            var table = storage.AddClockSource().AddTable();
            // A Constant mapping stores only the points where the value changes, so the file holds
            // deviations rather than one value per index.
            var state = table.AddSequence<int>(FunctionType.ScalarValue, "State", IndexMappingType.Constant, true);
            storage.Save(false);
            state.Index = 2;
            state.WriteValue(7);
            state.Index = 5;
            state.WriteValue(9);
        }
        using var read = Storage.Open(path);
        var s = (Sequence<int>)read.Sequences.Single();
        // Reading between deviations gives the last value written: index 1 comes before the first
        // write and gives 0, index 4 still gives the 7 written at 2, and index 5 gives 9.
        Assert.That((s.ReadValue(1), s.ReadValue(4), s.ReadValue(5)), Is.EqualTo((0, 7, 9)));
        s.Index = 0;
        var indices = new List<long>();
        // Index is reset to 0 so that ReadDeviation walks every deviation in order until it
        // returns null.
        for (var d = s.ReadDeviation(); d != null; d = s.ReadDeviation())
            indices.Add(d.Index);
        Assert.That(indices, Is.EqualTo(new[] { 0L, 2L, 5L })); // a version 1 file starts with a default record
        // With deviations at 0, 2 and 5, the first one found past index 3 is the one at 5.
        Assert.That(s.ReadDeviation(3)?.Index, Is.EqualTo(5L));
    }
    [Test]
    public void MarkerRecordsAreSavedInAnArchiveAndReadBack()
    {
        string path = Path.Combine(m_dir, "t.pltv");
        using (var storage = new Storage(path, StreamMode.RandomWrite))
        {
            var table = storage.AddClockSource().AddTable();
            table.AddSequence<BKTimeSpan>(FunctionType.LinearIndex, "Time", IndexMappingType.Linear, true);
            // An Explicit mapping on a marker sequence, written after Save(true) in RandomWrite
            // mode.
            var marker = table.AddSequence<MarkerValueRecordBoolean>(FunctionType.GenericAnnotationIndexed, "M", IndexMappingType.Explicit);
            storage.Save(true);
            marker.Index = 3;
            marker.WriteValue(new MarkerValueRecordBoolean(true, "train"));
        }
        using var read = Storage.Open(path);
        var m = (Sequence<MarkerValueRecordBoolean>)read.Sequences.Single(s => s.Name == "M");
        // A single marker written at index 3 must give the table a length of 4.
        Assert.That((((MarkerValueRecordBoolean)m.ReadValue(3)).AnnotationText, read.Tables.Single().Length), Is.EqualTo(("train", 4L)));
    }

    [Test]
    public void CalibrationDateIsWrittenWithGregorianYearOnAThaiMachine()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // th-TH uses the Thai Buddhist calendar by default, so formatting that depends on the
        // culture would write a different year. The finally block restores the previous culture
        // even when the assertion fails.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
        try
        {
            using var storage = Storage.Create(Path.Combine(m_dir, "c.pltv"), StreamMode.RandomWrite);
            storage.AddMeasurementChain().AddSignal("Mic").Calibration = new Calibration { DateTime = new DateTime(2024, 5, 1, 10, 0, 0) };
            // The expected text uses a Gregorian year, a "T" separator and three-digit
            // milliseconds.
            Assert.That(storage.MeasurementChain.Descendants("CalibrationDateTime").Single().Value, Is.EqualTo("2024-05-01T10:00:00.000"));
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
    }

    [Test]
    public void SequenceNotWrittenInNewTailBlockAfterFlushedShortBlockReadsZero()
    {
        string path = Path.Combine(m_dir, "e.pltv");
        using (var storage = Storage.Create(path, StreamMode.RandomWrite))
        {
            var table = storage.AddClockSource().AddTable();
            table.AddSequence<BKTimeSpan>(FunctionType.LinearIndex, "Time", IndexMappingType.Linear, true);
            var left = table.AddSequence<float>(FunctionType.ScalarValue, "Left");
            var right = table.AddSequence<short>(FunctionType.ScalarValue, "Right");
            storage.Save(false);
            // Right gets three values at index 0. The flush then closes this short block before
            // Left writes far ahead.
            right.WriteDirect(new short[] { 5, -1, -2 }, 0, 3, 0);
            storage.Flush();
            left.WriteDirect(new[] { 7f }, 0, 1, 6000); // a later block than the short first one
        }
        using var read = Storage.Open(path, StreamMode.RandomRead, true);
        var r = ((Sequence<short>)read.Sequences.Single(s => s.Name == "Right")).Data.GetColumn(0).ToArray();
        // Left's write at index 6000 makes the table 6001 long. Right must read its three values
        // followed by zeros up to that length.
        Assert.That((r.Length, r.Skip(3).All(v => v == 0)), Is.EqualTo((6001, true)));
    }

    [Test]
    public void WriteReachingPastMaximumLengthIsRefused()
    {
        using var storage = Storage.Create(Path.Combine(m_dir, "x.pltv"), StreamMode.RandomWrite);
        var table = storage.AddClockSource().AddTable();
        table.AddSequence<float>(FunctionType.ScalarValue, "Level");
        storage.Save(false);
        // Five rows are buffered but MaximumLength is then set to 3, so a write of those rows must
        // throw PeltavelStructureException.
        table.CreateDataBuffers(5, true);
        table.MaximumLength = 3;
        Assert.Throws<PeltavelStructureException>(() => table.Write(0, 5, 1));
    }

    [Test]
    public void CopyTowardLowerPositionMovesEveryByteOfALongBlock()
    {
        // Taken modulo 251, the pattern does not repeat every 100000 bytes (100000 mod 251 is
        // 102), so matching halves can only come from a real copy. A MemoryStream built on an
        // array writes into that same array.
        var bytes = Enumerable.Range(0, 200000).Select(i => (byte)(i % 251)).ToArray();
        var part = new FilePart(new MemoryStream(bytes));
        Assert.That(part.Copy(100000, 0, 100000), Is.True);
        // After the copy, the first 100000 bytes must equal the untouched second half.
        Assert.That(bytes.Take(100000), Is.EqualTo(bytes.Skip(100000)));
    }

    [Test]
    public void TransducerValueWithoutUnitIsSavedAndReadBack()
    {
        string path = Path.Combine(m_dir, "u.pltv");
        using (var storage = Storage.Create(path, StreamMode.SequentialWrite))
        {
            storage.AddClockSource().AddTable().AddSequence<float>(FunctionType.ScalarValue, "Level");
            // TransducerFamily.Undefined sets no unit. The test checks that the sensitivity is
            // still saved and read back.
            storage.AddMeasurementChain().AddSignal("Mic").Transducer = new Transducer(TransducerFamily.Undefined) { NominalSensitivity = 0.05 };
            storage.Save(false);
        }
        using var read = Storage.Open(path);
        Assert.That(read.GetMeasurementChain().Signals.Single().Transducer.NominalSensitivity, Is.EqualTo(0.05));
    }

    [Test]
    public void SignalFindsTheChannelItIsConnectedTo()
    {
        using var storage = new Storage(Path.Combine(m_dir, "c.pltv"), StreamMode.SequentialWrite);
        var chain = storage.AddMeasurementChain();
        var channel = chain.AddFrame("F").AddModule("M").AddChannel(ChannelType.Input, "Input 1", "1");
        var signal = chain.AddSignal("Mic");
        signal.ConnectToChannel(channel);
        // Is.SameAs checks reference identity: ConnectedChannel must return the same channel
        // object that was passed to ConnectToChannel.
        Assert.That(signal.ConnectedChannel, Is.SameAs(channel));
    }
}
