/*
 * Checks camera, microphone and photo permissions asynchronously, each returning a
 * PermissionStatus. Every check takes optional missing-permission text, and ShowDialog defaults to
 * true.
 */
using Plugin.Permissions.Abstractions;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.Services
{
    public interface IPermissionService
    {
        Task<PermissionStatus> CheckCameraPermissionAsync(string missingPermissionText = "" , bool ShowDialog = true);
        Task<PermissionStatus> CheckMicrophonePermissionAsync(string missingPermissionText = "", bool ShowDialog = true);
        Task<PermissionStatus> CheckPhotoPermissionAsync(string missingPermissionText = "", bool ShowDialog = true);

    }
}
