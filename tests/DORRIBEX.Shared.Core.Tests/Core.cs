using System.Collections.Generic;
using System.Xml.Linq;
using DORRIBEX.Shared.Core.Models;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using Cheesebaron.MvxPlugins.DeviceInfo;
using Cheesebaron.MvxPlugins.Settings;
using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.IoC;
using MvvmCross.Localization;
using MvvmCross.Plugin.Json;
using MvvmCross.Plugin.Messenger;
using Newtonsoft.Json;

namespace DORRIBEX.Shared.Core.Tests;

/// <summary>
/// The IoC wiring of the apps' Setup (InitializePrimary, InitializeLastChance) with the core's own
/// classes and the apps' device info; the app data folder is a fresh temp folder. The platform parts
/// (settings store, file base folder) are the smallest that the core's contracts need.
/// </summary>
public static class Core
{
    public static string Root { get; private set; }
    public static Files Files { get; private set; }

    public static IMvxIoCProvider Wire(BkApplication app = BkApplication.Enviro)
    {
        Root = Directory.CreateTempSubdirectory("core-").FullName;
        var ioc = Mvx.IoCProvider = new MvxIoCProvider();
        ioc.RegisterSingleton<IMvxMessenger>(new MvxMessengerHub());
        ioc.RegisterSingleton<IMvxJsonConverter>(new MvxJsonConverter());
        ioc.RegisterSingleton<ILogger>(NullLogger.Instance);
        ioc.RegisterSingleton<IMvxMainThreadAsyncDispatcher>(new Inline());
        ioc.RegisterSingleton<IAppDetails>(new AppDetails("Test", app, BkEnvironment.Office, ["BZ-7300"], ["BZ7300"], new System.Version("4.7"), new System.Version("4.7")));
        ioc.RegisterSingleton<IDeviceInfo>(new DORRIBEX.Shared.WPF.Services.DeviceInfo()); // as each app's Setup registers it
        ioc.RegisterSingleton<ISettings>(new MemorySettings());
        var text = new ResxTextProvider();
        ioc.RegisterSingleton<IMvxTextProvider>(text);
        ioc.RegisterSingleton(text);
        ioc.RegisterSingleton<ISaveAndLoad>(Files = new Files(Root));
        ioc.RegisterSingleton<IMeasurementStorageService>(new PELTAVELStorageService());
        new App<MvvmCross.ViewModels.MvxViewModel>().Initialize();
        ioc.RegisterSingleton<IProjectService>(() => new ProjectService(Files, text, ioc.Resolve<ISettings>()));
        ioc.LazyConstructAndRegisterSingleton<IMultiWebXiService, MultiWebXiService>();
        ioc.RegisterSingleton<IWebXiService>(() => ioc.Resolve<IMultiWebXiService>().Master);
        ioc.RegisterSingleton<IMeasurementService>(() => new WebXiMeasurementService(ioc.Resolve<IMultiWebXiService>()));
        return ioc;
    }

    public static void Unwire() => Directory.Delete(Root, true);

    public static readonly DateTimeOffset Start = new(2024, 5, 1, 10, 0, 0, TimeSpan.Zero);

    /// <summary>A total file as a 2255 writes it: module chain, one table from Start, and what edit adds (licences, signature).</summary>
    public static string WriteTotalFile(string folder, string softwareVersion = "4.7", Action<Storage> edit = null)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "m.total.peltavel");
        using var storage = Storage.Create(path, StreamMode.SequentialWrite);
        storage.MeasurementChain = new XElement("Configuration", new XElement("Frame", new XElement("Module", new XAttribute("Type", "2255"),
            new XAttribute("SerialNumber", "100001"), new XAttribute("SoftwareType", "BZ7300"), new XAttribute("SoftwareVersion", softwareVersion))));
        var table = storage.AddClockSource().AddTable();
        table.StartTime = new StartTime(Start, new BKTimeSpan());
        table.AddSequence<BKTimeSpan>(FunctionType.StreamedTime, "Time", IndexMappingType.Linear, true).IndexMapping.LinearDelta = BKTimeSpan.FromSeconds(1);
        edit?.Invoke(storage);
        storage.Save(false);
        return path;
    }

    /// <summary>A measurement of the project, its files in Meas/&lt;id&gt;/MeasurementFiles.</summary>
    public static Measurement AddMeasurement(Project project, Action<Storage> edit = null, string softwareVersion = "4.7")
    {
        var folder = Files.GetUniqueMeasurementFolder(project, Guid.NewGuid());
        WriteTotalFile(Path.Combine(folder, "MeasurementFiles"), softwareVersion, edit);
        var measurement = new Measurement(project, folder);
        project.Measurements.Add(measurement);
        return measurement;
    }

    /// <summary>The test thread stands for the UI thread.</summary>
    private sealed class Inline : MvxMainThreadAsyncDispatcher
    {
        public override bool IsOnMainThread => true;
        public override bool RequestMainThreadAction(Action action, bool maskExceptions = true) { action(); return true; }
    }

    /// <summary>Stores values as JSON, as the apps' settings store does (without its file).</summary>
    private sealed class MemorySettings : ISettings
    {
        private readonly Dictionary<string, string> _values = new();
        public T GetValue<T>(string key, T defaultValue = default, bool roaming = false)
            => _values.TryGetValue(key, out var v) ? JsonConvert.DeserializeObject<T>(v) : defaultValue;
        public bool AddOrUpdateValue<T>(string key, T value = default, bool roaming = false)
        {
            var json = JsonConvert.SerializeObject(value);
            var changed = !_values.TryGetValue(key, out var old) || old != json;
            _values[key] = json;
            return changed;
        }
        public bool DeleteValue(string key, bool roaming = false) => _values.Remove(key);
        public bool Contains(string key, bool roaming = false) => _values.ContainsKey(key);
    }
}

/// <summary>The core's file service with the app data folder that each app's derived class gives.</summary>
public class Files(string root) : SaveAndLoad
{
    public override string AppDataBaseFolder { get => root; set { } }
}
