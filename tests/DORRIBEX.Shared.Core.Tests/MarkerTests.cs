/*
 * Tests the environmental noise app's markers: adding, merging, retyping and deleting them,
 * summing levels per marker type with residual correction, removing a profile plot series, and the
 * line colours of the minimum levels. SetUp takes a container from Core.Wire, registers one
 * EnvProjectService under both project service interfaces, and lazily registers the dialog,
 * import, marker and plot services. TearDown calls Core.Unwire after every test. Tests resolve the
 * marker service from the container and cast it to MarkerService to call its class members.
 */
using Cheesebaron.MvxPlugins.DeviceInfo;
using Cheesebaron.MvxPlugins.Settings;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using MvvmCross;
using MvvmCross.Localization;
using NUnit.Framework;
using PRIROLOR.Platform.Data;

namespace DORRIBEX.Shared.Core.Tests;

/// <summary>Markers on a measurement in the environmental noise app (its MarkerService and MarkerCalculation).</summary>
public class MarkerTests
{
    [SetUp]
    public void SetUp()
    {
        var ioc = Core.Wire();
        var projects = new EnvProjectService(Core.Files, ioc.Resolve<IMvxTextProvider>(), ioc.Resolve<ISettings>(), ioc.Resolve<IDeviceInfo>());
        // One instance is registered under both interfaces, so IProjectService.CurrentProject in
        // the tests is the same project the environmental noise service works on.
        ioc.RegisterSingleton<IProjectService>(projects);
        ioc.RegisterSingleton<IEnvProjectService>(projects);
        // Lazy registrations are constructed on first Resolve, so their constructors find the
        // project services registered above.
        ioc.LazyConstructAndRegisterSingleton<IVisibleParametersService, VisibleParametersService>();
        ioc.LazyConstructAndRegisterSingleton<IOpenMeasurementDialogService, OpenMeasurementDialogService>();
        ioc.LazyConstructAndRegisterSingleton<IEnvImportService, EnvImportService>();
        ioc.LazyConstructAndRegisterSingleton<IMarkerService, MarkerService>();
        ioc.LazyConstructAndRegisterSingleton<IPlotService, PlotService>();
    }

    [TearDown] public void TearDown() => Core.Unwire();

    [Test]
    public void Markers_AddedMergedEditedDeleted_AndCalculated()
    {
        // CurrentProject is cast to Project because Core.AddMeasurement and the marker calls take
        // the concrete class.
        var project = (Project)Mvx.IoCProvider.Resolve<IProjectService>().CurrentProject;
        var measurement = Core.AddMeasurement(project);
        var service = (MarkerService)Mvx.IoCProvider.Resolve<IMarkerService>();
        service.AddMarkerType("Train");
        var start = Core.Start;
        measurement.EndDateTimeOffset = start.AddSeconds(10); // the test total file has no stop time
        // Two markers of one type that overlap become one.
        service.AddMarkerToMeasurement(measurement, new Marker { Name = "Train", StartDateTimeOffset = start.AddSeconds(1), EndDateTimeOffset = start.AddSeconds(3) });
        service.AddMarkerToMeasurement(measurement, new Marker { Name = "Train", StartDateTimeOffset = start.AddSeconds(2), EndDateTimeOffset = start.AddSeconds(5) });
        // Two overlapping Train markers collapse into one, so Single finds exactly one: the 1..3 s
        // and 2..5 s spans become 1..5 s.
        var train = measurement.Markers.Single(m => m.Name == "Train");
        Assert.That((train.StartTime, train.EndTime), Is.EqualTo((start.AddSeconds(1).DateTime, start.AddSeconds(5).DateTime)));

        // ChangeMarker and DeleteMarker address markers by type name, and the asserts read the
        // marker list of the measurement itself. Changing a type therefore reaches markers already
        // added to a measurement.
        service.ChangeMarker("Train", train.MarkerBrush, BKMarkerType.Exclude);
        Assert.That(measurement.Markers.Single(m => m.Name == "Train").MarkerType, Is.EqualTo(BKMarkerType.Exclude));
        // The sums are calculated after the Train marker is set to Exclude, and the call must
        // report success.
        Assert.That(MarkerCalculation.LoadAndCalculateMarkers(measurement), Is.True);

        service.DeleteMarker("Train");
        Assert.That(measurement.Markers.Where(m => m.Name == "Train"), Is.Empty);
    }

    [Test]
    public void MarkerSums_OfAMeasurementOpenedFromItsFiles_AndTheAmbientCorrectedForTheResidual()
    {
        // 5 s at 50 dB, then 5 s at 60 dB; residual correction with the limits the settings view sets (3..10 dB, at most 3 dB)
        (ResidualCorrection.CorrectionActive, ResidualCorrection.MinLevelDifference, ResidualCorrection.MaxLevelDifference, ResidualCorrection.MaxCorrection) = (true, 3, 10, 3);
        var projects = Mvx.IoCProvider.Resolve<IProjectService>();
        // Measurements.Open writes ten 1 s logged levels, so the run lasts 10 s. The residual
        // marker below covers the five 50 dB seconds and the ambient marker the five 60 dB
        // seconds.
        var measurement = Measurements.Open((Project)projects.CurrentProject, 57.40f, 50, 50, 50, 50, 50, 60, 60, 60, 60, 60);
        // The measurement is added to the selection as well as being passed to CalculateMarkerSums
        // below.
        projects.SelectedMeasurements.Add(measurement);
        var service = (MarkerService)Mvx.IoCProvider.Resolve<IMarkerService>();
        service.AddMarkerType("Residual");
        service.AddMarkerType("Ambient");
        // Passing default as the brush changes only the marker type.
        service.ChangeMarker("Residual", default, BKMarkerType.Residual);
        service.ChangeMarker("Ambient", default, BKMarkerType.Background);
        var start = Core.Start.DateTime;
        MarkerCalculation.AddMarker(service.Markers.Single(m => m.Name == "Residual"), start, start.AddSeconds(5));
        MarkerCalculation.AddMarker(service.Markers.Single(m => m.Name == "Ambient"), start.AddSeconds(5), start.AddSeconds(10));

        // Each sum is keyed by marker type, and its LAeq range function is cast to DoseAddFunction
        // to reach the correction fields.
        var sums = MarkerCalculation.CalculateMarkerSums([measurement]).ToDictionary(m => m.MarkerType, m => (DoseAddFunction)m.RangeFunctions.Single(f => f.Name == "LAeq"));
        Assert.That(sums[BKMarkerType.Total].Result(), Is.EqualTo(57.40f).Within(0.01f)); // 10 lg((10^5 + 10^6) / 2)
        Assert.That(sums[BKMarkerType.Residual].Result(), Is.EqualTo(50f));
        // Ambient less residual is 60 − 50 = 10 dB, the top of the 3..10 dB window set above, so
        // correction applies. The expected 0.458 dB stays below the 3 dB cap.
        Assert.That(sums[BKMarkerType.Background].ResidualCorrectionStatus, Is.EqualTo(ResidualCorrectionStatus.Correction));
        Assert.That(sums[BKMarkerType.Background].ResidualCorrection, Is.EqualTo(0.458f).Within(0.001f)); // -10 lg(1 - 10^-1)
        Assert.That(sums[BKMarkerType.Background].Result(), Is.EqualTo(59.54f).Within(0.01f)); // the 60 dB ambient less the correction
    }

    [Test]
    public void RemovedProfileSeriesTakesItsBandAlong()
    {
        var plot = new BKProfilePlotModel();
        plot.AddSeries("LAeq!X!_1", BKTimeSpan.FromSeconds(1), new ParameterConfiguration { Name = "LAeq" });
        // The series is removed by the same key it was added with.
        plot.RemoveSeries("LAeq!X!_1");
        Assert.That(plot.Series, Is.Empty);
        // ShowCompressedArea is switched on for the plot left empty by the removal, and this must
        // not throw.
        Assert.DoesNotThrow(() => plot.ShowCompressedArea = true);
    }

    // Profile line colours of the fast and slow minimum levels, whose names begin as the maximum's do
    [TestCase("LAFMIN", 45, 211, 45)]
    [TestCase("LASMIN", 0, 64, 64)]
    public void MinimumLevel_GetsItsOwnColour(string name, int r, int g, int b)
    {
        var colour = BKColors.GetBandColor(name, -1, 1, true);
        // Only the R, G and B channels are compared, as bytes, so alpha is not checked.
        Assert.That((colour.R, colour.G, colour.B), Is.EqualTo(((byte)r, (byte)g, (byte)b)));
    }
}
