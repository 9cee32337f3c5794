/*
 * Lists one display string per service that the multi-service yields. When one is chosen, it
 * publishes that string in an InstrumentSelectedMessage and closes. The current choice is read
 * from a static SelectedParameter shared across all instances.
 */
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.ViewModels;

namespace DORRIBEX.Shared.Core.EnviroNoise.ViewModels;

public class SelectParameterInstrumentViewModel : BaseViewModel
{
    #region members
    
    private readonly IMvxMessenger _messenger;
    private readonly IMvxNavigationService _navigationService;
    private MvxCommand<string> _instrumentChosenCommand;
    #endregion
    
    public MvxObservableCollection<string> Instruments { get; }
    
    public SelectParameterInstrumentViewModel(IMvxTextProvider textProvider, IMultiWebXiService webService, IMvxMessenger messenger, IMvxNavigationService navigationService) : base(textProvider)
    {
        Name = GetText("Instrument");
        _messenger = messenger;
        _navigationService = navigationService;
        Instruments = new ();

        // The multi-service is enumerated for its per-instrument services. Each one's
        // serial-with-type is looked up on the multi-service itself to get the serial-and-nickname
        // text, and the list order follows the enumeration order.
        foreach (var webservice in webService)
        {
            Instruments.Add(webService.InstrumentIdentification(webservice.DORRIBEXDeviceInformation.SerialNumberWithType).SerialAndNickName);
        }
    }
    
    public static string SelectedParameter { get; set; }
    
    public string SelectedInstrument => SelectedParameter;

    public ICommand InstrumentChosenCommand => _instrumentChosenCommand
        ??= new MvxCommand<string>(InstrumentChosen);

    private void InstrumentChosen(string instrument)
    {
        _messenger.Publish(new InstrumentSelectedMessage(this, instrument));
        _navigationService.Close(this);
    }
}
