/*
 * Tests how calculations combine, how assessments drop calculation parts and their overrides, and
 * how a measurement's licences decide whether assessments are allowed. Calculations are built bare
 * through Calc. The licence test alone wires Core, and it unwires in finally even when an
 * assertion fails.
 */
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Models.Settings;
using MvvmCross.ViewModels;
using NUnit.Framework;

namespace DORRIBEX.Shared.Core.Tests;

// Calculations combined and put into BS 4142 assessments, as the ENP calculation menus do it.
public class AnalysisAssessmentTests
{
    private static Calculation Calc(int number, CalculationType type) => new() { Number = number, CalculationType = type };

    [Test]
    public void CombinedCalculationHoldsOneCalculationOfEachKind()
    {
        var tonal = Calc(1, CalculationType.TonalityCPB);
        var impulsive = Calc(2, CalculationType.Impulsivity);
        var background = Calc(3, CalculationType.BackgroundSound);
        var tonal2 = Calc(4, CalculationType.TonalityFFT);
        var residual = Calc(5, CalculationType.ResidualCorrection);
        var all = new MvxObservableCollection<Calculation> { tonal, impulsive, background, tonal2, residual };
        // Add makes the second calculation part of the first, as the next assertion shows.
        tonal.Add(impulsive);
        tonal2.Add(residual);
        Assert.That(impulsive.IsPartOfAnotherCalculation, Is.True);
        // Tonal and background may combine, but two calculations that each hold a tonality
        // calculation may not.
        Assert.That(Calculation.AreCalculationsCompatible(tonal, background, all), Is.True);
        Assert.That(Calculation.AreCalculationsCompatible(tonal, tonal2, all), Is.False);
        Assert.That(Calculation.AreCalculationsCompatible(background, residual, all), Is.True);
    }

    [Test]
    public void RemovingACalculationFromAnAssessmentDropsOnlyItsOverrides()
    {
        var assessment = new Assessment { Number = 1, AssessmentSettings = new AssessmentSettings { Standard = AssessmentStandards.BS4142 } };
        assessment.Add(Calc(1, CalculationType.TonalityCPB));
        assessment.Add(Calc(10, CalculationType.Impulsivity));
        // Overrides are keyed by the calculation number as two digits: Calc(1) is "01", Calc(10)
        // is "10".
        assessment.SetOverride("01", "CorrTonality", "2");
        assessment.SetOverride("10", "Duration", "1:00:00");
        Assert.That(assessment.Remove("01"), Is.True);
        Assert.That(assessment.CalculationParts, Is.EqualTo(new[] { "10" }));
        Assert.That(assessment.TryGetOverride("01", "CorrTonality", out _), Is.False);
        // The duration given as "1:00:00" is read back as "01:00:00".
        Assert.That(assessment.TryGetOverride("10", "Duration", out var d) ? d : null, Is.EqualTo("01:00:00"));
    }

    // The assessment licence (BZ-7405) in the measurement's total file decides whether its calculations may go into an assessment.
    [TestCase("2099-12-31", true)]
    [TestCase("disabled", false)]
    [TestCase(null, false)]
    public void AssessmentsNeedTheAdvancedLicenceOfTheMeasurement(string expires, bool allowed)
    {
        Core.Wire();
        try
        {
            var project = new Project(Core.Files) { Name = "Assessments", Active = true };
            // BZ-7300-1 is always present. BZ-7405-1 is added only when expires is given. A future
            // date allows assessments, while "disabled" or a missing licence does not.
            var m = Core.AddMeasurement(project, s => { s.AddLicense("BZ-7300-1", "1", "2099-12-31"); if (expires != null) s.AddLicense("BZ-7405-1", "1", expires); });
            Assert.That(m.AllowAssessments, Is.EqualTo(allowed));
        }
        finally { Core.Unwire(); }
    }
}
