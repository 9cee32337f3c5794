/*
 * Messenger message for analyze clicks; its Cancel and Done flags tell plain analyze, cancel and
 * done apart. Each of the three static helpers builds one variant and publishes it through a
 * messenger shared by the type.
 */
using MvvmCross;
using MvvmCross.Plugin.Messenger;

namespace DORRIBEX.Shared.Core.Messages
{
    public class ClickAnalyzeMessage : MvxMessage
    {
        private static readonly IMvxMessenger MvxMessenger;

        public ClickAnalyzeMessage(object sender, bool cancel = false, bool done = false)
            : base(sender)
        {
            Cancel = cancel;
            Done = done;
        }

        /// <summary>
        /// Runs on first use of the type, so IoC must hold an IMvxMessenger before any helper is
        /// called.
        /// </summary>
        static ClickAnalyzeMessage()
        {
            MvxMessenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
        }

        public static void PublishClickAnalyzeMessage(object sender)
        {
            MvxMessenger.Publish(new ClickAnalyzeMessage(sender, false, false));
        }

        public static void PublishClickCancelAnalyzeMessage(object sender)
        {
            MvxMessenger.Publish(new ClickAnalyzeMessage(sender, true, false));
        }

        public static void PublishClickAnalyzeDoneMessage(object sender)
        {
            MvxMessenger.Publish(new ClickAnalyzeMessage(sender, false, true));
        }

        public bool Cancel { get; set; }
        public bool Done { get; set; }
    }
}
