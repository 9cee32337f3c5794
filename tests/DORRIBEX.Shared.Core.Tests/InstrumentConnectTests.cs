/*
 * Tests adding, listing and removing static instrument addresses, the licence, password and
 * firmware checks of the master WebXiServiceClient's connect, and the SPC live plots while an
 * instrument connects. Each test gets its container from Instrument.Wire and often starts an
 * instrument on the local host with Instrument.Start. It then drives view models or
 * Instrument.ConnectAsync and checks the resulting ConnectionStatus, stored settings or plot
 * parameters. TearDown disconnects the master before disposing that instrument and deleting the
 * data folder through Core.Unwire.
 */
using System.Reflection;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.ViewModels;
using Cheesebaron.MvxPlugins.Settings;
using Microsoft.Maui.Storage;
using MvvmCross;
using NUnit.Framework;
using WebXiInstrumentStandIn;

namespace DORRIBEX.Shared.Core.Tests;

/// <summary>Adding an instrument by address, and the gate of WebXiServiceClient.ConnectAsync.</summary>
public class InstrumentConnectTests
{
    /// <summary>
    /// Set only by tests that start an instrument; TearDown disposes it through ?. so tests without
    /// one still clean up.
    /// </summary>
    private WebXiInstrument _instrument;
    /// <summary>
    /// Resolved on each use, so it always follows the container that SetUp wires for the current
    /// test.
    /// </summary>
    private WebXiServiceClient Master => Mvx.IoCProvider.Resolve<IMultiWebXiService>().Master;

    [SetUp] public void SetUp() => Instrument.Wire();

    [TearDown]
    public async Task TearDown()
    {
        // The finally makes sure the instrument is disposed and the folder deleted even when
        // disconnecting throws.
        try { await Master.DisconnectAsync(); }
        finally { _instrument?.Dispose(); Core.Unwire(); }
    }

    [Test]
    public void StaticAddress_IsStoredListedAndRemoved_RefusedAddressesAreNot()
    {
        var instruments = Mvx.IoCProvider.IoCConstruct<SelectInstrumentViewModel>();
        var add = Mvx.IoCProvider.IoCConstruct<AddStaticIpViewModel>();
        var refused = 0;
        // Counts each time the view model asks to show its invalid-address message; the four
        // addresses below (blank, all-zero host, with a scheme, with a space) give four refusals,
        // and none of them reaches the stored list.
        add.InvalidUriInteraction.Requested += (_, _) => refused++;
        foreach (var address in new[] { " ", "0.0.0.0", "https://1.1.1.1", "a b" })
        {
            add.HostOrIp = address;
            add.AddCommand.Execute();
        }
        add.HostOrIp = "127.0.0.1";
        add.AddCommand.Execute();

        Assert.That(refused, Is.EqualTo(4));
        string Stored() => Mvx.IoCProvider.Resolve<ISettings>().GetValue<string>("__static_dorribex_devices", null);
        Assert.That(Stored().ToDorribexDeviceInfo().Single().Address, Is.EqualTo(new Uri("https://127.0.0.1/")));
        var listed = instruments.Instruments.Single();
        Assert.That((listed.IsStatic, listed.NickName), Is.EqualTo((true, "127.0.0.1")));

        instruments.DeleteStaticDeviceCommand.Execute(listed);
        Assert.That(Stored().ToDorribexDeviceInfo(), Is.Empty);
    }

    [Test]
    public async Task Connects_WithPassword_OnlyWithTheAppsLicence()
    {
        _instrument = Instrument.Start(licence: "BZ-7301 Logging");
        _instrument.Password = "pw";
        var refusedLicence = 0;
        Master.NoValidLicense += (_, _) => refusedLicence++;

        // With only the logging licence the connect fails and raises NoValidLicense once; after
        // the key list gains the BZ-7300 key the same password connects, so the licences are read
        // again on each attempt.
        Assert.That(await Instrument.ConnectAsync("pw"), Is.EqualTo(ConnectionStatus.NotConnected));
        Assert.That((refusedLicence, Master.Connected), Is.EqualTo((1, false)));

        _instrument.Set("/WebXi/Device/Licenses/Keys", new[] { "BZ-7301 Logging", "BZ-7300 Enviro" });
        Assert.That(await Instrument.ConnectAsync("pw"), Is.EqualTo(ConnectionStatus.Connected));
        Assert.That((Master.DORRIBEXDeviceInformation.SerialNumber, Master.DORRIBEXDeviceInformation.Address.Host), Is.EqualTo(("100001", "127.0.0.1")));
    }

    [Test]
    public async Task DisabledLicence_DoesNotCount()
    {
        _instrument = Instrument.Start(licence: "BZ-7300 disabled");
        // The key names the app's licence but is marked disabled, so the connect still fails.
        Assert.That(await Instrument.ConnectAsync(), Is.EqualTo(ConnectionStatus.NotConnected));
    }

    /// <summary>The desktop's prompt (NeedPassword, answered as the password dialog answers it): a wrong password asks
    /// again, cancel stops, the right one is stored under the instrument's id and connects.</summary>
    [Test]
    public void DesktopPasswordPrompt_AsksAgainUntilTheRightPasswordConnects_OrIsCancelled()
    {
        // SetDefault is not public, so reflection installs the in-memory KeyStore before the
        // password protector asks for its key.
        typeof(SecureStorage).GetMethod("SetDefault", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, [new KeyStore()]);
        _instrument = Instrument.Start();
        _instrument.Password = "pw";
        var asked = 0;
        void Select(params string[] answers) // null: the dialog is cancelled
        {
            var instruments = Mvx.IoCProvider.IoCConstruct<SelectInstrumentViewModel>();
            var queue = new Queue<string>(answers);
            // Each prompt takes the next queued answer; an empty queue gives null, which sets
            // NewPasswordSet false as a cancelled dialog does.
            instruments.NeedPassword += (_, _) => { asked++; instruments.NewPassword = queue.Count > 0 ? queue.Dequeue() : null; instruments.NewPasswordSet = instruments.NewPassword != null; };
            instruments.SelectedInstrumentChangedCommand.Execute([new DorribexInstrumentInformation { Address = new Uri("http://127.0.0.1/"), Id = "BZ7300-100001", Type = "2255", SerialNumber = "100001" }]);
        }

        Select("wrong", null);
        // The prompts come asynchronously after the command, so the count is polled for up to 10
        // s: the wrong answer asks again and the null answer cancels, leaving two prompts and no
        // connection.
        Assert.That(() => asked, Is.EqualTo(2).After(10000, 50));
        Assert.That(Master.Connected, Is.False);
        Select("pw");
        Assert.That(() => Master.Connected, Is.True.After(10000, 50));
        // The right password needs only the third prompt before the master connects.
        Assert.That(asked, Is.EqualTo(3));
    }

    /// <summary>The platform's secure storage that SecurePasswordProtector keeps its key in (none on Linux).</summary>
    private sealed class KeyStore : ISecureStorage
    {
        private readonly Dictionary<string, string> _values = new();
        public Task<string> GetAsync(string key) => Task.FromResult(_values.GetValueOrDefault(key));
        public Task SetAsync(string key, string value) { _values[key] = value; return Task.CompletedTask; }
        public bool Remove(string key) => _values.Remove(key);
        public void RemoveAll() => _values.Clear();
    }

    // The building acoustics app's SPC live plots, open while an instrument whose setup has no LZeq spectrum connects
    [Test]
    public async Task SpcPlotsOpen_InstrumentWithoutAnLZeqSpectrumConnects()
    {
        _instrument = Instrument.Start();
        var ioc = Mvx.IoCProvider;
        ioc.LazyConstructAndRegisterSingleton<Services.IPlotService, Services.PlotService>();
        var plots = new SPCCenterPlotsViewModel(ioc.Resolve<MvvmCross.Localization.IMvxTextProvider>(), ioc.Resolve<MvvmCross.Plugin.Messenger.IMvxMessenger>(), ioc.Resolve<Services.IProjectService>(), Master, null, null, null);
        Assert.That(await Instrument.ConnectAsync(), Is.EqualTo(ConnectionStatus.Connected));
        // Without an LZeq sequence on the instrument the plots list no parameter after connecting.
        Assert.That(plots.Parameters, Is.Empty);
    }

    // The SPC live plots with a band picked past the SPC bands (16 from band 11), when the selected measurements change
    [Test]
    public async Task SpcPlots_BandPastTheSpcBands_SelectedMeasurementsChange()
    {
        _instrument = Instrument.Start();
        // Adds an LZeq octave sequence to the instrument's total sequences so the plots have a
        // parameter to show.
        _instrument.Set("/WebXi/Sequences/SLM/Total/7", Newtonsoft.Json.Linq.JObject.Parse("{'Name': 'LZeq', 'DataType': 'float32', 'TableId': 1, 'FunctionType': 'OctaveLeq'}"));
        var ioc = Mvx.IoCProvider;
        ioc.LazyConstructAndRegisterSingleton<Services.IPlotService, Services.PlotService>();
        var projects = ioc.Resolve<Services.IProjectService>();
        var plots = new SPCCenterPlotsViewModel(ioc.Resolve<MvvmCross.Localization.IMvxTextProvider>(), ioc.Resolve<MvvmCross.Plugin.Messenger.IMvxMessenger>(), projects, Master, null, null, null);
        Assert.That(await Instrument.ConnectAsync(), Is.EqualTo(ConnectionStatus.Connected));
        var project = (Project)projects.CurrentProject;
        project.AppSetup = new ProjectAppSetup();
        project.Averages[new ParameterConfiguration { Name = "LZeq" }] = new CPBSpectrum { ParameterName = "LZeq", Values = new float[33], AxisDescriptor = new AxisDescriptor(AxisType.CPB10, 11, 3, 33) };
        // Index 20 lies past the 16 SPC bands counted from band 11; with the 33 zero values of the
        // stored average, the parameter shown for the new selection is NaN.
        plots.SpectrumViewModel.SelectedIndex = 20;
        projects.SelectedMeasurements.Add(Core.AddMeasurement(project));
        Assert.That(plots.Parameters.Single().Value, Is.NaN);
    }

    /// <summary>
    /// ExpectedResult makes NUnit compare the returned status: firmware 4.8 and 5.0 are refused as
    /// unknown devices, 4.6 connects.
    /// </summary>
    [TestCase("4.8", ExpectedResult = ConnectionStatus.UnknownDevice)]
    [TestCase("5.0", ExpectedResult = ConnectionStatus.UnknownDevice)]
    [TestCase("4.6", ExpectedResult = ConnectionStatus.Connected)]
    public async Task<ConnectionStatus> FirmwareNewerThanSupported_IsRefused(string firmware)
    {
        _instrument = Instrument.Start(firmware: firmware);
        return await Instrument.ConnectAsync();
    }
}
