/*
 * Contracts for reporting UI activity: IEventNotifier records named events and timed requests with
 * an optional exception and holds a DisableBKButtonIntercept switch, while IEventNotifierChange
 * exposes an event whose handlers get EventNotifierChangeEventArgs. The enum tells button click
 * events from click requests.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles.Utilities
{
        public delegate void EventNotifierEventHandler(object sender, EventNotifierChangeEventArgs e);

        public enum EventNotifierChangeEventType
        {
            ButtonOnClickEvent,
            ButtonOnClickRequest
        }

        public interface IEventNotifier
        {
            void TrackEvent(string eventName);
            void TrackRequest(string requestName, DateTimeOffset startTime, TimeSpan timeSpan, Exception exception = null);
            bool DisableBKButtonIntercept { get; set; }
        }

        public interface IEventNotifierChange
        {
            event EventNotifierEventHandler EventNotifierChange;
        }
}
