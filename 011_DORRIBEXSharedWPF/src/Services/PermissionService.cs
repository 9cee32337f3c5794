using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;
using DORRIBEX.Shared.Core.Services;

namespace DORRIBEX.Shared.WPF.Services
{
    /// <summary>
    /// Desktop side of IPermissionService: a Windows desktop program reaches the camera, microphone
    /// and pictures without a runtime permission prompt, so every check is granted and no dialog shows.
    /// </summary>
    public class PermissionService : IPermissionService
    {
        public Task<PermissionStatus> CheckCameraPermissionAsync(string missingPermissionText = "", bool ShowDialog = true) =>
            Task.FromResult(PermissionStatus.Granted);

        public Task<PermissionStatus> CheckMicrophonePermissionAsync(string missingPermissionText = "", bool ShowDialog = true) =>
            Task.FromResult(PermissionStatus.Granted);

        public Task<PermissionStatus> CheckPhotoPermissionAsync(string missingPermissionText = "", bool ShowDialog = true) =>
            Task.FromResult(PermissionStatus.Granted);
    }
}
