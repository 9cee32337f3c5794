/*
 * Exercises descriptor groups on sequence descriptions: writing only changed values to XML and
 * loading them back, collecting parse problems, converting values to and from strings, linking
 * sequences by relations, building poles, and which groups a function type attaches when a
 * description is constructed.
 */
using System.Xml.Linq;
using NUnit.Framework;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;

namespace PRIROLOR.Platform.Data.Tests;

public class DescriptorTests
{
    [Test]
    public void DescriptorGroupWritesChangedValuesAndLoadsThemBack()
    {
        var seq = new SequenceDescription(FunctionType.ScalarValue, "rpm", typeof(float));
        var tacho = (TachoDescriptorGroup)seq.AddDescriptorGroup("Tacho");
        tacho.GearingRatio = new Fraction(3, 2);
        XElement xml = tacho.GetXml("Tacho");
        // Only GearingRatio was set, so it is the only child element; unchanged values are not
        // written.
        Assert.That(xml.Elements().Select(e => e.Name.LocalName), Is.EqualTo(new[] { "GearingRatio" }));
        Assert.That(xml.Element("GearingRatio").Element("Denominator").Value, Is.EqualTo("2"));

        // A fresh description is used, so the loaded ratio can only come from the XML.
        var loaded = (TachoDescriptorGroup)new SequenceDescription(FunctionType.ScalarValue, "b", typeof(float)).AddDescriptorGroup("Tacho");
        Assert.That(loaded.Load(xml), Is.True);
        Assert.That((loaded.GearingRatio.Numerator, loaded.GearingRatio.Denominator), Is.EqualTo((3, 2)));
        Assert.That(loaded.ParsingProblemsCount, Is.EqualTo(0));
    }

    [Test]
    public void DescriptorGroupLoadRecordsProblems()
    {
        var tw = (TimeWeightingDescriptorGroup)new SequenceDescription(FunctionType.ScalarValue, "a", typeof(float)).AddDescriptorGroup("TimeWeighting");
        // Three faults at once: a non-numeric Tau, an unknown enum name, and an element the group
        // does not know.
        var xml = new XElement("TimeWeighting", new XElement("Tau", "x"), new XElement("TimeWeighting", "Nope"), new XElement("Odd", "1"));
        // Load still reports success when the input holds bad values; the faults are only
        // collected in ParsingProblems.
        Assert.That(tw.Load(xml), Is.True);
        Assert.That(tw.ParsingProblems.Select(p => p.Problem),
            Is.EquivalentTo(new[] { ParsingProblem.IllegalValue, ParsingProblem.IllegalValue, ParsingProblem.UnknownElement }));
        // The rejected enum name leaves the property at None.
        Assert.That(tw.TimeWeighting, Is.EqualTo(TimeWeightingType.None));
        // Of the cases here, only a missing element makes Load return false.
        Assert.That(tw.Load(null), Is.False);
    }

    [Test]
    public void ValuesConvertToAndFromStrings()
    {
        Assert.That(new Fraction(3, 2).ConvertToString(), Is.EqualTo("3/2"));
        var f = "5/4".ConvertToType<Fraction>();
        Assert.That((f.Numerator, f.Denominator), Is.EqualTo((5, 4)));
        // A bare integer reads as a whole number with denominator 1.
        Assert.That("7".ConvertToType<Fraction>().Denominator, Is.EqualTo(1));
        // Three parts do not form a fraction and yield the default value without an exception,
        // while a non-numeric part, as below, throws.
        Assert.That("1/2/3".ConvertToType<Fraction>(), Is.EqualTo(default(Fraction)));
        Assert.Throws<FormatException>(() => "a/2".ConvertToType<Fraction>());
        // When read from XML, a non-numeric numerator falls back to 0 instead of throwing.
        Assert.That(new XElement("F", new XElement("Numerator", "x"), new XElement("Denominator", "3")).ToFraction().Numerator, Is.EqualTo(0));
        // The type's description string must map back to the same type; an unknown name maps to
        // null.
        Assert.That(typeof(GlobalPosition).ToDescriptionString().ToDataType(), Is.EqualTo(typeof(GlobalPosition)));
        Assert.That("No.Such.Type".ToDataType(), Is.Null);
    }

    [Test]
    public void RelationsNeedOneTableCollection()
    {
        var tables = new TableCollection();
        var table = tables.AddTable();
        var a = table.AddSequence(FunctionType.ScalarValue, "a", typeof(float));
        var b = table.AddSequence(FunctionType.ScalarValue, "b", typeof(float));
        SequenceDescription.AddRelation(RelationType.CanToAuxSequence, a, b);
        // Adding the same relation again does not duplicate it: b lists a only once.
        SequenceDescription.AddRelation(RelationType.CanToAuxSequence, a, b);
        Assert.That(b.GetSourceSequences(RelationType.CanToAuxSequence), Is.EqualTo(new[] { a }));
        // A sequence may not be related to itself.
        Assert.Throws<ArgumentException>(() => SequenceDescription.AddRelation(RelationType.CanToAuxSequence, a, a));
        // This sequence belongs to no table collection, so it cannot be linked with a, which does.
        var loose = new SequenceDescription(FunctionType.ScalarValue, "c", typeof(float));
        Assert.Throws<ArgumentException>(() => SequenceDescription.AddRelation(RelationType.CanToAuxSequence, a, loose));
    }

    [Test]
    public void PoleFromDampingAndFrequency()
    {
        // With 5 % damping (ζ = 0.05) at 1 Hz, ω = 2π, and the pole is −ζω + iω√(1 − ζ²).
        var p = new Pole(5, 1, PoleCreationOption.DampingPercentAndUndampedNaturalFrequency).Complex;
        Assert.That(p.Real, Is.EqualTo(-0.05 * 2 * Math.PI).Within(1e-9));
        Assert.That(p.Imag, Is.EqualTo(2 * Math.PI * Math.Sqrt(1 - 0.0025)).Within(1e-9));
        Assert.That(new Pole(50, 0, PoleCreationOption.DampingPercentAndUndampedNaturalFrequency).Complex.Real, Is.EqualTo(-0.5));
    }

    [TestCase(FunctionType.Leq, true)]
    [TestCase(FunctionType.Custom, false)]
    public void SoundLevelMeterFunctionKindsCarryAveragingAndWeighting(FunctionType type, bool groups)
    {
        var s = new SequenceDescription(type, "x", typeof(short));
        // Leq gets both the averaging and the acoustical weighting group, Custom gets neither; the
        // vector length is 1 in both cases.
        Assert.That((s.Averaging != null, s.AcousticalWeighting != null, s.VectorLength), Is.EqualTo((groups, groups, 1)));
    }

    [TestCase(FunctionType.SQMetricProminenceRatio, false)]
    [TestCase(FunctionType.SQMetricToneToNoiseRatioSpectrum, true)]
    public void ToneRatioMetricsCarryTonalGroup(FunctionType type, bool spectrum)
    {
        var s = new SequenceDescription(type, "x", typeof(float));
        // Both tone ratio metrics carry the tonal group and neither carries the articulation index
        // group; only the spectrum variant has a data axis.
        Assert.That((s.Tonal != null, s.ArticulationIndex != null, s.DataAxis != null), Is.EqualTo((true, false, spectrum)));
    }
}
