/*
 * Message that updates the status bar with a frequency string and optional visibility flags for
 * the elapsed and position fields. It is published through a messenger resolved when the type is
 * initialized.
 */
using MvvmCross;
using MvvmCross.Plugin.Messenger;

namespace DORRIBEX.Shared.Core.Messages
{
    public class StatusBarFrequencyMessage : MvxMessage
    {
        /// <summary>
        /// Resolved from the IoC container during type initialization, which requires the messenger
        /// to be registered before first use.
        /// </summary>
        private static readonly IMvxMessenger MvxMessenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();

        public string Frequency { get; set; }

        /// <summary>
        /// Null leaves the choice to subscribers; true or false gives an explicit setting.
        /// </summary>
        public bool? HideElapsed { get; set; }
        public bool? HidePosition { get; set; }

        public StatusBarFrequencyMessage(object sender, string frequency, bool? hideElapsed, bool? hidePosition) : base(sender)
        {
            Frequency = frequency;
            HideElapsed = hideElapsed;
            HidePosition = hidePosition;
        }

        /// <summary>
        /// Frequency defaults to an empty string and both flags to null.
        /// </summary>
        public static void PublishStatuBarFrequency(object sender, string frequency = "", bool? hideElapsed = null, bool? hidePosition = null)
        {
            StatusBarFrequencyMessage message = new StatusBarFrequencyMessage(sender, frequency, hideElapsed, hidePosition);
            MvxMessenger.Publish(message);
        }
    }
}
