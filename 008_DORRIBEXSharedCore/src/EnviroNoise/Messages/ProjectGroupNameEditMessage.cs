/*
 * Messenger payload pairing a project group's former name with its new name. Both are get-only and
 * are set once by the constructor.
 */
using MvvmCross.Plugin.Messenger;

namespace DORRIBEX.Shared.Core.EnviroNoise.Messages
{
    public class ProjectGroupNameEditMessage : MvxMessage
    {
        public string FormerName { get; }
        public string NewGroupName { get; }

        public ProjectGroupNameEditMessage(object sender, string formerName, string newGroupName) : base(sender)
        {
            FormerName = formerName;
            NewGroupName = newGroupName;
        }
    }
}
