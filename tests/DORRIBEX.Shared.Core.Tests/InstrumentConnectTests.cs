using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.ViewModels;
using Cheesebaron.MvxPlugins.Settings;
using MvvmCross;
using NUnit.Framework;
using WebXiInstrumentStandIn;

namespace DORRIBEX.Shared.Core.Tests;

/// <summary>Adding an instrument by address, and the gate of WebXiServiceClient.ConnectAsync.</summary>
public class InstrumentConnectTests
{
    private WebXiInstrument _instrument;
    private WebXiServiceClient Master => Mvx.IoCProvider.Resolve<IMultiWebXiService>().Master;

    [SetUp] public void SetUp() => Instrument.Wire();

    [TearDown]
    public async Task TearDown()
    {
        try { await Master.DisconnectAsync(); }
        finally { _instrument?.Dispose(); Core.Unwire(); }
    }

    [Test]
    public void StaticAddress_IsStoredListedAndRemoved_RefusedAddressesAreNot()
    {
        var instruments = Mvx.IoCProvider.IoCConstruct<SelectInstrumentViewModel>();
        var add = Mvx.IoCProvider.IoCConstruct<AddStaticIpViewModel>();
        var refused = 0;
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
        Assert.That(await Instrument.ConnectAsync(), Is.EqualTo(ConnectionStatus.NotConnected));
    }

    [Test]
    public async Task WrongPassword_IsUnauthorized()
    {
        _instrument = Instrument.Start();
        _instrument.Password = "pw";
        Assert.That(await Instrument.ConnectAsync("wrong"), Is.EqualTo(ConnectionStatus.Unauthorized));
        Assert.That(Master.Connected, Is.False);
    }

    [TestCase("4.8", ExpectedResult = ConnectionStatus.UnknownDevice)]
    [TestCase("5.0", ExpectedResult = ConnectionStatus.UnknownDevice)]
    [TestCase("4.6", ExpectedResult = ConnectionStatus.Connected)]
    public async Task<ConnectionStatus> FirmwareNewerThanSupported_IsRefused(string firmware)
    {
        _instrument = Instrument.Start(firmware: firmware);
        return await Instrument.ConnectAsync();
    }
}
