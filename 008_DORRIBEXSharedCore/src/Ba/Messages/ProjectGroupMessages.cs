/*
 * Messenger messages for project groups: one carries a group's former and new name after a rename,
 * and the other names the group just selected. Both are read-only once constructed.
 */
namespace DORRIBEX.Shared.Core.Ba.Messages;

using MvvmCross.Plugin.Messenger;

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

public class ProjectGroupSelectedMessage : MvxMessage
{
    public string SelectedGroupName { get; }

    public ProjectGroupSelectedMessage(object sender, string selectedGroupName) : base(sender)
    {
        SelectedGroupName = selectedGroupName;
    }
}
