/*
 * Checks byte round trips of structs, including the three-byte Int24 and its range, and the XML
 * round trip of a Unit.
 */
using System.Xml.Linq;
using NUnit.Framework;
using PRIROLOR.Platform.Data.Peltavel;

namespace PRIROLOR.Platform.Data.Tests;

public class ValueTests
{
    [Test]
    public void StructsRoundTripThroughBytes()
    {
        var data = new[] { new Int24(-1), new Int24(8388607) };
        byte[] bytes = data.ToByteArray();
        // Each Int24 takes three little-endian bytes: −1 is FF FF FF, and 8388607 (2²³ − 1, the
        // largest value) is FF FF 7F.
        Assert.That(bytes, Is.EqualTo(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x7F }));
        Assert.That(bytes.ToStructArray<Int24>().Select(v => (int)v), Is.EqualTo(new[] { -1, 8388607 }));
        Assert.That(BitConverter.GetBytes(2.5).ToStruct<double>(), Is.EqualTo(2.5));
        // A byte count that does not match the struct size is rejected: 3 bytes for one int, and 7
        // bytes for an int array.
        Assert.Throws<ArgumentException>(() => new byte[3].ToStruct<int>());
        Assert.Throws<ArgumentException>(() => new byte[7].ToStructArray<int>());
        Assert.Throws<ArgumentOutOfRangeException>(() => new Int24(8388608));
    }

    [Test]
    public void UnitRoundTripsThroughXml()
    {
        var unit = new Unit(new UnitPart("m", "Length"), new UnitPart("s", "Time", -2));
        var back = Unit.Create(unit.Xml);
        // After the round trip, the part with exponent −2 is no longer in Parts and comes back as
        // Reference.
        Assert.That(back.Parts.Select(p => (p.Text, p.Exponent)), Is.EqualTo(new[] { ("m", 1.0) }));
        Assert.That((back.Reference.Text, back.Reference.Exponent), Is.EqualTo(("s", -2.0)));
        Assert.Throws<ArgumentException>(() => Unit.Create(new XElement("Unit", new XElement("Odd"))));
    }
}
