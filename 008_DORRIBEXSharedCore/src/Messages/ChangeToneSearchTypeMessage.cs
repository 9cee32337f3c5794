/*
 * Messenger message carrying a new ToneSearchTypes value, exposed as ToneSearchChangedType and
 * fixed at construction.
 */
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Services;

namespace DORRIBEX.Shared.Core.Messages
{
    public class ChangeToneSearchTypeMessage : MvxMessage
    {
        public ChangeToneSearchTypeMessage(object sender, ToneSearchTypes toneSearchType)
            : base(sender)
        {
            ToneSearchChangedType = toneSearchType;
        }

        public ToneSearchTypes ToneSearchChangedType { get; }
    }
}
