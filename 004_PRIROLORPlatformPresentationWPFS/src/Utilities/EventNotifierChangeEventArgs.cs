/*
 * Immutable payload of an EventNotifierChange notification: the kind of event plus an untyped
 * object whose type depends on that kind.
 */
using System;

namespace PRIROLOR.Platform.Presentation.WPFStyles.Utilities
{
    public class EventNotifierChangeEventArgs : System.EventArgs
    {

        private EventNotifierChangeEventType eventType;
        private object eventObject;

        public EventNotifierChangeEventArgs(EventNotifierChangeEventType eventType, object eventObject)
        {
            this.eventType = eventType;
            this.eventObject = eventObject;
        }

        public virtual EventNotifierChangeEventType EventType
        {
            get
            {
                return this.eventType;
            }
        }

        /// <summary>
        /// From EventNotifier this is the event name string for ButtonOnClickEvent and a
        /// RequestInfo for ButtonOnClickRequest.
        /// </summary>
        public virtual object EventObject
        {
            get
            {
                return this.eventObject;
            }
        }
    }
}
