/*
 * A bindable row for one receiving position in an SPC average: it holds either a single result
 * value or a spectrum with a selected frequency-band label, and it works out the level and status
 * to display from them. FrequencyValue and Status are computed each time they are read, so the
 * Spectrum, SingleValue and Frequency setters raise change notifications for those two properties
 * instead of for themselves. StatusClickedCommand raises StatusClickedEvent with the Status as it
 * is at the moment of the click.
 */
using System;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using MvvmCross.Commands;
using MvvmCross.Localization;

namespace DORRIBEX.Shared.Core.ViewModels
{
   public class SPCOverviewPositionModel : MvxNotifyPropertyChanged
    {
	    public MeasurementMetadata Measurement { get; set; }
	    public IProject Project { get; set; }
	    public IMvxTextProvider TextProvider { get; set; }

	    public SPCSingleValue Type { get; set; }
	    private CPBSpectrum _spectrum;

	    public CPBSpectrum Spectrum
	    {
		    get { return _spectrum; }
		    // No notification is raised for Spectrum itself; only the two derived values that
		    // bindings read are refreshed.
		    set
		    {
			    _spectrum = value;
			    RaisePropertyChanged("FrequencyValue");
			    RaisePropertyChanged("Status");
		    }
	    }

	    public SPCResultValue _singleValue;

	    public SPCResultValue SingleValue
	    {
		    get { return _singleValue; }
		    set
		    {
			    _singleValue = value;
			    RaisePropertyChanged("FrequencyValue");
			    RaisePropertyChanged("Status");
		    }
	    }


	    private string _positionName;

	    public string PositionName
	    {
		    get { return _positionName; }
		    set { SetProperty(ref _positionName, value); }
	    }

	    private MvxCommand _statusClickedCommand;

	    public MvxCommand StatusClickedCommand
	    {
		    get
		    {
			    // The command is created on first access and the same instance is returned
			    // afterwards.
			    return _statusClickedCommand ??
			           (_statusClickedCommand = new MvxCommand(StatusClicked));
		    }
	    }

	    private bool _selected;

	    public bool Selected
	    {
		    get { return _selected; }
		    set { SetProperty(ref _selected, value); }
	    }

	    private string _unit;

	    public string Unit
	    {
		    get { return _unit; }
		    set { SetProperty(ref _unit, value); }
	    }

	    private string _frequency;

	    public string Frequency
	    {
		    get { return _frequency; }
		    set
		    {
			    _frequency = value;
			    RaisePropertyChanged("FrequencyValue");
			    RaisePropertyChanged("Status");
		    }
	    }

	    /// <summary>
	    /// A SingleValue that has an axis descriptor wins. Otherwise the band index from the
	    /// frequency label is shifted by FirstValue to get an offset into Values; for example,
	    /// index 20 with FirstValue 5 reads Values[15]. A stored float.MinValue means no data and
	    /// is shown as NaN.
	    /// </summary>
	    public float FrequencyValue
	    {
		    get
		    {
			    if (SingleValue != null && SingleValue.AxisDescriptor != null)
				    return SingleValue.Value;

			    if (Spectrum == null || string.IsNullOrEmpty(Frequency) ||
				    this.Spectrum.AxisDescriptor == null)
				    return float.NaN;

			    int index = Spectrum.AxisDescriptor.IndexFromFrequency(Frequency);
			    return Spectrum.Values[index - Spectrum.AxisDescriptor.FirstValue] ==
			           float.MinValue
				    ? float.NaN
				    : Spectrum.Values[index - Spectrum.AxisDescriptor.FirstValue];
		    }
	    }

	    public long Status
	    {
		    get
		    {
			    // A SingleValue wins here even without an axis descriptor, unlike FrequencyValue.
			    // With no status array, frequency or axis, 0 is returned.
			    if (SingleValue != null)
				    return SingleValue.Status;

			    if (Spectrum?.Status == null || string.IsNullOrEmpty(Frequency) ||
				    Spectrum.AxisDescriptor == null)
				    return 0;

			    int index = Spectrum.AxisDescriptor.IndexFromFrequency(Frequency);
			    return Spectrum.Status[index - Spectrum.AxisDescriptor.FirstValue];
		    }
	    }

	    private int _numberOfDecimals;

	    public int NumberOfDecimals
	    {
		    get { return _numberOfDecimals; }
		    set { SetProperty(ref _numberOfDecimals, value); }
	    }

	    public int Position { get; set; }


	    private void StatusClicked()
	    {
		    StatusClickedEvent?.Invoke(this, Status);
	    }

	    public event EventHandler<long> StatusClickedEvent;
    }
}
