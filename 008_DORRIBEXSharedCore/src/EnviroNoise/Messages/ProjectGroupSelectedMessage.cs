/*
 * Messenger payload carrying the name of the selected project group, set once by the constructor
 * and read-only afterwards.
 */
using MvvmCross.Plugin.Messenger;

namespace DORRIBEX.Shared.Core.EnviroNoise.Messages
{
    public class ProjectGroupSelectedMessage : MvxMessage
    {
        public string SelectedGroupName { get; }

        public ProjectGroupSelectedMessage(object sender, string selectedGroupName) : base(sender)
        {
            SelectedGroupName = selectedGroupName;
        }
    }
}
