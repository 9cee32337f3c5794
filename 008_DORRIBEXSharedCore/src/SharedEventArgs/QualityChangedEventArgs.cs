/*
 * Event data holding the connection quality before and after a change. The constructor takes the
 * previous value first and then the current one, the reverse of the property order.
 */
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Services;

namespace DORRIBEX.Shared.Core.SharedEventArgs
{
    public class QualityChangedEventArgs
    {
        public ConnectionQuality CurrentConnectionQuality { get; }
        public ConnectionQuality PreviousConnectionQuality { get; }

        public QualityChangedEventArgs(ConnectionQuality previous, ConnectionQuality current)
        {
            PreviousConnectionQuality = previous;
            CurrentConnectionQuality = current;
        }
    }
}
