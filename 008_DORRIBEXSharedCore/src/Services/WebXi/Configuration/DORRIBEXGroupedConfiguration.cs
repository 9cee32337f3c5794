/*
 * Holds a list of configuration groups plus statistics settings: logging period, broadband and CPB
 * bases, and percentiles. Searches ask each group in list order, and selecting a group opens that
 * group's page by name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.Core.Services.WebXi.Configuration;

public class DORRIBEXGroupedConfiguration : MvxViewModel
{
    private readonly IMvxNavigationService _navigationService;
    private MvxCommand<DORRIBEXConfigurationGroup> _groupSelectedCommand;
    private TimeSpan _statisticLoggingPeriod;
    private string _statBaseBB;
    private string _statBaseCPB;

    public ObservableCollection<DORRIBEXConfigurationGroup> Groups { get; } = [];

    public ICommand GroupSelectedCommand =>
        _groupSelectedCommand ??= new MvxCommand<DORRIBEXConfigurationGroup>(DoGroupSelectedCommand);

    public List<DORRIBEXConfigurationItem> FindItems(string path)
    {
        // Joins the FindItems results of each group in group order; a group returns only its own
        // direct match when it has one.
        return Groups.ToList().Select(group => group.FindItems(path)).ToList().SelectMany(itemList => itemList).ToList();
    }

    public DORRIBEXConfigurationItem FindItemFromName(string name)
    {
        // Returns the first match in group order, or null.
        foreach (var group in Groups)
        {
            var item = group.FindItemFromName(name);
            if (item != null) return item;
        }

        return null;
    }

    private async void DoGroupSelectedCommand(DORRIBEXConfigurationGroup group)
    {
        // Only the name is passed; the opened page finds the group in the master configuration
        // during Initialize.
        await _navigationService.Navigate<DORRIBEXConfigurationGroup, DORRIBEXConfigurationGroupPrepareData>(new DORRIBEXConfigurationGroupPrepareData { Name = group.GroupName })
            .ConfigureAwait(false);
    }

    public TimeSpan StatisticsLoggingPeriod
    {
        get => _statisticLoggingPeriod;
        set => this.SetProperty( ref _statisticLoggingPeriod, value);
    }

    public string StatBaseBB
    {
        get => _statBaseBB;
        set => this.SetProperty( ref _statBaseBB, value);
    }

    public string StatBaseCPB
    {
        get => _statBaseCPB;
        set => this.SetProperty(ref _statBaseCPB, value);
    }

    private short[] _percentiles;

    public DORRIBEXGroupedConfiguration( IMvxNavigationService navigationService)
    {
        _navigationService = navigationService;
    }

    /// <summary>
    /// The array reference is stored as given; changing its elements raises no notification.
    /// </summary>
    public short[] Percentiles
    {
        get => _percentiles;
        set => this.SetProperty( ref _percentiles, value);
    }
}
