using System.Text.Json;
using System.Threading.Tasks;
using PRIROLOR.Platform.Communication.WebXi;
using MvvmCross.Plugin.Messenger;
using Newtonsoft.Json;
using SD = System.Diagnostics;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Helpers;

namespace DORRIBEX.Shared.Core.Services
{
    /// <summary>
    /// A Interface for the AudioStreamingService, which is a singleton service that can be used to stream audio from a WebXi device.
    /// </summary>
    public interface IAudioStreamingService : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Receives sequence data events from the WebXi client.
        /// </summary>
        void CollectAudioStream(SequenceDataEventArgs args);
        Task PlayAudioStream();
        void StopAudioStream();
        /// <summary>
        /// The client that audio streams from, according to the summary above.
        /// </summary>
        WebXiServiceClient AudioStreamMaster { get; }
        bool IsAudioStreaming { get; set; }
    }
}
