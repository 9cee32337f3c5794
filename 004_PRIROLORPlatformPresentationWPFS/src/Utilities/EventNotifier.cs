/*
 * Turns tracked button events and timed requests into EventNotifierChange notifications.
 * TrackEvent passes the event name as payload, and TrackRequest bundles its arguments into a
 * RequestInfo. DisableBKButtonIntercept is only stored, and nothing in this class reads it.
 */
using System;

namespace PRIROLOR.Platform.Presentation.WPFStyles.Utilities
{
    public class EventNotifier: IEventNotifier, IEventNotifierChange
    {
        private bool disableBKButtonIntercept = false;

        public EventNotifier() {}

        public void TrackEvent(string eventName)
        {
            this.OnEventNotifierChange(EventNotifierChangeEventType.ButtonOnClickEvent, eventName);
        }

        public void TrackRequest(string requestName, DateTimeOffset startTime, TimeSpan duration, Exception exception = null)
        {
            RequestInfo requestInfo = new RequestInfo(requestName, startTime, duration, exception);
            this.OnEventNotifierChange(EventNotifierChangeEventType.ButtonOnClickRequest, requestInfo);
        }

        public bool DisableBKButtonIntercept
        {
            get
            {
                return disableBKButtonIntercept;
            }
            set
            {
                disableBKButtonIntercept = value;
            }
        }

        public event EventNotifierEventHandler EventNotifierChange;

        /// <summary>
        /// With no subscribers nothing is raised, so tracking calls made before anyone subscribes
        /// are lost.
        /// </summary>
        protected virtual void OnEventNotifierChange(EventNotifierChangeEventType eventType, object eventObject)
        {
            if (EventNotifierChange != null)
                EventNotifierChange(this, new EventNotifierChangeEventArgs(eventType, eventObject));
        }
    }
}
