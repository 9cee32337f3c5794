// Stand-in for the CSCore package, written from 011's callers (VolumeMixerController): the Windows
// Core Audio API is the host's audio device, so this is a plain stand-in. Without a Core Audio
// host there is no default endpoint: GetDefaultAudioEndpoint throws CoreAudioAPIException, as
// CSCore does when no device is found. The session objects hold the values set on them.
namespace CSCore.CoreAudioAPI
{
    public enum DataFlow { Render, Capture, All }

    public enum Role { Console, Multimedia, Communications }

    public class CoreAudioAPIException : Exception
    {
        public CoreAudioAPIException(string message) : base(message) { }
    }

    public abstract class ComObject : IDisposable
    {
        public bool IsDisposed { get; private set; }

        public virtual void Dispose() => IsDisposed = true;
    }

    public class MMDevice : ComObject
    {
    }

    public class MMDeviceEnumerator : ComObject
    {
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
            => throw new CoreAudioAPIException($"No {dataFlow} audio endpoint for role {role}: there is no Core Audio host.");
    }

    public class AudioSessionManager2 : ComObject
    {
        private readonly List<AudioSessionControl> _sessions = new();

        public static AudioSessionManager2 FromMMDevice(MMDevice device)
            => device == null ? throw new ArgumentNullException(nameof(device)) : new AudioSessionManager2();

        public AudioSessionEnumerator GetSessionEnumerator() => new(_sessions);
    }

    public class AudioSessionEnumerator : ComObject, IEnumerable<AudioSessionControl>
    {
        private readonly IReadOnlyList<AudioSessionControl> _sessions;

        internal AudioSessionEnumerator(IReadOnlyList<AudioSessionControl> sessions) => _sessions = sessions;

        public int Count => _sessions.Count;

        public IEnumerator<AudioSessionControl> GetEnumerator() => _sessions.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>An audio session of one process; QueryInterface gives its control or volume interface.</summary>
    public class AudioSessionControl : ComObject
    {
        private readonly ComObject[] _interfaces;

        public AudioSessionControl(int processId)
            => _interfaces = [new AudioSessionControl2 { ProcessID = processId }, new SimpleAudioVolume()];

        public T QueryInterface<T>() where T : ComObject
            => _interfaces.OfType<T>().FirstOrDefault() ?? throw new InvalidCastException($"The session does not support {typeof(T).Name}.");
    }

    public class AudioSessionControl2 : ComObject
    {
        public int ProcessID { get; internal set; }

        /// <summary>Disposing the interface leaves the session's state alone.</summary>
        public override void Dispose() { }
    }

    public class SimpleAudioVolume : ComObject
    {
        private float _masterVolume = 1f;

        /// <summary>0 to 1.</summary>
        public float MasterVolume
        {
            get => _masterVolume;
            set => _masterVolume = value is < 0f or > 1f ? throw new ArgumentOutOfRangeException(nameof(value)) : value;
        }

        public bool IsMuted { get; set; }

        public override void Dispose() { }
    }
}
