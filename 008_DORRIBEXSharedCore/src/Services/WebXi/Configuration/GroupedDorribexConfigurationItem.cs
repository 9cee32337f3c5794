/*
 * Presents one configuration group as a choice of weighting plus the settings that belong to the
 * chosen weighting. Prepare stores the group name, subgroup, group number and setup mode.
 * Initialize then finds the matching group in the master configuration, splits its items into
 * single-letter weighting choices and the remaining settings, and picks a starting weighting.
 * ChangeSelectedItem rebuilds the displayed Items list around a newly built weighting selector;
 * choosing a value in that selector runs DoValueChangedCommand, which applies the change and
 * rebuilds again. Configuration-changed events from the master service keep the selection and
 * labels in step while the view is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using PRIROLOR.Platform.Communication.WebXi;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.ViewModels;

namespace DORRIBEX.Shared.Core.Services.WebXi.Configuration
{
    public class GroupedDorribexConfigurationItem : BaseViewModel<GroupedDorribexConfigurationItemPrepareData>
    {
        private readonly IMvxNavigationService _navigationService;
        private readonly IUiAccessibilityService _uiAccessibilityService;
        private readonly IMultiWebXiService _webxiService;
        private string _groupName;
        private string _subGroupName;
        private int _groupNumber;
        private bool _hasParent;
        private Models.SetupMode _setupMode;
        private List<DORRIBEXConfigurationItem> _items;

        private MvxCommand<string> _changeSelectedItemCommand;
        private MvxAsyncCommand _exitConfigurationCommand;
        private DORRIBEXConfigurationGroup _group;
        private MvxCommand<DORRIBEXConfigurationItem> _itemSelectedCommand;
        /// <summary>
        /// Static, so it is shared by every instance of this view model: it holds each
        /// moving-average item's label as first seen, with its ",xx," placeholder, so that later
        /// rebuilds can rewrite the label from the template rather than from an already substituted
        /// text.
        /// </summary>
        private static readonly Dictionary<DORRIBEXConfigurationItem, string> _periodNameTemplates = new Dictionary<DORRIBEXConfigurationItem, string>();

        public List<DORRIBEXConfigurationItem> GroupingItems { get; set; }
        public DORRIBEXConfigurationItem SelectedConfigurationItem { get; set; }
        public DORRIBEXConfigurationItem FrequencyWeightingItem { get; set; }
        public string GroupName
        {
            get => _groupName;
            set => SetProperty(ref _groupName, value);
        }
        public string SubGroupName
        {
            get => _subGroupName;
            set => SetProperty(ref _subGroupName, value);
        }
        public int GroupNumber
        {
            get => _groupNumber;
            set => SetProperty(ref _groupNumber, value);
        }
        public bool HasParent
        {
            get => _hasParent;
            set => SetProperty(ref _hasParent, value);
        }
        public Models.SetupMode SetupMode
        {
            get => _setupMode;
            set => SetProperty(ref _setupMode, value);
        }

        #region Commands

        public ICommand ChangeSelectedItemCommand
        {
            get
            {
                _changeSelectedItemCommand = _changeSelectedItemCommand ?? new MvxCommand<string>(ChangeSelectedItem);
                return _changeSelectedItemCommand;
            }
        }

        public ICommand ExitConfigurationCommand
        {
            get
            {
                _exitConfigurationCommand = _exitConfigurationCommand ?? new MvxAsyncCommand(DoExitConfigurationCommandAsync);
                return _exitConfigurationCommand;
            }
        }

        #endregion

        public MvxObservableCollection<DORRIBEXConfigurationItem> Items { get; set; } = new MvxObservableCollection<DORRIBEXConfigurationItem>();

        public GroupedDorribexConfigurationItem(IMvxTextProvider textProvider, IUiAccessibilityService uiAccessibilityService, IMvxNavigationService navigationService, IMultiWebXiService webxiService) : base(textProvider)
        {
            _navigationService = navigationService;
            _uiAccessibilityService = uiAccessibilityService;
            _webxiService = webxiService;
        }

        public void UnsubscribeEvents()
        {
            _webxiService.Master.OnConfigurationChanged -= _service_OnConfigurationChanged;
        }

        public void SubscribeEvents()
        {
            // Removing the handler before adding it keeps a repeated SubscribeEvents call from
            // registering the handler twice.
            _webxiService.Master.OnConfigurationChanged -= _service_OnConfigurationChanged;
            _webxiService.Master.OnConfigurationChanged += _service_OnConfigurationChanged;
        }

        private void _service_OnConfigurationChanged(object sender, NodeEventArgs e)
        {
            if (SubGroupName == "BB")
            {
                // In the BB subgroup, a BBFreqWeight node turning true triggers a reselection of
                // the weighting reported by the master service, followed by a rebuild.
                if (e.Node.Path.Contains("BBFreqWeight") && (bool) e.Node.Value)
                {
                    SelectedConfigurationItem = GroupingItems.FirstOrDefault(g => g.LocalName == _webxiService.Master.GetFastBBFreqWeight());
                    ChangeSelectedItem(SelectedConfigurationItem?.LocalName);
                }
            }
            else if (e.Node.Name == "LXeqdTPeriodTime" || e.Node.Name == "LXeqdTPeriodTime2nd")
            {
                // A change to either averaging period only needs a rebuild, so that
                // ChangeSelectedItem rewrites the moving-average labels with the new minute count.
                ChangeSelectedItem(SelectedConfigurationItem?.LocalName);
            }
            else
            {
                var item = GroupingItems?.FirstOrDefault(g => g.Path == e.Node.Path);
                if (item == null) return;
                item.Value = (bool) e.Node.Value;
                // Turning off the selected weighting only clears the selection. Turning a
                // weighting on selects it if nothing was selected; otherwise the selector's
                // choices are recomputed, because the set of enabled weightings has changed.
                if (!item.BoolValue && item == SelectedConfigurationItem) SelectedConfigurationItem = null;
                else if (item.BoolValue)
                {
                    if (SelectedConfigurationItem == null)
                    {
                        SelectedConfigurationItem = item;
                        ChangeSelectedItem(SelectedConfigurationItem?.LocalName);
                    }
                    else SetFrequencyWeightingValueDomain();
                }
            }
        }

        public override void Prepare(GroupedDorribexConfigurationItemPrepareData parameter)
        {
            if (parameter != null)
            {
                GroupName = parameter.Name;
                SubGroupName = parameter.SubName ?? string.Empty;
                GroupNumber = parameter.GroupNumber;
                HasParent = parameter.HasParent;
                SetupMode = parameter.SetupMode;
            }
        }

        public override Task Initialize()
        {
            // Nested groups are searched as one flat sequence. For subgroup "CPB2" the group name
            // gets "2nd" appended, so a group named "X" is looked up as "X2nd".
            _group = _webxiService.Master.DORRIBEXConfiguration.Groups.Flatten(configurationGroup => true, configurationGroup => configurationGroup.Groups).FirstOrDefault(s=> s.GroupName == GroupName + (SubGroupName == "CPB2" ? "2nd" : ""));
            // The subgroup name with every "2" removed filters the items, so "CPB2" keeps the
            // items whose Name contains "CPB". An empty subgroup name keeps every item, because
            // every string contains "".
            _items = _group?.Items.Where(i => i.Name.Contains(SubGroupName.Replace("2",""))).ToList();

            if (_items != null)
            {
                if (SetupMode == Models.SetupMode.Vibration)
                    GroupingItems = new List<DORRIBEXConfigurationItem>();
                else
                    GroupingItems = _items.Where(s => s.LocalName.Length == 1).OrderBy(s => s.LocalName).ToList();
                if (SelectedConfigurationItem == null && GroupingItems.Any())
                {
                    if (SubGroupName == "BB")
                        SelectedConfigurationItem = GroupingItems.FirstOrDefault(g => g.LocalName == _webxiService.Master.GetFastBBFreqWeight());
                    else if (SubGroupName.StartsWith("CPB") || GroupNumber == 0)
                        SelectedConfigurationItem = GroupingItems.FirstOrDefault(g => g.BoolValue);
                    else if (GroupingItems.Where(g => g.BoolValue).ToList().Count > (GroupNumber - 1))
                        SelectedConfigurationItem = GroupingItems.Where(g => g.BoolValue).ToList()[GroupNumber - 1];
                    else
                        SelectedConfigurationItem = null;
                }
                ChangeSelectedItem(SelectedConfigurationItem?.LocalName);
            }
            return base.Initialize();
        }

        private void ChangeSelectedItem(string selectedItem)
        {
            // A null or unknown name leaves the selection null. Items is cleared and refilled from
            // scratch on every call.
            SelectedConfigurationItem = GroupingItems.FirstOrDefault(s => s.LocalName == selectedItem);
            Items.Clear();

            if (GroupingItems.Any())
            {
                // The first int or long item of the group, if any, is placed at the top of the
                // list.
                var item = _items.FirstOrDefault(itm => itm.ValueType == typeof(int) ||
                                                        itm.ValueType == typeof(long));
                if (item != null) Items.Add(item);
                // A fresh selector item is built on every rebuild, so its value domain and
                // ValueChangedCommand have to be attached again below.
                FrequencyWeightingItem = new DORRIBEXConfigurationItem(TextProvider, _uiAccessibilityService, _navigationService, _webxiService)
                {
                    Name = "FrequencyWeightingSelector",
                    LocalName = GetText("Weighting"),
                    ValueType = typeof(long),
                };

                SetFrequencyWeightingValueDomain();

                Items.Add(FrequencyWeightingItem);


                FrequencyWeightingItem.ValueChangedCommand = new MvxAsyncCommand<object>(DoValueChangedCommand);

                // Only settings tied to the selected weighting are shown: those whose second
                // character, lowercased, equals the weighting's first character. For example, with
                // weighting "A" selected, an item named "LAeq" is kept. Int and long items are
                // excluded, because the one shown was already added at the top.
                if (SelectedConfigurationItem != null)
                    Items.AddRange(_items.Where(s => s.LocalName.Length > 1 && s.LocalName.ToLowerInvariant()[1] == SelectedConfigurationItem.LocalName.ToLowerInvariant()[0] && s.ValueType != typeof(int) && s.ValueType != typeof(long)));
            }
            else
            {
                Items.AddRange(_items);
            }

            var eqMov = Items.FirstOrDefault(x => x.Name.EndsWith("eqMov"));
            // A ",xx," placeholder in the name is replaced by the averaging period in minutes,
            // e.g. a period of 300 gives "…,5,…". The original name is kept so later calls
            // refresh the period.
            if(eqMov != null && eqMov.LocalName != null && (eqMov.LocalName.Contains(",xx,") || _periodNameTemplates.ContainsKey(eqMov)))
            {
                // The template is stored only the first time, so the placeholder text survives
                // after the label has been overwritten.
                if (!_periodNameTemplates.ContainsKey(eqMov)) _periodNameTemplates[eqMov] = eqMov.LocalName;
                var eqTPeriod = _webxiService.Master.DORRIBEXConfiguration.FindItemFromName("LXeqdTPeriodTime");
                if (eqTPeriod != null )
                {
                    var periodString = _periodNameTemplates[eqMov].Split(',');
                    if (periodString.Length > 2)
                        eqMov.LocalName = $"{periodString[0]},{Convert.ToInt64(eqTPeriod.Value)/60},{periodString[2]}";
                }
            }
            var eqMov2nd = Items.FirstOrDefault(x => x.Name.EndsWith("eqMov2nd"));
            // Same substitution as above, for the second moving average using the second averaging
            // period.
            if (eqMov2nd != null && eqMov2nd.LocalName != null && (eqMov2nd.LocalName.Contains(",xx,") || _periodNameTemplates.ContainsKey(eqMov2nd)))
            {
                if (!_periodNameTemplates.ContainsKey(eqMov2nd)) _periodNameTemplates[eqMov2nd] = eqMov2nd.LocalName;
                var eqTPeriod = _webxiService.Master.DORRIBEXConfiguration.FindItemFromName("LXeqdTPeriodTime2nd");
                if (eqTPeriod != null)
                {
                    var periodString = _periodNameTemplates[eqMov2nd].Split(',');
                    if (periodString.Length > 2)
                        eqMov2nd.LocalName =$"{periodString[0]},{Convert.ToInt64(eqTPeriod.Value)/60},{periodString[2]}";
                }
            }
            // SelectedConfigurationItem is a plain auto-property with no change notification, so
            // bindings are told explicitly after each rebuild.
            RaisePropertyChanged(nameof(SelectedConfigurationItem));

        }

        public async Task DoExitConfigurationCommandAsync()
        {
            await _navigationService.ChangePresentation(new ExitSetupStackHint { Exit = true }).ConfigureAwait(false);
        }

        void SetFrequencyWeightingValueDomain()
        {
            if (FrequencyWeightingItem == null) return;

            FrequencyWeightingItem.Description = GetText("SelectWeighting");
            FrequencyWeightingItem.ValueDomain = new Dictionary<object, string>();
            // The index counts only the weightings that are added, so the keys stay contiguous
            // from 0. In the BB and CPB subgroups the choices are the selected weighting plus the
            // enabled ones. In other subgroups they are the selected weighting plus the disabled
            // ones, that is, the weightings that are still free. For example, with A selected and
            // enabled, C enabled and Z disabled in a numbered group, the domain is {0:"A", 1:"Z"}
            // and Value is 0.
            long i = 0;
            foreach (var weighting in GroupingItems)
            {
                if (SubGroupName == "BB" || SubGroupName.StartsWith("CPB"))
                {
                    if (SelectedConfigurationItem == weighting) FrequencyWeightingItem.Value = i;
                    else if (!weighting.BoolValue) continue;
                }
                else
                {
                    if (SelectedConfigurationItem == weighting) FrequencyWeightingItem.Value = i;
                    else if (weighting.BoolValue) continue;
                }

                FrequencyWeightingItem.ValueDomain.Add(i++, weighting.LocalName);
                // Each weighting's description is appended from its first newline onward, or in
                // full if it has none, with blank-line pairs removed.
                FrequencyWeightingItem.Description += "\n\n" + weighting.Description.Substring(weighting.Description.IndexOf('\n') != -1 ? weighting.Description.IndexOf('\n') : 0).Replace("\n\n", "");
            }
        }

        protected virtual async Task DoValueChangedCommand(object value)
        {
            var stringValue = value as string;
            if (stringValue != null && FrequencyWeightingItem.ValueDomain != null)
            {
                // If no domain entry has this text, the default pair is used and its key is null.
                var domainValue = FrequencyWeightingItem.ValueDomain.FirstOrDefault(kv => kv.Value == stringValue);
                var valueDomainValue = domainValue.Key;
                if (FrequencyWeightingItem.Value != valueDomainValue)
                {
                    if (SubGroupName == "BB")
                    {
                        // The new BB weighting is sent to every service concurrently, and the
                        // selection is then re-read from the master service rather than taken from
                        // the chosen text.
                        await Task.WhenAll(_webxiService.Select(p => p.SetFastBBFreqWeightAsync(stringValue))).ConfigureAwait(false);
                        SelectedConfigurationItem = GroupingItems.FirstOrDefault(g => g.LocalName == _webxiService.Master.GetFastBBFreqWeight());
                        ChangeSelectedItem(SelectedConfigurationItem?.LocalName);
                    }
                    else
                    {
                        // The weighting shown before the change is switched off first, and the
                        // chosen one is switched on afterwards, by running each item's own
                        // ValueChangedCommand with false and then true.
                        if (GroupingItems.Any(g=> g.LocalName == FrequencyWeightingItem.DisplayValue)) await (GroupingItems.First(g=> g.LocalName == FrequencyWeightingItem.DisplayValue).ValueChangedCommand as MvxAsyncCommand<object>).ExecuteAsync(false).ConfigureAwait(false);
                        var freqweightChanged = GroupingItems.First(g => g.LocalName == stringValue);
                        await (freqweightChanged.ValueChangedCommand as MvxAsyncCommand<object>).ExecuteAsync(true).ConfigureAwait(false);
                        SelectedConfigurationItem = freqweightChanged;
                        ChangeSelectedItem(SelectedConfigurationItem?.LocalName);
                    }
                }
            }
        }

        #region Item

        public ICommand ItemSelectedCommand
        {
            get
            {
                _itemSelectedCommand = _itemSelectedCommand ?? new MvxCommand<DORRIBEXConfigurationItem>(DoItemSelectedCommand);
                return _itemSelectedCommand;
            }
        }
        
        private void DoItemSelectedCommand(DORRIBEXConfigurationItem item)
        {
            // Only items with an unknown value unit open a detail page. An item without a path,
            // such as the selector built in ChangeSelectedItem, is passed as the object itself,
            // since there is no path to look it up by.
            if(item.ValueUnit == ValueUnit.Unknown)
                _navigationService.Navigate<DORRIBEXConfigurationItem, DORRIBEXConfigurationItemPrepareData>(new DORRIBEXConfigurationItemPrepareData { Path = item.Path, FrequencyWeightingItem = string.IsNullOrEmpty(item.Path) ? item : null });
        }

        #endregion

        public override void ViewAppeared()
        {
            // Only instances without a parent subscribe to master configuration events;
            // ViewDisappeared removes the subscription under the same condition.
            if (!HasParent) SubscribeEvents();
            if (_group != null)
            {
                _group.PropertyChanged += Group_PropertyChanged;
                // Called once by hand so that GroupName is copied from the group before any later
                // change is reported.
                Group_PropertyChanged(_group, new System.ComponentModel.PropertyChangedEventArgs(nameof(_group.GroupName)));
            }

            // Recomputed on each appearance, so the choices reflect weightings enabled or disabled
            // while the view was hidden.
            SetFrequencyWeightingValueDomain();
            base.ViewAppeared();
        }

        void Group_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if(e.PropertyName == nameof(_group.GroupName))
                GroupName = ((DORRIBEXConfigurationGroup)sender).GroupName;
        }

        public override void ViewDisappeared()
        {
           if (!HasParent) UnsubscribeEvents();
           if (_group != null) _group.PropertyChanged -= Group_PropertyChanged;
           base.ViewDisappeared();
        }
    }
}
