/*
 * Checks that CalculationMarkerStore keeps a calculation's own copy of a measurement's markers.
 * Later edits on the measurement do not reach that copy. Deleting the calculation's folder removes
 * the copy.
 */
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services.Measuring;
using NUnit.Framework;

namespace DORRIBEX.Shared.Core.Tests;

// A calculation saved from an analysis keeps its own copy of the measurements' markers
// (Calculations/<ID>/<measurement> beside the project file) until the calculation is deleted.
public class AnalysisCalculationTests
{
    [SetUp] public void SetUp() => Core.Wire();
    [TearDown] public void TearDown() => Core.Unwire();

    [Test]
    public void SavedCalculationKeepsItsMarkersUntilDeleted()
    {
        // SettingsFile gives the project file's path, beside which the calculation folder is
        // written.
        var project = new Project(Core.Files) { Name = "Calc", Active = true, SettingsFile = Path.Combine(Core.Root, "Calc", "Calc.enp") };
        var m = Core.AddMeasurement(project);
        var (start, end) = (Core.Start.AddSeconds(1), Core.Start.AddSeconds(3));
        m.Markers.Add(new Marker { Name = "Train", MarkerType = BKMarkerType.Sum, StartDateTimeOffset = start, StartDateTimeOffsetHighRes = start, EndDateTimeOffset = end, EndDateTimeOffsetHighRes = end });
        // The calculation finds its measurement through this guid.
        var calc = new Calculation { Number = 1, MeasurementGuids = [CalculationMarkerStore.GetMeasurementGuid(m)] };
        CalculationMarkerStore.CloneFromMeasurements(project, calc);

        m.Markers.RemoveAll(x => x.Name == "Train"); // edited on the measurement afterwards
        // Loading puts the stored "Train" back into m.Markers with its end time intact.
        Assert.That(CalculationMarkerStore.TryLoadMarkers(project, calc, m), Is.True);
        Assert.That(m.Markers.Single(x => x.Name == "Train").EndTime, Is.EqualTo(end.DateTime));

        CalculationMarkerStore.DeleteCalculationFolder(project, calc);
        // After the folder is deleted, nothing is left to load.
        Assert.That(CalculationMarkerStore.TryLoadMarkers(project, calc, m), Is.False);
    }
}
