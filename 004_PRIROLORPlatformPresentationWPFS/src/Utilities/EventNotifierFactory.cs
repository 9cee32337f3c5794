/*
 * Lazily creates one EventNotifier on the first call and returns that same instance from every
 * later call.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles.Utilities
{
    public sealed class EventNotifierFactory
    {
        private static IEventNotifier m_eventNotifier;

        public static IEventNotifier GetEventNotifierInstance()
        {
            if (m_eventNotifier == null)
            {
                m_eventNotifier = new EventNotifier();
            }

            return m_eventNotifier;
        }
    }
}
