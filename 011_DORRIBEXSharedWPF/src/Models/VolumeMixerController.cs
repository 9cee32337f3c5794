/*
 * Sets the volume and mute state of audio sessions on the default render device that belong to
 * this process or to a given process id. SetVolume stores the request in fields, runs ThreadProc
 * on a new multithreaded-apartment thread and waits for it to finish. It then returns the flag
 * that ThreadProc set, which tells whether a session of the given process was found.
 */
using CSCore.CoreAudioAPI;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace DORRIBEX.Shared.WPF.Models
{
    public class VolumeMixerController
    {
        float _volume;
        bool _muted;
        private int _ffplayProcessId;
        private bool _ffplayProcessFound;

        /// <summary>
        /// Returns null instead of throwing when no default multimedia endpoint or session manager
        /// can be obtained.
        /// </summary>
        private static AudioSessionManager2 GetDefaultAudioSessionManager2(DataFlow dataFlow)
        {
            using (var enumerator = new MMDeviceEnumerator())
            {
                try
                {
                    using (var device = enumerator.GetDefaultAudioEndpoint(dataFlow, Role.Multimedia))
                    {
                        return AudioSessionManager2.FromMMDevice(device);
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        private void ThreadProc()
        {
            using (var sessionManager = GetDefaultAudioSessionManager2(DataFlow.Render))
            {
                if (sessionManager == null)
                {
                    // With no session manager the result is false and no volume is changed.
                    _ffplayProcessFound = false;
                    return;
                }
                using (var sessionEnumerator = sessionManager.GetSessionEnumerator())
                {
                    foreach (var session in sessionEnumerator)
                    {
                        using (var audioSessionControl2 = session.QueryInterface<AudioSessionControl2>())
                        {
                            // A session is changed if it belongs to this process or to the given
                            // process id, and only a match on the given id sets the found flag.
                            if (Process.GetCurrentProcess().Id == audioSessionControl2.ProcessID || _ffplayProcessId == audioSessionControl2.ProcessID)
                            {
                                if (_ffplayProcessId == audioSessionControl2.ProcessID)
                                    _ffplayProcessFound = true;
                                using (var simpleVolume = session.QueryInterface<SimpleAudioVolume>())
                                {
                                    simpleVolume.MasterVolume = _volume;
                                    simpleVolume.IsMuted = _muted;
                                }
                            }
                        }
                    }
                }
            }
        }

        public bool SetVolume(float volume, bool muted, int ffplayProcessId)
        {
            _ffplayProcessFound = false;
            _ffplayProcessId = ffplayProcessId;
            _volume = volume;
            _muted = muted;
            // The fields are written before Start and read only after Join, so the thread sees the
            // inputs and the caller sees its result. Join blocks until every session has been
            // visited.
            var t = new Thread(ThreadProc);
            t.SetApartmentState(ApartmentState.MTA);
            t.Start();
            t.Join();
            return _ffplayProcessFound;
        }
    }
}
