/*
 * Backs the screen for viewing and editing one configuration item of the master device, with the
 * item's metadata, value domain, interval bounds and display formatting. Prepare stores a path or
 * a source item, and Initialize then looks the item up by path and copies its metadata and value
 * into this instance, which also takes over the source item's value-changed command. When a value
 * is submitted, display text is mapped back to its domain key, or the input is converted and
 * clamped to the interval, and it is written to the master alone or to every service before Value
 * is updated. Connection-quality and accessibility events toggle Enabled and ReadOnly, and the
 * view lifecycle attaches to and detaches from the source item's PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Windows.Input;
using Acr.UserDialogs;
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.ViewModels;
using System.Linq;
using DORRIBEX.Shared.Core.Enums;
using System.Threading.Tasks;
using DORRIBEX.Shared.Core.SharedEventArgs;


namespace DORRIBEX.Shared.Core.Services.WebXi.Configuration
{
    [DebuggerDisplay("Name = {LocalName}, Value = {Value}, Path = {Path}")]
    public class DORRIBEXConfigurationItem : BaseViewModel<DORRIBEXConfigurationItemPrepareData>
    {
        /// <summary>
        /// Enumerated as a set of services that has one Master. Writes go either to the Master
        /// alone or to every service in the set.
        /// </summary>
        public readonly IMultiWebXiService WebXIService;
        private readonly IUiAccessibilityService _uiAccessibilityService;
        protected readonly IMvxNavigationService NavigationService;

        private object _intervalHigh;
        private object _intervalLow;
        private object _intervalStepSize;
        private bool _loading;
        private string _localName;
        private string _path;
        private bool _readonly;
        private object _value;
        private string _description;
        private bool _textEditable;
        private bool _secureTextEntry;
        private bool _onOffParameter;
        private string _displayHint;
        private bool _hideDone;
        /// <summary>
        /// Replaced on each value change. A temporary connection loss cancels only the most recent
        /// one, and only the numeric or text write path passes its token.
        /// </summary>
        private CancellationTokenSource _nodeCancellationSource;
        private bool _enabled = true;
        /// <summary>
        /// Stays empty when Prepare supplies no path, and then Initialize uses the source item
        /// handed over in Prepare.
        /// </summary>
        private string _initPath = string.Empty;

        public bool Loading
        {
            get => _loading;
            set => SetProperty(ref _loading, value);
        }

        public string LocalName
        {
            get => _localName;
            set => SetProperty(ref _localName, value);
        }

        public string DisplayHint
        {
            get => _displayHint;
            set => SetProperty(ref _displayHint, value);
        }

        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        public string Path
        {
            get => _path;
            set => SetProperty(ref _path, value);
        }

        public bool HideDone
        {
            get => _hideDone;
            set => SetProperty(ref _hideDone, value);
        }

        public bool ReadOnly
        {
            // A lost connection forces read-only even when the stored flag is false. The setter
            // raises CanExecuteChanged only when the stored flag actually changes.
            get => _readonly || _dorribexConnectionLost;
            set
            {
                if (SetProperty(ref _readonly, value))
                    _valueChangedCommand?.RaiseCanExecuteChanged();
            }
        }
        public bool DORRIBEXConnectionLost
        {
            get => _dorribexConnectionLost;
            set
            {
                SetProperty(ref _dorribexConnectionLost, value);
                // Raised unconditionally because ReadOnly is derived from this flag and
                // SetProperty only notifies for the field it sets.
                RaisePropertyChanged(nameof(ReadOnly));
            }
        }

        public bool Enabled
        {
            get => _enabled;
            set
            {
                SetProperty(ref _enabled, value);
            }
        }

        /// <summary>
        /// Set and get the value.
        /// Setting a value here will NOT send it to the target. Is needed when reading variables from target.
        /// </summary>
        public virtual object Value
        {
            get => _value;
            set
            {
                var newValue = value;
                // Booleans are stored as 1L or 0L so they match long domain keys and take
                // DisplayValue's long branch; true becomes 1L.
                if (newValue is bool b)
                    newValue = b ? 1L : 0L;
                // Converts the original input, so with ValueType float a boxed double 2.5 is
                // stored as 2.5f.
                if (ValueType == typeof(float) && !(newValue is float))
                    newValue = Convert.ToSingle(value);
                // Derived properties are notified only when the stored value really changes.
                if (SetProperty(ref _value, newValue))
                {
                    RaisePropertyChanged(nameof(BoolValue));
                    RaisePropertyChanged(nameof(DisplayValue));
                    RaisePropertyChanged(nameof(FontWeight));
                }
            }
        }

        /// <summary>
        /// Uses Convert.ToBoolean, so any nonzero number is true and null is false.
        /// </summary>
        public bool BoolValue => Convert.ToBoolean(Value);

        public string DisplayValue
        {
            get
            {
                lock (this)
                {
                    if (Value is long longValue)
                    {
                        if (ValueDomain != null)
                        {
                            // Object keys compare by type as well as value, so the long lookup
                            // only matches keys boxed as long.
                            if (!ValueDomain.Keys.Contains(longValue))
                            {
                                // Falls back to a boolean key. For example, Value 5L against a
                                // domain keyed {true, false} shows the text for true, and with no
                                // usable key it shows an empty string.
                                if (!ValueDomain.Keys.Contains(BoolValue))
                                    return "";
                                return ValueDomain?[BoolValue];
                            }
                            return ValueDomain?[longValue];
                        }
                        if (ValueUnit == ValueUnit.Time)
                            return TimeSpan.FromSeconds(longValue).ToString();
                    }
                    if (ValueUnit == ValueUnit.Days)
                        return TimeSpan.FromDays((long)Value).ToString();
                    // Appends the hint after a space, so 42 with hint "dB" gives "42 dB".
                    return Value?.ToString() + (string.IsNullOrEmpty(DisplayHint) ? "" : " " + DisplayHint);
                }
            }
        }

        /// <summary>
        /// Only on/off parameters vary: they are Medium when on and Thin when off, and every other
        /// item is Regular.
        /// </summary>
        public string FontWeight => (OnOffParameter) ? (BoolValue) ? "Medium" : "Thin" : "Regular";

        public bool TextEditable
        {
            get => _textEditable;
            set => SetProperty(ref _textEditable, value);
        }

        public bool SecureTextEntry
        {
            get => _secureTextEntry;
            set => SetProperty(ref _secureTextEntry, value);
        }

        public bool OnOffParameter
        {
            get => _onOffParameter;
            set => SetProperty(ref _onOffParameter, value);
        }

        /// <summary>
        /// Display texts in dictionary order, or null without a domain. DoValueChangedCommand maps
        /// a chosen text back to its key.
        /// </summary>
        public string[] ValueDomainValues => ValueDomain?.Select(kv => kv.Value).ToArray();

        public virtual Dictionary<object, string> ValueDomain
        {
            get => _valueDomain;
            set
            {
                if (SetProperty(ref _valueDomain, value))
                    RaisePropertyChanged(nameof(ValueDomainValues));
            }
        }

        public object IntervalLow
        {
            get => _intervalLow;
            set => SetProperty(ref _intervalLow, value);
        }

        public object IntervalHigh
        {
            get => _intervalHigh;
            set => SetProperty(ref _intervalHigh, value);
        }

        public virtual object IntervalStepSize
        {
            get => _intervalStepSize;
            set => SetProperty(ref _intervalStepSize, value);
        }

        public Type ValueType
        {
            get => _valueType;
            set => SetProperty(ref _valueType, value);
        }

        public ValueUnit ValueUnit
        {
            get => _valueUnit;
            set => SetProperty(ref _valueUnit, value);
        }

        public string Weighting { get; set; }

        /// <summary>
        /// Initialize can replace this with the source item's command, so execution and can-execute
        /// then run against the source item's state and Path.
        /// </summary>
        private MvxAsyncCommand<object> _valueChangedCommand;
        public ICommand ValueChangedCommand
        {
            // The command may run only while the item is neither read-only nor disabled, and a
            // lost connection counts as read-only. Changing Enabled or DORRIBEXConnectionLost does not
            // raise CanExecuteChanged, so the button state may not update until ReadOnly itself
            // changes.
            get { return _valueChangedCommand = _valueChangedCommand ?? new MvxAsyncCommand<object>((object _) => DoValueChangedCommand(_), (object _) => !ReadOnly && Enabled); }
            // The cast throws InvalidCastException for any command that is not an
            // MvxAsyncCommand<object>.
            set => _valueChangedCommand = (MvxAsyncCommand<object>)value;
        }

        private MvxCommand _closeViewCommand;
        private readonly IBKUserDialogs _userDialogs;
        private System.Collections.Generic.Dictionary<object, string> _valueDomain;
        private bool _dorribexConnectionLost;
        private Type _valueType;
        private ValueUnit _valueUnit;
        private DORRIBEXConfigurationItem _item;

        public ICommand CloseViewCommand { get { return _closeViewCommand = _closeViewCommand ?? new MvxCommand(() => CloseView()); } }

        private MvxAsyncCommand<bool> _exitConfigurationCommand;
        /// <summary>
        /// The bool parameter reaches the handler but does not affect what it does.
        /// </summary>
        public ICommand ExitConfigurationCommand { get { return _exitConfigurationCommand = _exitConfigurationCommand ?? new MvxAsyncCommand<bool>((_) => DoExitConfigurationCommandAsync(_), (_) => true); } }

        private async Task DoExitConfigurationCommandAsync(bool exitToProjects)
        {
            // The presentation hint leaves the setup navigation stack whatever parameter was
            // passed.
            await NavigationService.ChangePresentation(new ExitSetupStackHint { Exit = true }).ConfigureAwait(false);
        }

        public DORRIBEXConfigurationItem(IMvxTextProvider textProvider, IUiAccessibilityService uiAccessibilityService, IMvxNavigationService navigationService, IMultiWebXiService webxiService) : base(textProvider)
        {
            WebXIService = webxiService;
            WebXIService.Master.ConnectionQualityChanged += _service_ConnectionQualityChanged;
            _uiAccessibilityService = uiAccessibilityService;
            _uiAccessibilityService.OnAccessibilityChanged += _uiAccessibilityService_OnAccessibilityChanged;
            NavigationService = navigationService;
            // TryResolve leaves the field null when nothing is registered, and both dialog helpers
            // then return at once.
            Mvx.IoCProvider.TryResolve(out _userDialogs);
        }

        private void _uiAccessibilityService_OnAccessibilityChanged(object sender, bool e)
        {
            // The bool argument is ignored; the flag is the inverse of the service's current
            // accessibility state.
            DORRIBEXConnectionLost = !_uiAccessibilityService.IsDorribexUiAccessible;
        }

        private void _service_ConnectionQualityChanged(object sender, QualityChangedEventArgs e)
        {
            // On a temporary loss the item is disabled, the pending write is cancelled, and the
            // option list binding is refreshed.
            if (e.CurrentConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost)
            {
                Enabled = false;
                _nodeCancellationSource?.Cancel();
                RaisePropertyChanged(nameof(ValueDomainValues));
            }
            // Only recovery from a temporary loss re-enables and reloads the item; other
            // transitions change nothing. The task returned by Initialize is not awaited.
            if (e.CurrentConnectionQuality == ConnectionQuality.Stable && e.PreviousConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost)
            {
                Enabled = true;
                Initialize();
            }
        }
        /// <summary>
        /// Must run before Initialize, which reads these fields. A null parameter keeps the
        /// defaults. HideDone is stored without notification and published later by Initialize.
        /// </summary>
        public override void Prepare(DORRIBEXConfigurationItemPrepareData parameter)
        {
            if (parameter != null)
            {
                _initPath = parameter.Path;
                _item = parameter.FrequencyWeightingItem;
                _hideDone = parameter.HideDone;
            }
        }

        public override Task Initialize()
        {
            if (!string.IsNullOrEmpty(_initPath))
                _item = WebXIService.Master.DORRIBEXConfiguration.FindItems(_initPath).FirstOrDefault();

            if (_item != null)
            {
                LocalName = _item.LocalName;
                Name = _item.Name;
                // With an item passed directly and no path, Path stays empty, but writes still use
                // the source item's Path through the command copied below.
                Path = _initPath;
                ReadOnly = _item.ReadOnly;
                // Entries with empty display text are dropped. For SetupMode, keys 2 and 8 are
                // also removed, which needs keys convertible by Convert.ToInt32.
                ValueDomain = Name == "SetupMode"
                    ? _item.ValueDomain?.Where(p => !string.IsNullOrEmpty(p.Value) && Convert.ToInt32(p.Key) != 2 && Convert.ToInt32(p.Key) != 8).ToDictionary(x => x.Key, x => x.Value)
                    : _item.ValueDomain?.Where(p => !string.IsNullOrEmpty(p.Value)).ToDictionary(x => x.Key, x => x.Value);
                IntervalLow = _item.IntervalLow;
                IntervalHigh = _item.IntervalHigh;
                IntervalStepSize = _item.IntervalStepSize;
                Weighting = _item.Weighting;
                ValueUnit = _item.ValueUnit;
                // ValueType is assigned before Value so the float conversion in the Value setter
                // already applies.
                ValueType = _item.ValueType;
                DisplayHint = _item.DisplayHint;
                Value = _item.Value;
                Description = _item.Description;
                TextEditable = _item.TextEditable;
                SecureTextEntry = _item.SecureTextEntry;
                // From here, submitting a value runs the source item's DoValueChangedCommand
                // rather than this instance's.
                _valueChangedCommand = _item._valueChangedCommand;
                HideDone = _hideDone;
                // Raised explicitly because Value may compare equal and send no notification even
                // though the domain or unit changed.
                RaisePropertyChanged(() => DisplayValue);
            }

            return base.Initialize();
        }

        protected async Task WaitForUserAcknowledgeAsync(string message, bool giveWarning = false)
        {
            if (_userDialogs == null)
                return;
            // Starts at zero, so the wait below blocks until the alert's OK action releases it.
            SemaphoreSlim waitOk = new SemaphoreSlim(0);
            var config = new AlertConfig
            {
                Title = giveWarning ? this["Warning"] : this["Error"],
                Message = message,
                OkText = this["OK"],
                OnAction = () => { waitOk.Release(); }
            };
            _userDialogs.Alert(config);
            await waitOk.WaitAsync().ConfigureAwait(false);
        }
        protected async Task WarnUserOfconnectionLossAsync(object value)
        {
            if (_userDialogs == null)
                return;
            SemaphoreSlim waitOk = new SemaphoreSlim(0);
            var config = new ConfirmConfig
            {
                Title = this["Warning"],
                Message = this["ThisWillDisconnect"],
                OkText = this["OK"],
                OnAction = (arg) =>
                {
                    // The network-change message is published only when the user confirms. The
                    // wait is released either way, and the caller goes on closing the view.
                    if (arg)
                    {
                        Mvx.IoCProvider.Resolve<IMvxMessenger>()
                        ?.Publish(new AppMessages(this, AppMessageTypes.UserChangedNetworkSetup, value.ToString()));
                    }
                    waitOk.Release();
                }
            };
            _userDialogs?.Confirm(config);
            await waitOk.WaitAsync().ConfigureAwait(false);
        }

        private bool IsItemInSystemGroup()
        {
            if (WebXIService?.Master?.DORRIBEXConfiguration?.Groups == null || WebXIService.Master.DORRIBEXConfiguration.Groups.Count < 3)
                return false;
            // Index 2 is read as the system group by the inline note; with fewer than three groups
            // the item is never treated as a system item.
            var group = WebXIService.Master.DORRIBEXConfiguration.Groups[2]; //system group
            var items = group.FindItems(_path);
            return items != null && items.Count > 0;
        }
        /// <summary>
        /// A string with a domain is mapped to its key and handled by name. Anything else is
        /// converted, clamped and written. On any exception, notifications are re-raised so bound
        /// views show the stored Value again, the failure is logged, and the view closes.
        /// </summary>
        protected virtual async Task DoValueChangedCommand(object value)
        {
            // Secure entries are masked in the log.
            Console.WriteLine($"DoValueChangedCommand: {(SecureTextEntry ? "***" : value)}");
            _nodeCancellationSource = new CancellationTokenSource();
            try
            {
                var stringValue = value as string;

                if (stringValue != null && ValueDomain != null)
                {
                    // Matched by display text, so when texts repeat the first entry in dictionary
                    // order wins.
                    var domainValue = ValueDomain.FirstOrDefault(kv => kv.Value == stringValue);
                    var valueDomainValue = domainValue.Key;
                    // && binds tighter than ||, so NetworkWifiName always asks for confirmation
                    // while NetworkWifiMode asks only when the key's text is "0".
                    if (Name == "NetworkWifiMode" && valueDomainValue.ToString() == "0" || Name == "NetworkWifiName") //to dorribex -> AP mode switch off is the same as connecting to WiFi
                    {
                        // No node is written here; on confirmation the chosen key travels only in
                        // the published message.
                        await WarnUserOfconnectionLossAsync(valueDomainValue).ConfigureAwait(false);
                        await NavigationService.Close(this).ConfigureAwait(false);
                    }
                    else if (Name == "NetworkWifiMode") //to App -> AP mode switch off is the same as connecting to WiFi
                    {
                        // Other NetworkWifiMode keys are published without asking the user.
                        Mvx.IoCProvider.Resolve<IMvxMessenger>()
                        ?.Publish(new AppMessages(this, AppMessageTypes.UserChangedNetworkSetup, valueDomainValue.ToString()));
                        await NavigationService.Close(this).ConfigureAwait(false);
                    }
                    else if (Name.StartsWith("NetworkWifi"))
                    {
                        // Any other NetworkWifi-prefixed item is refused with a notice and no
                        // write.
                        await WaitForUserAcknowledgeAsync(this["NotAllowedFromApp"], false).ConfigureAwait(false);
                        await NavigationService.Close(this).ConfigureAwait(false);
                    }
                    else
                    {
                        if (Name == "SetupMode")
                            WebXIService.Master.SetupModeChangedFromConfig = true;
                        // System items, or a single connected service, are written to the master
                        // only.
                        if (IsItemInSystemGroup() || WebXIService.Count() == 1)
                            await WebXIService.Master.SetNodeValueAsync(Path, valueDomainValue).ConfigureAwait(false);
                        else
                        {
                            // Each service writes only if it has the node, and reports true or
                            // false.
                            var results = await Task.WhenAll(WebXIService.Select(async (p) =>
                            {
                                return await p.CheckIfNodeExistAndSetNodeValue(Path, valueDomainValue).ConfigureAwait(false);
                            })).ConfigureAwait(false);
                            // A single false result shows the warning; the value is still stored
                            // locally below.
                            if (results.Any((c) => c.Equals((false))))
                            {
                                await WaitForUserAcknowledgeAsync(this["DorribexConfigurationValueAppliedToSameType"], true).ConfigureAwait(false);
                            }
                        }
                        // Updated only after the writes complete; an exception skips this and the
                        // catch restores the display.
                        Value = valueDomainValue;
                        SendAnalytics(EventType.Action, "SLMConfigChanged", new { Name, Value });
                    }
                    if (Name == "SetupMode")
                        await DoExitConfigurationCommandAsync(true);
                }
                else
                {
                    // Reached for non-string input or items without a domain.
                    if (Name.StartsWith("NetworkWifi"))
                    {
                        await WaitForUserAcknowledgeAsync(this["NotAllowedFromApp"], false).ConfigureAwait(false);
                        await NavigationService.Close(this).ConfigureAwait(false);
                    }
                    else
                    {
                        // convert value according to the ValueType
                        object convertedValue;
                        try
                        {
                            // For example, "12" with ValueType int becomes 12.
                            convertedValue =
                                    Convert.ChangeType(value, ValueType);
                        }
                        catch
                        {
                            // "12.7" fails as an int, so it goes through double and Convert rounds
                            // to nearest: 12.7 becomes 13 and 12.5 becomes 12. Other types keep
                            // the raw input.
                            if (ValueType == typeof(int) || ValueType == typeof(long))
                                convertedValue =
                                    Convert.ChangeType(Convert.ChangeType(value, typeof(double)), ValueType);
                            else
                                convertedValue = value;
                        }

                        // check interval
                        if (ValueType == typeof(int) || ValueType == typeof(long))
                        {
                            // Bounds are unboxed as long. With bounds 0 and 100, an input of 150
                            // becomes the high bound object, 100.
                            if ((long)Convert.ChangeType(convertedValue, typeof(long)) < (long)IntervalLow)
                                convertedValue = IntervalLow;
                            else if ((long)Convert.ChangeType(convertedValue, typeof(long)) > (long)IntervalHigh)
                                convertedValue = IntervalHigh;
                        }
                        else if (ValueType == typeof(float) || ValueType == typeof(double))
                        {
                            // The bounds are converted to double before comparing, so boxed float
                            // and boxed double bounds are both accepted.
                            if ((double)Convert.ChangeType(convertedValue, typeof(double)) < (double)Convert.ChangeType(IntervalLow, typeof(double)))
                                convertedValue = IntervalLow;
                            else if ((double)Convert.ChangeType(convertedValue, typeof(double)) > (double)Convert.ChangeType(IntervalHigh, typeof(double)))
                                convertedValue = IntervalHigh;
                        }

                        // System items go to the master alone; otherwise every service writes
                        // without an existence check, all sharing the same cancellation token.
                        if (IsItemInSystemGroup())
                            await WebXIService.Master.SetNodeValueAsync(Path, convertedValue, _nodeCancellationSource.Token).ConfigureAwait(false);
                        else
                            await Task.WhenAll(WebXIService.Select(async (p) =>
                            {
                                await p.SetNodeValueAsync(Path, convertedValue, _nodeCancellationSource.Token).ConfigureAwait(false);
                            })).ConfigureAwait(false);

                        // Stores the clamped value, so the UI shows 100 rather than the typed 150.
                        Value = convertedValue;
                        SendAnalytics(EventType.Action, "SLMConfigChanged", new { Name, Value });
                        Console.WriteLine($"Value = {(SecureTextEntry ? "***" : convertedValue)}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Value was never changed, so these notifications make bound views re-read and
                // display the previous value.
                await RaisePropertyChanged(() => Value).ConfigureAwait(false);
                await RaisePropertyChanged(() => BoolValue).ConfigureAwait(false);
                await RaisePropertyChanged(() => DisplayValue).ConfigureAwait(false);
                await RaisePropertyChanged(() => FontWeight).ConfigureAwait(false);
                // The exception message, stack trace and inner exception are sent through
                // SendAnalytics.
                SendAnalytics(EventType.Exception, "SLMConfigChangedException", new { ex.Message, ex.StackTrace, ex.InnerException });
                Mvx.IoCProvider.Resolve<ILogger>().LogError("DoValueChanged failed with ex: {0}", ex);
                await NavigationService.Close(this).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sends nothing for NetworkWifiName, and nothing when no analytics service is set.
        /// </summary>
        private void SendAnalytics(EventType type, string text, object value)
        {
            if (Name == "NetworkWifiName")
                return;
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(type, text, value));
        }

        private void CloseView()
        {
            // The returned task is not awaited.
            NavigationService.Close(this);
        }

        /// <summary>
        /// Lets other code refresh the formatted value and font weight after changing state that
        /// the setters do not cover.
        /// </summary>
        public void RaiseDisplayValueProperty()
        {
            RaisePropertyChanged(() => DisplayValue);
            RaisePropertyChanged(() => FontWeight);
        }

        public override void ViewAppeared()
        {
            // Removing before adding leaves one handler however often the view appears, because
            // ViewDisappeared removes the constructor's subscription.
            _uiAccessibilityService.OnAccessibilityChanged -= _uiAccessibilityService_OnAccessibilityChanged;
            _uiAccessibilityService.OnAccessibilityChanged += _uiAccessibilityService_OnAccessibilityChanged;
            // With no source item the method returns before base.ViewAppeared runs.
            if (_item == null)
                return;
            _item.PropertyChanged += Item_PropertyChanged;
            // Invokes the handler at once so the copied name and domain match the source item
            // before any change arrives.
            Item_PropertyChanged(_item, new PropertyChangedEventArgs(nameof(LocalName)));
            base.ViewAppeared();

        }
        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a LocalName change refreshes the copy. It uses the same domain filtering as
            // Initialize, and Value is not re-read here.
            if (e.PropertyName.Equals(nameof(LocalName)))
            {
                LocalName = _item.LocalName;
                ValueDomain = Name == "SetupMode"
                   ? _item.ValueDomain?.Where(p => !string.IsNullOrEmpty(p.Value) && Convert.ToInt32(p.Key) != 2 && Convert.ToInt32(p.Key) != 8).ToDictionary(x => x.Key, x => x.Value)
                   : _item.ValueDomain?.Where(p => !string.IsNullOrEmpty(p.Value)).ToDictionary(x => x.Key, x => x.Value);

                RaisePropertyChanged(() => DisplayValue);
                RaisePropertyChanged(() => FontWeight);
            }
        }

        public override void ViewDisappeared()
        {
            // Detaches from the source item so it stops updating this instance once the view is
            // gone.
            if (_item != null)
                _item.PropertyChanged -= Item_PropertyChanged;
            _uiAccessibilityService.OnAccessibilityChanged -= _uiAccessibilityService_OnAccessibilityChanged;
            base.ViewDisappeared();
        }
    }
}
