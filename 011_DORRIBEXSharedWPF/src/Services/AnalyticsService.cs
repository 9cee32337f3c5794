/*
 * Sends usage events and exceptions to Application Insights, gated by a persisted opt-in flag and
 * by an IT policy block that overrides it. The constructor reads the stored flag and gathers OS
 * and device details through WMI. It then builds a TelemetryClient whose initializers anonymize
 * the cloud role and redact user-profile folder names, and gives it a persistent user id plus a
 * fresh session id. TrackEvent flattens an event model's metadata into string properties on a
 * background task. TrackException and the unhandled-exception hook send exceptions directly, and
 * the hook skips those raised while the process is shutting down.
 */
using Cheesebaron.MvxPlugins.Settings;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using MvvmCross;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;

namespace DORRIBEX.Shared.WPF.Services
{
    public class AnalyticsService : MvxNotifyPropertyChanged, IAnalyticsService
    {
        /// <summary>
        /// Marked volatile so that IsShutdownException sees the write from the ProcessExit handler
        /// on whichever thread raises the unhandled exception.
        /// </summary>
        private volatile bool _isShuttingDown;

        private const string IsAnalyticsEnabledKey = "__IS_ANALYTICS_ENABLED__";
        private const string UserIdKey = "__USER_ID__";

        /// <summary>
        /// Starts true unless policy blocks analytics; the constructor replaces it with the stored
        /// choice if one exists.
        /// </summary>
        private bool _isEnabled = !ItPolicies.IsAnalyticsBlocked;
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                // blocked analytics can never be enabled
                if (ItPolicies.IsAnalyticsBlocked)
                    return;

                // SetProperty returns false when the value is unchanged, so assigning the same
                // value again neither tracks an event nor rewrites the setting.
                if (SetProperty(ref _isEnabled, value) == false)
                    return;

                // track changed status even if analytics was disabled (EventType.ChangingAnalyticsStatus is always tracked)
                TrackEventInternal(new AnalyticsModel(EventType.ChangingAnalyticsStatus, "ChangingAnalyticsStatus", new { IsEnabled }), true);
                lock (settingsLock)
                {
                    settings.AddOrUpdateValue(IsAnalyticsEnabledKey, value);
                }
            }
        }

        /// <summary>
        /// Static, so every instance writes the enabled flag under the same lock.
        /// </summary>
        private static readonly object settingsLock = new();
        private readonly ISettings settings;
        private readonly TelemetryClient m_tc = null;

        public AnalyticsService(string key, ISettings Settings, IAppDetails appDetails)
        {
            settings = Settings;
            // A stored choice overrides the default only if it differs from it. Going through the
            // setter also persists it, but the status event is dropped because m_tc is still null
            // at this point.
            if (settings.Contains(IsAnalyticsEnabledKey))
                IsEnabled = settings.GetValue(IsAnalyticsEnabledKey, false);
            // Each OS field keeps "?" if WMI fails or lacks that property, so the device context
            // below still gets a value.
            string osCaption = "?";
            string osVersion = "?";
            string osArchitecture = "?";
            string osManufacturer = "?";
            string osModel = "?";
            string appVersion = "?";
            try
            {
                var Searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
                var Osdetails = Searcher.Get().Cast<ManagementObject>().FirstOrDefault();
                // Osdetails is null when the query returns no rows; the resulting exception lands
                // in the catch below and the remaining fields keep their defaults.
                foreach (var Propdata in Osdetails!.Properties)
                {
                    switch (Propdata.Name)
                    {
                        case "Caption":
                            osCaption = Propdata.Value.ToString()!;
                            break;
                        case "Version":
                            osVersion = Propdata.Value.ToString()!;
                            break;
                        case "OSArchitecture":
                            osArchitecture = Propdata.Value.ToString()!;
                            break;
                        case "Manufacturer":
                            osManufacturer = Propdata.Value.ToString()!;
                            break;
                        case "Model":
                            osModel = Propdata.Value.ToString()!;
                            break;
                    }
                }
                appVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion!;
                // Assigned only when everything above in the try succeeded; a caption beginning
                // with "Microsoft Windows 7" marks WebSockets as unsupported.
                appDetails.WebSocketsSupported = !osCaption.StartsWith("Microsoft Windows 7");
            }
            catch (Exception)
            {
                // this can fail sometimes when WMI provider is offline
            }

            var configuration = TelemetryConfiguration.CreateDefault();            
            configuration.InstrumentationKey = key;
            // Both initializers run on each telemetry item sent through this configuration.
            configuration.TelemetryInitializers.Add(new AnonymizeRoleTelemetryInitializer());
            configuration.TelemetryInitializers.Add(new RedactSensitiveDataTelemetryInitializer());
            m_tc = new TelemetryClient(configuration);
            // The user id is created once and persisted, so it stays the same across runs, while
            // the session id below is new for each service instance.
            var userId = settings.GetValue<string>(UserIdKey);
            if (userId is null)
            {
                userId = Guid.NewGuid().ToString();
                settings.AddOrUpdateValue(UserIdKey, userId);
            }
            m_tc.Context.User.Id = userId;
            m_tc.Context.User.UserAgent = $"{appDetails?.BkApplication} {appDetails?.BkEnvironment}";
            m_tc.Context.Component.Version = appVersion;
            m_tc.Context.Session.Id = Guid.NewGuid().ToString();
            m_tc.Context.Device.OemName = osManufacturer;
            m_tc.Context.Device.Model = osModel;
            m_tc.Context.Device.OperatingSystem = osCaption + " " + osVersion + " " + osArchitecture;
            // Stored as, for example, "1920 x 1080".
            m_tc.Context.GlobalProperties["ScreenResolution"] = $"{Screen.PrimaryScreen!.Bounds.Width} x {Screen.PrimaryScreen.Bounds.Height}";
            // After ProcessExit, later unhandled exceptions count as shutdown noise and are not
            // reported.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => _isShuttingDown = true;
            AppDomain.CurrentDomain.UnhandledException += unhandled_exceptions;
        }

        public void unhandled_exceptions(object sender, UnhandledExceptionEventArgs e)
        {
            // IsEnabled can never turn true while policy blocks analytics, so checking the field
            // alone is enough here.
            if (!_isEnabled)
                return;
            var ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                if (IsShutdownException(ex))
                    return;

                // Reports twice: a custom event with message, stack trace, inner exception and
                // IsTerminating, then an ExceptionTelemetry at Critical severity.
                TrackEvent(new AnalyticsModel(EventType.Exception, "UnhandledException", new { StackTrace = ex.StackTrace, Message = ex.Message, ExceptionInner = ex.InnerException, e.IsTerminating }));
                TrackException(ex, handled: false);
            }

            // Flush sends buffered telemetry at once, since the process may terminate right after
            // this handler.
            m_tc?.Flush();
        }

        /// <summary>
        /// An exception counts as shutdown noise if ProcessExit has fired, if it is a
        /// TaskCanceledException while the WPF dispatcher is shutting down, or if its stack trace
        /// contains one of three known teardown frame names.
        /// </summary>
        private bool IsShutdownException(Exception exception)
        {
            if (_isShuttingDown)
                return true;

            if (exception is TaskCanceledException && System.Windows.Application.Current?.Dispatcher?.HasShutdownStarted == true)
                return true;

            string stackTrace = exception.StackTrace;
            return stackTrace is not null &&
                (stackTrace.Contains("ModuleUninitializer.SingletonDomainUnload") ||
                 stackTrace.Contains("_app_exit_callback") ||
                 stackTrace.Contains("WeakEventTable.OnShutDown"));
        }

        public void TrackException(Exception anException, string message = null, string category = null, bool handled = true)
        {
            if (_isEnabled && m_tc != null && anException != null)
            {
                // Handled exceptions are logged as Error and unhandled ones as Critical.
                var exceptionTelemetry = new ExceptionTelemetry(anException)
                {
                    SeverityLevel = handled ? SeverityLevel.Error : SeverityLevel.Critical,
                };
                m_tc.TrackException(exceptionTelemetry);
            }
        }

        public void TrackEvent(AnalyticsModel model)
        {
            TrackEventInternal(model);
        }

        /// <summary>
        /// Overwrite lets a caller bypass the user's disabled flag but never the policy block; only
        /// the IsEnabled setter passes true.
        /// </summary>
        private void TrackEventInternal(AnalyticsModel model, bool overwrite = false)
        {
            if (m_tc == null || model == null || ItPolicies.IsAnalyticsBlocked || (_isEnabled == false && overwrite == false))
                return;

            // Reflection and sending run on the thread pool, so callers return at once and events
            // from concurrent calls may arrive in any order.
            Task.Run(() =>
            {
                var properties = new Dictionary<string, string>
                {
                    { "EventType", model.EventType.ToString() },
                    { "Text", model.Text }
                };
                // Each public instance property of MetaData becomes one entry; new { IsEnabled }
                // with true adds "IsEnabled" mapped to "True".
                properties.AddRange(model.MetaData.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                                            .ToDictionary(prop => prop.Name, prop => GetValue(prop.GetValue(model.MetaData, null))));

                m_tc.TrackEvent(model.EventType.ToString(), properties);

            }).ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                }
            });
        }

        /// <summary>
        /// Collections become JSON. A string is itself IEnumerable, so a string value abc is stored
        /// with surrounding JSON quotes; null stays null.
        /// </summary>
        private string GetValue(object value)
        {
            if (value is IEnumerable enumerable)
                return Newtonsoft.Json.JsonConvert.SerializeObject(enumerable);

            return value != null ? value.ToString() : null;
        }
    }

    /// <summary>
    /// Gives each telemetry item the same fixed role name and role instance.
    /// </summary>
    internal sealed class AnonymizeRoleTelemetryInitializer : ITelemetryInitializer
    {
        private const string AnonymizedRole = "anonymized";

        public void Initialize(Microsoft.ApplicationInsights.Channel.ITelemetry telemetry)
        {
            telemetry.Context.Cloud.RoleInstance = AnonymizedRole;
            telemetry.Context.Cloud.RoleName = AnonymizedRole;
        }
    }

    internal sealed class RedactSensitiveDataTelemetryInitializer : ITelemetryInitializer
    {
        /// <summary>
        /// Matches a drive letter, \Users\ and the next path segment, up to a separator or a
        /// character not allowed in file names, in any letter case. Group 1 keeps the prefix, so
        /// C:\Users\someone\a.txt becomes C:\Users\&lt;redacted&gt;\a.txt.
        /// </summary>
        private static readonly Regex UserProfilePathRegex = new Regex(
            @"([a-zA-Z]:\\Users\\)[^\\/:*?""<>|]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private const string Replacement = "$1<redacted>";

        public void Initialize(Microsoft.ApplicationInsights.Channel.ITelemetry telemetry)
        {
            // Exception messages live in the details list rather than in Properties, so they are
            // redacted separately.
            if (telemetry is ExceptionTelemetry exceptionTelemetry)
            {
                foreach (var info in exceptionTelemetry.ExceptionDetailsInfoList)
                    info.Message = Redact(info.Message);
            }

            if (telemetry is ISupportProperties propertyHolder)
            {
                // The keys are copied with ToList because assigning through the indexer while
                // enumerating the live key collection would throw.
                foreach (var key in propertyHolder.Properties.Keys.ToList())
                    propertyHolder.Properties[key] = Redact(propertyHolder.Properties[key]);
            }
        }

        public static string Redact(string value)
        {
            // Null and empty strings are returned unchanged.
            if (string.IsNullOrEmpty(value))
                return value;

            return UserProfilePathRegex.Replace(value, Replacement);
        }
    }
}
