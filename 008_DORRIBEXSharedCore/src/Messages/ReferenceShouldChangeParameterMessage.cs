/*
 * Message telling subscribers that a reference should change for the given SuppFunc, with optional
 * flags for a switch to two instruments and for a changed microphone position.
 */
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using MvvmCross;
using MvvmCross.Plugin.Messenger;

namespace DORRIBEX.Shared.Core.Messages
{
    public class ReferenceShouldChangeParameterMessage : MvxMessage
    {
        /// <summary>
        /// Both flags default to false, so callers set only the ones that apply.
        /// </summary>
        public ReferenceShouldChangeParameterMessage(object sender, SuppFunc function, bool hasChangedToTwoInstrument = false, bool micPositionHasChanged = false) : base(sender)
        {
            Function = function;
            HasChangedToTwoInstrument = hasChangedToTwoInstrument;
            MicPositionHasChanged = micPositionHasChanged;
        }

        public SuppFunc Function { get; }
        public bool HasChangedToTwoInstrument { get; }

        public bool MicPositionHasChanged { get; }
    }
}
