using Cheesebaron.MvxPlugins.DeviceInfo;
using Cheesebaron.MvxPlugins.Settings;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using MvvmCross;
using MvvmCross.Localization;
using NUnit.Framework;

namespace DORRIBEX.Shared.Core.Tests;

/// <summary>Markers on a measurement in the environmental noise app (its MarkerService and MarkerCalculation).</summary>
public class MarkerTests
{
    [SetUp]
    public void SetUp()
    {
        var ioc = Core.Wire();
        var projects = new EnvProjectService(Core.Files, ioc.Resolve<IMvxTextProvider>(), ioc.Resolve<ISettings>(), ioc.Resolve<IDeviceInfo>());
        ioc.RegisterSingleton<IProjectService>(projects);
        ioc.RegisterSingleton<IEnvProjectService>(projects);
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
        var project = (Project)Mvx.IoCProvider.Resolve<IProjectService>().CurrentProject;
        var measurement = Core.AddMeasurement(project);
        var service = (MarkerService)Mvx.IoCProvider.Resolve<IMarkerService>();
        service.AddMarkerType("Train");
        var start = Core.Start;
        measurement.EndDateTimeOffset = start.AddSeconds(10); // the test total file has no stop time
        // Two markers of one type that overlap become one.
        service.AddMarkerToMeasurement(measurement, new Marker { Name = "Train", StartDateTimeOffset = start.AddSeconds(1), EndDateTimeOffset = start.AddSeconds(3) });
        service.AddMarkerToMeasurement(measurement, new Marker { Name = "Train", StartDateTimeOffset = start.AddSeconds(2), EndDateTimeOffset = start.AddSeconds(5) });
        var train = measurement.Markers.Single(m => m.Name == "Train");
        Assert.That((train.StartTime, train.EndTime), Is.EqualTo((start.AddSeconds(1).DateTime, start.AddSeconds(5).DateTime)));

        service.ChangeMarker("Train", train.MarkerBrush, BKMarkerType.Exclude);
        Assert.That(measurement.Markers.Single(m => m.Name == "Train").MarkerType, Is.EqualTo(BKMarkerType.Exclude));
        Assert.That(MarkerCalculation.LoadAndCalculateMarkers(measurement), Is.True);

        service.DeleteMarker("Train");
        Assert.That(measurement.Markers.Where(m => m.Name == "Train"), Is.Empty);
    }
}
