/*
 * Checks WordExport output. SetUp builds a small airborne ISO 16283 project with one partition,
 * and each test adds results, settings or a second report before reading the written .docx back
 * with the Open XML SDK. AddUserDefinedTexts and the spectrum plot model are also called directly
 * to check single steps of the report. Core.Wire and Core.Unwire bracket every test, so no state
 * carries from one test to the next.
 */
using System.Collections;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using MvvmCross;
using MvvmCross.Localization;
using NUnit.Framework;
using OxyPlot.Annotations;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;

namespace DORRIBEX.Shared.Core.Tests;

// The building-acoustics Word report as the app makes it: the shipped template copied to the
// output, filled by WordExport.CreateReport, section files merged by WordExport.MergeDocuments.
public class ReportTests
{
    private Project _project;
    private Partition _partition;

    [SetUp]
    public void SetUp()
    {
        Core.Wire(BkApplication.BuildingAcoustic);
        // The standard and test type set here are what make the filled report name ISO 16283-1, as
        // the first test checks.
        _project = new Project(Core.Files) { AppSetup = new ProjectAppSetup { Standard = SuppStd.ISO16283 }, CurrentTestType = SuppTask.Airborne };
        // The room names are the texts the tests search for. The merge test renames the source
        // room between its two reports to tell their contents apart.
        _partition = new Partition { SourceRoom = new Room { Name = "Kitchen" }, ReceiverRoom = new Room { Name = "Bedroom" }, TestType = SuppTask.Airborne, FrequencyRange = new FrequencyRangeSetting { BandwidthDelta = 3 } };
        _project.Partitions.Add(_partition);
    }

    [TearDown]
    public void TearDown() => Core.Unwire();

    private string Report(string name = "x.docx")
    {
        var path = Path.Combine(Core.Root, name);
        // File.Copy without overwrite throws if the target exists, so each call within one test
        // needs its own file name, hence a.docx and b.docx in the merge test.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "ReportTemplates", "TemplateISO Third Octave - Svg.docx"), path);
        // The copied template is filled in place. "Lab" is passed here and is then found in the
        // report text, while the remaining arguments are the same for every test.
        WordExport.CreateReport(_project, _partition, path, Mvx.IoCProvider.Resolve<IMvxTextProvider>(), "", "", false, 1, "", "Lab", null, 0, 0, null, 0, 0, 1, 1, false, false);
        return path;
    }

    private static string Text(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        return doc.MainDocumentPart.Document.Body.InnerText;
    }

    [Test]
    public void PartitionReportFillsTheTemplateFromTheProject()
    {
        var path = Report();
        using var doc = WordprocessingDocument.Open(path, false);
        var text = doc.MainDocumentPart.Document.Body.InnerText;
        Assert.That(text, Does.Contain("Kitchen").And.Contain("Bedroom").And.Contain("Lab").And.Contain("ISO 16283-1"));
        // the placeholders' marks are gone, and so are the comments that named them
        Assert.That(text, Does.Not.Contain("[SourceRoomName]"));
        // The comments part and the comment range anchors are checked separately, so an anchor
        // left behind without its comment still fails the test.
        Assert.That(doc.MainDocumentPart.WordprocessingCommentsPart.Comments.ChildElements, Is.Empty);
        Assert.That(doc.MainDocumentPart.Document.Descendants<CommentRangeStart>(), Is.Empty);
    }

    [Test]
    public void BandValueLimitedByBackgroundNoiseIsMarked()
    {
        // third octaves from 100 Hz: band 7 is 500 Hz, band 8 is 630 Hz
        var status = new long[16];
        // Only band 7 carries the background-noise status, and band 8 next to it is checked
        // alongside it.
        status[7] = CalculationSupport.BACKGRUNACC;
        _project.Results.Add(new ParameterConfiguration { Name = "R'" }, new CPBSpectrum
        {
            ParameterName = "R'", AxisDescriptor = new AxisDescriptor(AxisType.CPB10, 20, 3, 16),
            Values = Enumerable.Range(0, 16).Select(i => 40f + i).ToArray(), Status = status
        });
        // A row's InnerText joins its cell texts with no separator. So "50047.0 B" is the 500 Hz
        // label, then 40 + 7 = 47.0, then the mark; "63048.0" is the 630 Hz label with 40 + 8 =
        // 48.0.
        var cells = WordprocessingDocument.Open(Report(), false).MainDocumentPart.Document.Descendants<TableRow>()
            .Select(r => r.InnerText).ToList();
        Assert.That(cells, Does.Contain("50047.0 B").And.Contain("63048.0"));
    }

    [Test]
    public void SpcSourcePositionsFollowTheSpcIndoorMethod()
    {
        _project.AppSetup.IndoorMethod = IndoorMethod.DiscretePoints;
        _project.AppSetup.SpcIndoorMethod = IndoorMethod.Scanning;
        _partition.TestType = SuppTask.SPC;
        var texts = new Hashtable();
        var textProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
        // With the partition switched to SPC, the positions text must take the SPC indoor method
        // (Scanning, worded "moving") and not the general DiscretePoints one.
        WordExport.AddUserDefinedTexts(_project, _partition, texts, textProvider, "", "", false, false, 1, 1, null);
        Assert.That(texts["NumberL1Positions"], Is.EqualTo(string.Format(textProvider.GetText("", "", "ReportTextNumberLsPositions"), textProvider.GetText("", "", "moving"))));
    }

    /// <summary>
    /// With keepSections true, one SectionProperties per merged file remains; with false, one is
    /// left for the whole document. In both cases it must be the body's last child.
    /// </summary>
    [TestCase(true, 2)]
    [TestCase(false, 1)]
    public void MergedReportHoldsEverySectionFile(bool keepSections, int sections)
    {
        var first = Report("a.docx");
        _partition.SourceRoom.Name = "Hall";
        var second = Report("b.docx");
        var output = Path.Combine(Core.Root, "out.docx");
        WordExport.MergeDocuments(output, [first, second], keepSections);
        using var doc = WordprocessingDocument.Open(output, false);
        var body = doc.MainDocumentPart.Document.Body;
        Assert.That(body.InnerText, Does.Contain("Kitchen").And.Contain("Hall"));
        Assert.That(body.Descendants<SectionProperties>().Count(), Is.EqualTo(sections));
        Assert.That(body.LastChild, Is.InstanceOf<SectionProperties>());
    }

    [Test]
    public void SpectrumStatusCirclesComeBackAfterTwoReportLayouts()
    {
        var plot = new BKSpectrumPlotModel();
        plot.AddSeries("R'", typeof(BKColumnSeries));
        var status = new long[16];
        status[7] = CalculationSupport.BACKGRUNACC;
        plot.AddSpectrumValues("R'", typeof(BKColumnSeries), Enumerable.Range(0, 16).Select(i => 40.0 + i).ToArray(), [], false, System.Drawing.Color.Empty, status);
        var circles = plot.Annotations.OfType<CircularAnnotation>().Count();
        // Each format is applied twice and then the other one twice, as repeated report layouts
        // would. The circle count must stay what AddSpectrumValues produced, with none lost and
        // none duplicated.
        plot.FormatSpectrum(BKSpectrumPlotModel.SpectrumFormats.ISO, _project);
        plot.FormatSpectrum(BKSpectrumPlotModel.SpectrumFormats.ISO, _project);
        plot.FormatSpectrum(BKSpectrumPlotModel.SpectrumFormats.Default, _project);
        plot.FormatSpectrum(BKSpectrumPlotModel.SpectrumFormats.Default, _project);
        Assert.That(circles, Is.GreaterThan(0));
        Assert.That(plot.Annotations.OfType<CircularAnnotation>().Count(), Is.EqualTo(circles));
    }
}
