using Newtonsoft.Json;
using MvvmCross;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using System;

namespace DORRIBEX.Shared.Core.Services
{
    public class InputStatusService : MvxNotifyPropertyChanged, IInputStatusService
    {


        /// <summary>
        /// The subscription token is held in a field. A messenger that keeps only weak references
        /// would drop the handler if the token were collected.
        /// </summary>
        public InputStatusService()
        {
            _token = Mvx.IoCProvider.Resolve<MvvmCross.Plugin.Messenger.IMvxMessenger>()?
                             .Subscribe<DorribexStatusMessage>(DORRIBEXStatusChanged);
        }



        #region Fields



        private readonly MvvmCross.Plugin.Messenger.MvxSubscriptionToken _token;
        InputState _latchedOverload = InputState.Normal;
       
        InputState _inputState = InputState.Normal;
        #endregion

        #region PublicProperties
        /// <summary>
        /// LatchedOverload - after a potential overload event in case we need to switch the exposed
        /// state into overload before data settles back in to a valid input state
        /// </summary>
        InputState LatchedOverload
        {
            get => _latchedOverload;
            set
            {
                _latchedOverload = value;
                // A latched overload only takes effect while the exposed state is not already
                // Overload. This means Overload set elsewhere is never overwritten from here, and
                // a cleared latch cannot pull it back to Normal.
                if (InputState != InputState.Overload)
                    InputState = LatchedOverload;
            }
        }


        public InputState InputState
        {
            get => _inputState;
            set => SetProperty(ref _inputState, value); 
        }
        #endregion

        /// <summary>
        /// Each field is applied only when it is present in the message, so a partial status update
        /// leaves the other parts of the state unchanged.
        /// </summary>
        private void DORRIBEXStatusChanged(DorribexStatusMessage message)
        {
           
            DorribexStatus dorribexStatus = message.DORRIBEXStatus;

            if (dorribexStatus.LatchedOverload != null)//if this entry exists in the json data
            {
                LatchedOverload = (dorribexStatus.LatchedOverload.Value > 0) ? InputState.Overload : InputState.Normal;
            }

            if (dorribexStatus.DataValidity != null)//if this entry exists in the json data
            {
                // Bit 2 of DataValidity marks a terminated input and takes priority over any
                // latched overload. For example, a value of 3 gives Terminated, while 1 with the
                // latch set gives Overload.
                InputState = (dorribexStatus.DataValidity.Value & 2L) > 0 ? InputState.Terminated :
                    (int)LatchedOverload > 0 ? InputState.Overload : InputState.Normal;
            }
            //If the start date exists
            if (dorribexStatus.StartTime != null)
            {
                //Convert start date from unix time with seconds
                DateTime measureStartDateTime = DateTimeOffset.FromUnixTimeSeconds(dorribexStatus.StartTime.Value).UtcDateTime;

                //If no valid start time has been set then set normal
                if (measureStartDateTime.Year <= 1970)
                    InputState = InputState.Normal;
            }
        }


    }
}
