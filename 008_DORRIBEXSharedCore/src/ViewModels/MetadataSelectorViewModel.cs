
/*
 * Builds the list of metadata entries from the master configuration's group tree and lets the user
 * open an editor for each one. The constructor sets the title and fills Items once, so the
 * configuration must already be loaded when the view model is created. Selecting an item navigates
 * to an editor chosen by whether its value is text-editable and by its unit. Exiting closes the
 * view and then publishes a message carrying this view model.
 */
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;

using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;

using System.Collections.ObjectModel;
using System.Windows.Input;

using static DORRIBEX.Shared.Core.Services.WebXi.Configuration.DORRIBEXConfigurationItem;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class MetadataSelectorViewModel : BaseViewModel
    {
        public readonly IMultiWebXiService WebxiService;
        private readonly IMvxNavigationService _navigationService;
        /// <summary>
        /// Path suffix of the flag item whose value "1" marks a subgroup for inclusion in the list.
        /// </summary>
        private const string MetadataGroupname = "Metadata";
        private MvxAsyncCommand _exitMetadataSelectorCommand;
        private readonly IMvxMessenger _messenger;

        public string Title { get; set; }

        public MetadataSelectorViewModel(IMvxTextProvider textProvider,
            IMvxNavigationService navigationService, IMultiWebXiService webxiService, IMvxMessenger messenger) : base(textProvider)
        {
            WebxiService = webxiService;
            _navigationService = navigationService;
            _messenger = messenger;
            Title = GetText("DefineMetadata");
            PopulateMetadataItems();
        }

        /// <summary>
        /// Created on first access and reused afterwards, so bindings always see the same command
        /// instance.
        /// </summary>
        public ICommand ExitMetadataSelectorCommand =>
            _exitMetadataSelectorCommand ?? (_exitMetadataSelectorCommand = new MvxAsyncCommand(() => DoExitMetadataSelectorCommandAsync()));

        public async Task DoExitMetadataSelectorCommandAsync()
        {
            await _navigationService.Close(this);
            // Published only after Close has completed, with this view model as sender.
            _messenger.Publish(new Messages.MetaDataAddedMessage(this));

        }


        private MvxCommand<MetadataOverviewConfigurationItem> _itemSelectedCommand;

        public ICommand ItemSelectedCommand =>
            _itemSelectedCommand ??
            (_itemSelectedCommand = new MvxCommand<MetadataOverviewConfigurationItem>(DoItemSelectedCommand));

        private ObservableCollection<MetadataOverviewConfigurationItem> _items;

        public ObservableCollection<MetadataOverviewConfigurationItem> Items
        {
            get => _items;
            set => SetProperty(ref _items, value);

        }

        /// <summary>
        /// TextEditable is checked before the unit, so a text-editable item always opens the text
        /// editor whatever its unit.
        /// </summary>
        private async void DoItemSelectedCommand(MetadataOverviewConfigurationItem ConfItem)
        {
                    if (ConfItem.Value.TextEditable)
            {
                await _navigationService.Navigate<DORRIBEXTextEditableConfigurationItem, DORRIBEXConfigurationItemPrepareData>(
                    new DORRIBEXConfigurationItemPrepareData() { Path = ConfItem.Value.Path }).ConfigureAwait(false);
            }
            else
            {
                // Only no unit, time and day units lead anywhere; any other unit makes the selection do
                // nothing.
                switch (ConfItem.Value.ValueUnit)
                {
                    case ValueUnit.Unknown:
                        // Items without a unit open the generic editor with HideDone set; the
                        // other editors receive only the path.
                        await _navigationService.Navigate<DORRIBEXConfigurationItem, DORRIBEXConfigurationItemPrepareData>(
                            new DORRIBEXConfigurationItemPrepareData() { Path = ConfItem.Value.Path, HideDone = true }).ConfigureAwait(false);
                        break;
                    case ValueUnit.Time:
                    case ValueUnit.Days:
                        await _navigationService.Navigate<DORRIBEXRelativeTimeConfigurationItem, DORRIBEXConfigurationItemPrepareData>(
                            new DORRIBEXConfigurationItemPrepareData() { Path = ConfItem.Value.Path }).ConfigureAwait(false);
                        break;
                }
            }
        }

        /// <summary>
        /// Each call replaces Items with a new collection rather than clearing the old one.
        /// </summary>
        public void PopulateMetadataItems()
        {
            Items = new ObservableCollection<MetadataOverviewConfigurationItem>();
            // Dropping groups with null or empty Items is what lets the next query call First() on
            // every remaining group.
            var metaData = WebxiService.Master.DORRIBEXConfiguration.Groups
                .Where(x => x.Items != null && x.Items.Count() != 0);


            //now get all subgroups of the items
            DORRIBEXConfigurationGroup? metadataGroupAll = metaData.FirstOrDefault(x => x.Items.First().Path.EndsWith("MetadataAll"));
            // Without a group whose first item path ends in "MetadataAll", Items stays empty.
            if (metadataGroupAll != null)
            {
                IEnumerable<DORRIBEXConfigurationGroup> items = metadataGroupAll.Groups.Flatten(
                    configurationGroup => true, configurationGroup => configurationGroup.Groups);
                // Only the direct subgroups of that group are examined; nested groups are not
                // visited here.
                foreach (DORRIBEXConfigurationGroup group in metadataGroupAll.Groups)
                {
                    // The flag is compared through ToString(), so a value of 1 matches whether it
                    // is stored as a number or as the string "1".
                    if (group.Items.FirstOrDefault(c =>
                            c.Path.EndsWith(MetadataGroupname)).Value
                            .ToString() == "1")
                    {
                        // The display name comes from the subgroup's item whose path ends with
                        // "Name".
                        var name = group.Items.FirstOrDefault(c => c.Path.EndsWith("Name")).Value.ToString();
                        var item = FindItemByType(group.Items.ToList());
                        // Subgroups whose type code maps to no value item are left out of the
                        // list.
                        if (item != null)
                            Items.Add(new MetadataOverviewConfigurationItem(name, item));
                    }
                }
                // Raised after all additions so bindings refresh once the filled collection is
                // complete.
                RaisePropertyChanged(nameof(Items));
            }
        }



        /// <summary>
        /// Reads the code from the item whose path ends with "Type" and maps it to a suffix: "0"
        /// gives Text, "1" Picklist, "2" Number. For code "1" it returns the first item whose path
        /// ends with "Picklist". Any other code returns null, as does a missing item with the
        /// chosen suffix.
        /// </summary>
        private DORRIBEXConfigurationItem? FindItemByType(List<DORRIBEXConfigurationItem> items)
        {
            var string1 = items.FirstOrDefault(c => c.Path.EndsWith("Type")).Value.ToString();
            var valuetype = string.Empty;
            switch (string1)
            {
                case "0":
                    valuetype = "Text";
                    break;
                case "1":
                    valuetype = "Picklist";
                    break;
                case "2":
                    valuetype = "Number";
                    break;
                default:
                    valuetype = string.Empty;
                    break;
            }
            if (valuetype == string.Empty)
                return null;
            return items.FirstOrDefault(c => c.Path.EndsWith(valuetype));

        }
    }
}
