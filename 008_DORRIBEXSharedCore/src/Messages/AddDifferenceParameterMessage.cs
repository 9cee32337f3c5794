/*
 * Message with no payload beyond its sender. Its static helper builds one and publishes it through
 * a messenger that the whole type shares.
 */
using MvvmCross;
using MvvmCross.Plugin.Messenger;

namespace DORRIBEX.Shared.Core.Messages
{
    public class AddDifferenceParameterMessage : MvxMessage
    {
        private static readonly IMvxMessenger MvxMessenger;

        public AddDifferenceParameterMessage(object sender)
            : base(sender)
        {
        }

        /// <summary>
        /// Runs on first use of the type, so the IoC container must already hold an IMvxMessenger
        /// by then.
        /// </summary>
        static AddDifferenceParameterMessage()
        {
            MvxMessenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
        }

        public static void PublishAddDifferenceParameterMessage(object sender)
        {
            MvxMessenger.Publish(new AddDifferenceParameterMessage(sender));
        }
    }
}
