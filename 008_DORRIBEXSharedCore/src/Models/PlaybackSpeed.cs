/*
 * Pairs a playback rate with its display label and offers a fixed list of five rates.
 */
namespace DORRIBEX.Shared.Core.Models
{
    public class PlaybackSpeed
    {
        public double Speed { get; set; }
        public string PrettyString { get; set; }

        /// <summary>
        /// The speeds are ordered from slowest to fastest, and the first entry is normal speed.
        /// </summary>
        public static PlaybackSpeed[] SupportedPlaybackSpeeds = [
                new PlaybackSpeed { PrettyString = "1.0x", Speed = 1 },
                new PlaybackSpeed { PrettyString = "1.25x", Speed = 1.25 },
                new PlaybackSpeed { PrettyString = "1.5x", Speed = 1.5 },
                new PlaybackSpeed { PrettyString = "2.0x", Speed = 2 },
                new PlaybackSpeed { PrettyString = "4.0x", Speed = 4 }
                ];
    }
}
