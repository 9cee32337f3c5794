/*
 * Sends to instruments and works with two of them: uploading and importing a building-acoustics
 * project, generating and removing diagnostic logs, and starting and copying from a second
 * instrument. Each test wires the container first, then Connect starts an instrument and connects
 * a client to it. Every started instrument is kept in a list, so teardown disconnects every client
 * in the multi service and disposes each instrument before removing the temp folder.
 */
using DORRIBEX.Shared.Core.BA.Enums;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using Cheesebaron.MvxPlugins.DeviceInfo;
using Cheesebaron.MvxPlugins.Settings;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.IoC;
using MvvmCross.Localization;
using MvvmCross.Plugin.Json;
using MvvmCross.Plugin.Messenger;
using NUnit.Framework;
using WebXiInstrumentStandIn;

namespace DORRIBEX.Shared.Core.Tests;

/// <summary>Sending to the instrument (a building-acoustics project, log generation) and working with two instruments.</summary>
public class InstrumentTransferTests
{
    /// <summary>
    /// An instrument is added before its connect is asserted, so it is disposed even when
    /// connecting fails.
    /// </summary>
    private readonly List<WebXiInstrument> _instruments = new();
    private static IMultiWebXiService Multi => Mvx.IoCProvider.Resolve<IMultiWebXiService>();

    /// <summary>
    /// Instrument.Wire must have run first; with no client given, the master connects.
    /// </summary>
    private async Task<WebXiInstrument> Connect(string serial = "100001", string host = "127.0.0.1", IWebxiServiceClient client = null)
    {
        var instrument = Instrument.Start(serial: serial, host: host);
        _instruments.Add(instrument);
        Assert.That(await Instrument.ConnectAsync(host: host, client: client), Is.EqualTo(ConnectionStatus.Connected));
        return instrument;
    }

    [TearDown]
    public async Task TearDown()
    {
        // Disconnects every client in the multi service, the second instrument's too, before the
        // instruments are disposed.
        try { foreach (var client in Multi) await client.DisconnectAsync(); }
        finally { _instruments.ForEach(i => i.Dispose()); Core.Unwire(); }
    }

    [Test]
    public async Task BuildingAcousticsProject_IsUploadedToTheInstrumentsProjectFolder()
    {
        var ioc = Instrument.Wire(BkApplication.BuildingAcoustic);
        var projects = new BaProjectService(Core.Files, ioc.Resolve<IMvxTextProvider>(), ioc.Resolve<ISettings>(), ioc.Resolve<IDeviceInfo>());
        ioc.RegisterSingleton<IProjectService>(projects);
        ioc.RegisterSingleton<IBaProjectService>(projects);
        var upload = ioc.Resolve<IBaUploadService>(); // the app's, there before the instrument connects
        var instrument = await Connect();

        // as the building-acoustics app creates a project (SelectProjectViewModel.CreateProjectAsync)
        var project = projects.CurrentProject = new Project(Core.Files) { Name = "New", AppSetup = new ProjectAppSetup(null, projects.DefaultProjectAppSetup) };
        // The project starts as New and is uploaded under the name Hall.
        await upload.UploadProject(project, "Hall", MeasurementsReuse.All);

        // Every file the upload placed under UnAttached, read as text for the checks below.
        var uploaded = instrument.Files.Where(f => f.Key.StartsWith(Instrument.AppData + "/UnAttached/", StringComparison.OrdinalIgnoreCase)).Select(f => System.Text.Encoding.UTF8.GetString(f.Value));
        // uploaded under the upload's own creation time, which the local project then gets back
        Assert.That(uploaded, Has.Some.Matches<string>(f => f.Contains($"<Value>{project.Id}</Value>") && f.Contains("<Value>Hall</Value>")));
        Assert.That(project.Name, Is.EqualTo("Hall"));
        // the project index follows through the upload queue
        for (var i = 0; i < 100 && !instrument.Files.Keys.Any(f => f.EndsWith("/ProjectIndexMapping.xml")); i++) await Task.Delay(50);
        // Waited for above for about five seconds at most; the index must name the project Hall.
        Assert.That(instrument.Files.Where(f => f.Key.EndsWith("/ProjectIndexMapping.xml")).Select(f => System.Text.Encoding.UTF8.GetString(f.Value)),
            Has.Some.Contains("<Name>Hall</Name>"));
    }

    [Test]
    public async Task BuildingAcousticsImport_AddsTheInstrumentsMeasurement()
    {
        var ioc = Instrument.Wire(BkApplication.BuildingAcoustic);
        var projects = new BaProjectService(Core.Files, ioc.Resolve<IMvxTextProvider>(), ioc.Resolve<ISettings>(), ioc.Resolve<IDeviceInfo>());
        ioc.RegisterSingleton<IProjectService>(projects);
        ioc.RegisterSingleton<IBaProjectService>(projects);
        ioc.LazyConstructAndRegisterSingleton<IPlotService, PlotService>(); // the loaded measurement computes its markers
        var instrument = await Connect();
        const string meas = Instrument.Data + "/2024_05_01/2024_05_01_10_00_00$00_10_30$03";
        // Puts the total file and its data part under a measurement node ending in 03, on the
        // instrument connected above.
        foreach (var file in Directory.GetFiles(Path.GetDirectoryName(Core.WriteTotalFile(Path.Combine(Core.Root, "slm")))))
        {
            instrument.Files[meas + "/" + Path.GetFileName(file)] = File.ReadAllBytes(file);
            instrument.Set(meas + "/" + Path.GetFileName(file), "File: " + new FileInfo(file).Length);
        }
        // The import adds to the current project, so one must exist first.
        projects.CurrentProject = new Project(Core.Files) { Name = "New", AppSetup = new ProjectAppSetup(null, projects.DefaultProjectAppSetup) };

        await ioc.Resolve<IImportService>().ReadMeasurementDataAsync(meas, false);

        Assert.That(projects.CurrentProject.Measurements.Select(m => m.MeasurementNumber), Is.EqualTo(new[] { 3 }));
    }

    [Test]
    public async Task DiagnosticLogs_AreGeneratedDownloadedAndRemoved()
    {
        Instrument.Wire();
        var instrument = await Connect();
        const string reports = "/WebXi/Device/Issues/Reports";
        // Creating logs is an action on the reports node; the handler answers it by adding one
        // report file.
        instrument.OnAction = (path, action, _) =>
        {
            if (action == "create") Instrument.AddFile(instrument, reports + "/report-1.zip", "zip bytes");
            return "";
        };
        var master = Multi.Master;

        await master.CreateLogsAsync();
        // Expects exactly the one report that the create action added.
        var names = await master.GetChildrenNamesAsync("/webxi/device/issues/reports/");
        using (var reader = new StreamReader(await master.GetFileStreamAsync("/webxi/device/issues/reports/" + names.Single())))
            Assert.That(reader.ReadToEnd(), Is.EqualTo("zip bytes"));
        // Removing logs shows as a Delete on the report file's node.
        await master.RemoveLogsAsync();

        // The client addresses these paths in lower case, so both sides are lowered before
        // comparing.
        Assert.That(instrument.ActionLog.Select(a => a.ToLowerInvariant()), Is.EqualTo(new[] { reports + ":create()", reports + "/report-1.zip:Delete()" }.Select(a => a.ToLowerInvariant())));
    }

    [Test]
    public async Task SecondInstrument_IsIdentifiedStartedWithTheMaster_ItsMeasurementCopied()
    {
        var ioc = Instrument.Wire();
        var first = await Connect();
        var second = Mvx.IoCProvider.IoCConstruct<WebXiServiceClient>();
        // Added to the multi service; the master stays the first client, as the assert below
        // checks.
        Multi.Add(second);
        // The second instrument listens on another loopback address with its own serial, and its
        // total file is put in place after connecting.
        var secondInstrument = await Connect("100002", "127.0.0.2", second);
        const string meas = Instrument.Data + "/2024_05_01/2024_05_01_10_00_00$00_10_30$03";
        secondInstrument.Files[meas + "/m.total.peltavel"] = File.ReadAllBytes(Core.WriteTotalFile(Path.Combine(Core.Root, "slm2")));
        secondInstrument.Set(meas + "/m.total.peltavel", "File: " + secondInstrument.Files[meas + "/m.total.peltavel"].Length);

        // The identification joins type and serial with a hyphen; looking it up gives back the
        // serial alone.
        Assert.That((Multi.Count, Multi.InstrumentIdentification("2255-100002")?.NoTypeSerialNumber, second.IsMaster), Is.EqualTo((2, "100002", false)));

        // One start through the measurement service reaches both instruments, each logging exactly
        // one StartPause on its SLM node; the loop waits about five seconds at most.
        ioc.Resolve<IMeasurementService>().StartMeasurement();
        for (var i = 0; i < 100 && (first.ActionLog.IsEmpty || secondInstrument.ActionLog.IsEmpty); i++) await Task.Delay(50);
        Assert.That(new[] { first, secondInstrument }.Select(i => i.ActionLog.SingleOrDefault()), Has.All.EqualTo(Instrument.Slm + ":StartPause()"));

        var folder = Directory.CreateDirectory(Path.Combine(Core.Root, "send")).FullName;
        // Import exposes the inherited copy, so the second instrument's measurement is copied into
        // a local folder directly.
        Assert.That(await Mvx.IoCProvider.IoCConstruct<Import>().CopyFrom(second, folder, meas), Is.True);
        Assert.That(Directory.GetFiles(folder, "m.total.peltavel", SearchOption.AllDirectories).Select(File.ReadAllBytes),
            Has.Some.EqualTo(secondInstrument.Files[meas + "/m.total.peltavel"]));
    }

    /// <summary>The per-instrument copy that sending a multi-instrument project does for each connected instrument.</summary>
    public class Import(IMultiWebXiService webXi, IProjectService projects, IDeviceInfo device, INASService nas, ISaveAndLoad files, IMvxTextProvider text,
        IOpenMeasurementDialogService dialog, IMvxMessenger messenger) : EnvImportService(webXi, projects, device, nas, files, text, dialog, messenger)
    {
        /// <summary>
        /// Calls the inherited CopyMeasurementDataAsync with a fresh token source that nothing
        /// cancels.
        /// </summary>
        public Task<bool> CopyFrom(IWebxiServiceClient client, string folder, string node) => CopyMeasurementDataAsync(client, folder, node, new CancellationTokenSource());
    }
}
