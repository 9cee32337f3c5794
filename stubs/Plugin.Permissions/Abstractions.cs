// Stand-in for the Plugin.Permissions package (not served on the registry): the permission status the
// shared core's IPermissionService answers with. The host implements that service and asks the system.
namespace Plugin.Permissions.Abstractions
{
    public enum PermissionStatus
    {
        /// <summary>Not asked yet.</summary>
        Unknown,
        Denied,
        Granted,
        /// <summary>Granted with restrictions the user cannot change.</summary>
        Restricted,
        /// <summary>Granted for part of the resource (e.g. some photos).</summary>
        Limited
    }
}
