/*
 * Tests measurements in the building acoustics app. The tests cover opening measurements from
 * written files, selection events, a rename kept after reopening, deletion with their folders, and
 * reading a folder that has no total file. They also cover the metadata editor, position labels,
 * the profile label key, parameter sorting and weather units. SetUp wires the container for
 * BuildingAcoustic, registers one BaProjectService under both project service interfaces and keeps
 * its current project. Reopen loads a fresh Project from that project's settings file, so its
 * asserts see only what was written to disk.
 */
using Cheesebaron.MvxPlugins.DeviceInfo;
using Cheesebaron.MvxPlugins.Settings;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Comparers;
using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.ViewModels;
using MvvmCross;
using MvvmCross.Localization;
using NUnit.Framework;
using PRIROLOR.Platform.Data.Peltavel;
using System.Xml.Linq;

namespace DORRIBEX.Shared.Core.Tests;

public class MeasurementListTests
{
    /// <summary>
    /// The project service built in SetUp, used for selection, deletion and the metadata editors.
    /// </summary>
    private BaProjectService _service;
    /// <summary>
    /// The service's current project at SetUp, into which measurements are opened.
    /// </summary>
    private Project _project;

    [SetUp]
    public void SetUp()
    {
        var ioc = Core.Wire(BkApplication.BuildingAcoustic);
        _service = new BaProjectService(Core.Files, ioc.Resolve<IMvxTextProvider>(), ioc.Resolve<ISettings>(), ioc.Resolve<IDeviceInfo>());
        ioc.RegisterSingleton<Services.IProjectService>(_service);
        ioc.RegisterSingleton<IBaProjectService>(_service);
        _project = (Project)_service.CurrentProject;
    }

    [TearDown] public void TearDown() => Core.Unwire();

    /// <summary>
    /// A new Project on the same settings file is marked active and loaded. It reflects the saved
    /// state, not the in-memory one of _project.
    /// </summary>
    private Project Reopen()
    {
        var project = new Project(Core.Files, _project.SettingsFile) { Active = true };
        project.Load();
        return project;
    }

    [Test]
    public void MeasurementList_OpenSelectRenameAndDeleteWithItsFiles()
    {
        // Measurements.Write stores each level as Math.Round(level * 100) in a short, for example
        // 62.29 as 6229. Levels with two decimals are therefore compared exactly.
        var measurement = Measurements.Open(_project, 62.29f, 50, 59, 68);
        Assert.That((measurement.UnexpectedException, measurement.BroadbandBufferTotal.Single().Value, measurement.BroadbandBuffer.Single().Value),
            Is.EqualTo(((Exception)null, 62.29f, new[] { 50f, 59f, 68f })));
        var selectionChanges = 0;
        // Counts SelectedMeasurementsChanged events; a single Add must raise exactly one.
        _service.SelectedMeasurementsChanged += (_, _) => selectionChanges++;
        _service.SelectedMeasurements.Add(measurement);
        Assert.That(selectionChanges, Is.EqualTo(1));

        measurement.MeasurementName = "Facade";
        // The rename only survives Reopen after SaveMetaData has written it.
        _project.SaveMetaData();
        Assert.That(Reopen().Measurements.Single().MeasurementName, Is.EqualTo("Facade"));

        // The metadata entry is built from the measurement's start time and serial number and is
        // then passed to the removal.
        _project.MeasurementsMetadata.Add(new MeasurementMetadata { CreationTime = measurement.StartDateTimeOffset.DateTime, SerialNo = measurement.SerialNumber, TopNodePath = "" });
        _service.RemoveMeasurementFromProjectAndDeleteFiles(_project.MeasurementsMetadata.Last(), _project);
        // The removal must delete the measurement folder, empty the project's measurement list and
        // drop the measurement from the selection.
        Assert.That((Directory.Exists(measurement.MeasurementFolder), _project.Measurements.Count, _service.SelectedMeasurements.Count), Is.EqualTo((false, 0, 0)));
    }

    [Test]
    public void MeasurementWhoseFolderIsGone_IsNotListedWhenTheProjectOpens()
    {
        var measurement = Core.AddMeasurement(_project);
        _project.SaveMetaData();
        // The metadata is saved while the folder still exists, so the reopened project holds an
        // entry whose folder is gone.
        Directory.Delete(measurement.MeasurementFolder, true);

        Assert.That(Reopen().Measurements, Is.Empty);
    }

    // A measurement folder without a total file, read on a machine east of UTC: nothing is read and nothing fails
    [Test]
    public void MeasurementWithoutTotalFile_ReadsNothingEastOfUtc()
    {
        var folder = Core.Files.GetUniqueMeasurementFolder(_project, Guid.NewGuid());
        // The folder holds only an empty MeasurementFiles directory, with no total file in it.
        Directory.CreateDirectory(Path.Combine(folder, "MeasurementFiles"));
        var measurement = new Measurement(_project, folder, false);
        var zone = Environment.GetEnvironmentVariable("TZ");
        // TZ is set to a zone east of UTC. ClearCachedData makes TimeZoneInfo read the local zone
        // again.
        Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
        TimeZoneInfo.ClearCachedData();
        try { Assert.That(new PELTAVELStorageService().OpenTotalPeltavelFile(measurement, true).values, Is.Null); }
        finally { Environment.SetEnvironmentVariable("TZ", zone); TimeZoneInfo.ClearCachedData(); }
    }

    // A total file whose module element carries no Type attribute
    [Test]
    public void MeasurementWhoseModuleHasNoType_OpensWithoutError()
    {
        // Measurements.Write gives the Module a Type of 2255. This chain carries the same serial
        // and software attributes but no Type.
        var measurement = Core.AddMeasurement(_project, s => s.MeasurementChain = new XElement("Configuration", new XElement("Frame", new XElement("Module",
            new XAttribute("SerialNumber", "100001"), new XAttribute("SoftwareType", "BZ7300"), new XAttribute("SoftwareVersion", "4.7")))));
        Assert.That(measurement.UnexpectedException, Is.Null);
    }

    // The metadata editor of an imported measurement that has no logged spectra (as 011's MetadataEditorViewModelWpf prepares it)
    [Test]
    public void MeasurementWithoutSpectra_OpensInTheMetadataEditor()
    {
        _project.AppSetup = new ProjectAppSetup(_project, new ProjectAppSetup()); // a default setup with its measurement plan
        var measurement = Measurements.Open(_project, 62.29f, 50, 59, 68);
        // The editor gets the text provider and the project service; its third argument is null.
        var editor = new MetadataEditorViewModel(Mvx.IoCProvider.Resolve<IMvxTextProvider>(), _service, null);
        editor.Prepare([measurement]);
        // For a measurement without spectra the editor expects a bandwidth of 0 and a level of
        // float.MinValue.
        Assert.That((editor.Measurement, editor.BandWidth, editor.Level), Is.EqualTo((measurement, 0, float.MinValue)));
    }

    // A facade measurement has no source room: its partition is found again on each consistency check
    [Test]
    public void FacadeMeasurement_GetsOnePartitionHoweverOftenItIsChecked()
    {
        _project.AppSetup = new ProjectAppSetup(_project, new ProjectAppSetup());
        var room = new Room { RoomID = 1, Name = "Bedroom" };
        _project.Rooms.Add(room);
        var measurement = Measurements.Open(_project, 62.29f, 50, 59, 68);
        var editor = new MetadataEditorViewModel(Mvx.IoCProvider.Resolve<IMvxTextProvider>(), _service, null);
        editor.Prepare([measurement]);
        (measurement.TestType, measurement.SourceRoom, measurement.ReceiverRoom) = (BACalculation.SuppTask.Facade, null, room);
        // The check is called twice on the unchanged facade measurement; the count below shows the
        // second call adds no partition.
        editor.CheckForConsistency();
        editor.CheckForConsistency();
        Assert.That(_project.Partitions.Count(p => p.TestType == BACalculation.SuppTask.Facade), Is.EqualTo(1));
    }

    // A facade measurement without a receiver room changed to an airborne test: it gets a source room
    [Test]
    public void MeasurementWithoutRoomsChangedToAirborne_GetsASourceRoom()
    {
        _project.AppSetup = new ProjectAppSetup(_project, new ProjectAppSetup());
        _project.Rooms.Add(new Room { RoomID = 1, Name = "Hall" });
        var measurement = Measurements.Open(_project, 62.29f, 50, 59, 68);
        var editor = new MetadataEditorViewModel(Mvx.IoCProvider.Resolve<IMvxTextProvider>(), _service, null);
        editor.Prepare([measurement]);
        (measurement.TestType, measurement.SourceRoom, measurement.ReceiverRoom) = (BACalculation.SuppTask.Facade, null, null);
        // The test type row is found by its value type, the SuppTask enum.
        var testType = editor.TextValues.First(t => t.ValueType == typeof(BACalculation.SuppTask));
        // Values is indexed by the enum's integer value, so this relies on the row listing its
        // values in enum order.
        testType.SetValue(testType.Values[(int)BACalculation.SuppTask.Airborne]);
        Assert.That((measurement.TestType, measurement.SourceRoom != null), Is.EqualTo((BACalculation.SuppTask.Airborne, true)));
    }

    // A position label with its completion mark while every planned L2 step is still to be measured
    [Test]
    public void PlannedPositionNotYetMeasured_IsNotMarked()
    {
        _project.AppSetup = new ProjectAppSetup(_project, new ProjectAppSetup());
        _project.CurrentFunction = BACalculation.SuppFunc.L2;
        Assert.That(PositionHelper.PositionText(_project, BACalculation.SuppFunc.L2, 1, 1, addAsterix: true), Does.Not.EndWith("*"));
    }

    // The profile's label of a measurement is found again on a click by the serial, start time and name in its key
    [Test]
    public void MeasurementLabelKey_OfANameWithUnderscores_GivesTheMeasurementBack()
    {
        var start = new DateTime(2024, 5, 1, 10, 0, 0);
        // The name contains underscores, and decomposing the key must still return serial, name
        // and start time unchanged.
        Assert.That(OxyPlotExtensions.ComposeMeasurementLabelKey("100001", "Hall_2_a", start).DecomposeMeasurementLabelKey(), Is.EqualTo(("100001", "Hall_2_a", start)));
    }

    // Parameter lists are sorted for display with this comparer: two THD entries or two "AllParameters" entries must compare opposite ways
    [TestCase(FunctionType.RealTimeTHD, "THD LAIeq")]
    [TestCase(FunctionType.RealTimeTHD, "THD SPL")]
    [TestCase(FunctionType.RealTimeNoctaveFrequencyLevel, "AllParameters")]
    public void SpectrumSorting_TwoEntriesOfOneKindCompareOppositeWays(FunctionType type, string name)
    {
        var comparer = new SpectrumSortingComparer();
        var a = (type, AcousticalWeightingType.A, name, "");
        var b = (type, AcousticalWeightingType.C, name, "");
        // a and b differ only in weighting, A against C. The comparer must give −1 one way, +1 the
        // other and 0 against itself, or a sort of these entries has no consistent order.
        Assert.That((comparer.Compare(a, b), comparer.Compare(b, a), comparer.Compare(a, a)), Is.EqualTo((-1, 1, 0)));
    }

    // A measurement's weather total in the instrument's imperial units, as BroadbandTableViewModel converts and labels it
    [TestCase("Pressure", 1013f, 14.69f, "psi")] // hPa
    [TestCase("Rainfall", 25.4f, 1f, "in")] // mm
    public void WeatherTotal_ShowsInImperialUnits(string name, float value, float shown, string unit)
    {
        // The only WeatherUnit given maps this parameter to Imperial, so the unit picked is the
        // imperial one.
        var imperial = name.GetUnitFrom([new WeatherUnit(name, "Imperial", [])], ParameterUnit.None);
        // Values are converted from the parameter's own unit to imperial. For example, 1013 hPa
        // divided by about 68.95 hPa per psi gives 14.69 psi, and 25.4 mm is 1 in.
        Assert.That(value.GetWeatherValue(name, new UnitModel(name.GetUnit()), imperial), Is.EqualTo(shown).Within(0.01f));
        Assert.That(imperial.ToUnitString(), Is.EqualTo(unit));
    }
}
