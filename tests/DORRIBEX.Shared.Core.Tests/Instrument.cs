/*
 * Serves a WebXiInstrument that answers as a connected 2255 and wires what connecting and
 * importing resolve. Start fills the device and SLM nodes the client reads on connect, adds one
 * file and then listens; AddFile keeps a file's bytes and its node together. Wire must run before
 * ConnectAsync, which takes the master client from the container, and the instrument must be
 * started before connecting.
 */
using System.Reflection;
using System.Text;
using Acr.UserDialogs;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using MvvmCross;
using MvvmCross.IoC;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using Cheesebaron.MvxPlugins.DeviceInfo;
using Cheesebaron.MvxPlugins.Settings;
using WebXiInstrumentStandIn;

namespace DORRIBEX.Shared.Core.Tests;

/// <summary>
/// A 2255 as the core's WebXi client reads it on connect, served by WebXiInstrument. The core addresses
/// an instrument over http without a port (AppDetails.UseHttpInsteadOfHttps drops it) and opens
/// socket streams, so WebXiInstrument listens on port 80 of a loopback address.
/// </summary>
public static class Instrument
{
    public const string Slm = "/WebXi/Applications/SLM", Data = Slm + "/Data", AppData = Slm + "/AppData";

    public static WebXiInstrument Start(string licence = "BZ-7300", string firmware = "4.7", string serial = "100001", string host = "127.0.0.1")
    {
        var instrument = new WebXiInstrument();
        // Each pair becomes a node under /WebXi/Device; the Id joins the firmware type and the
        // serial, and the licence list holds only the key passed in.
        foreach (var (node, value) in new (string, object)[] { ("Time", "2024-05-01 10:00:00"), ("Id", "BZ7300-" + serial),
                     ("SerialNumber", serial), ("Type", "2255"), ("FirmwareType", "BZ7300"), ("Version/Firmware", firmware), ("Licenses/Keys", new[] { licence }), ("Issues/Reports", new Newtonsoft.Json.Linq.JObject()) })
            instrument.Set("/WebXi/Device/" + node, value);
        instrument.Set(Slm + "/State", "Activated");
        instrument.Set(Slm + "/Setup/SetupMode", 0);
        instrument.Set(Slm + "/Outputs/MeasurementCount", 0);
        instrument.Set(Data, new Newtonsoft.Json.Linq.JObject());
        AddFile(instrument, Slm + "/configuration/settings/ui.xml", "<Menu><Pages><Page><MenuEntries/></Page></Pages></Menu>");
        return instrument.Start(80, host);
    }

    public static void AddFile(WebXiInstrument instrument, string path, string content = "x")
    {
        // Files holds the UTF-8 bytes that a download returns, while the node's value gives the
        // content's length in the "File: n" form used for every file here.
        instrument.Files[path] = Encoding.UTF8.GetBytes(content);
        instrument.Set(path, "File: " + content.Length);
    }

    /// <summary>Core.Wire plus what connecting and importing resolve: project service, dialogs that answer at once, navigation.</summary>
    public static IMvxIoCProvider Wire(BkApplication app = BkApplication.Enviro)
    {
        var ioc = Core.Wire(app);
        // The app details are one singleton, so forcing http and turning off web sockets here
        // holds for every later connection in the test.
        var details = ioc.Resolve<IAppDetails>();
        (details.UseHttpInsteadOfHttps, details.WebSocketsSupported) = (true, false);
        var projects = new EnvProjectService(Core.Files, ioc.Resolve<IMvxTextProvider>(), ioc.Resolve<ISettings>(), ioc.Resolve<IDeviceInfo>());
        ioc.RegisterSingleton<IProjectService>(projects);
        ioc.RegisterSingleton<IEnvProjectService>(projects);
        // These proxies return at once, so no call made by connecting or importing waits on a
        // user.
        ioc.RegisterSingleton(Answering.Create<IBKUserDialogs>());
        ioc.RegisterSingleton(Answering.Create<IMvxNavigationService>());
        ioc.RegisterSingleton(Answering.Create<IOpenMeasurementDialogService>());
        ioc.RegisterSingleton(Answering.Create<IDiscoveryService>());
        ioc.RegisterSingleton<IAnnotationService>(new AnnotationService(ioc.Resolve<MvvmCross.Base.IMvxJsonConverter>()));
        return ioc;
    }

    /// <summary>
    /// Connects the given client, or the master when none is given, to the host's root; the master
    /// is resolved from the container.
    /// </summary>
    public static Task<ConnectionStatus> ConnectAsync(string password = null, string host = "127.0.0.1", IWebxiServiceClient client = null)
        => (client ?? Mvx.IoCProvider.Resolve<IMultiWebXiService>().Master).ConnectAsync(new Uri($"http://{host}/"), password: password);
}

/// <summary>A platform service that the core only calls: dialogs are acknowledged (OK) at once, other calls answer defaults.</summary>
public class Answering : DispatchProxy
{
    public static T Create<T>() => DispatchProxy.Create<T, Answering>();

    /// <summary>
    /// First acknowledges an alert or confirms a confirm passed as the first argument, then builds
    /// a return value from the return type alone.
    /// </summary>
    protected override object Invoke(MethodInfo method, object[] args)
    {
        (args?.FirstOrDefault() as AlertConfig)?.OnAction?.Invoke();
        (args?.FirstOrDefault() as ConfirmConfig)?.OnAction?.Invoke(true);
        var type = method.ReturnType;
        if (type == typeof(Task)) return Task.CompletedTask;
        // A Task<T> completes with null as its result; reflection passes default(T) for a
        // value-type T, so a Task<int> completes with 0.
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            return typeof(Task).GetMethod(nameof(Task.FromResult)).MakeGenericMethod(type.GetGenericArguments()).Invoke(null, [null]);
        // Value types get their default, such as false for bool; void and reference types get
        // null.
        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}
