/*
 * Read-only record of one tracked request: its name, when it started, how long it took and an
 * optional exception. EventNotifier.TrackRequest builds it and delivers it as the event payload.
 */
using System;

namespace PRIROLOR.Platform.Presentation.WPFStyles.Utilities
{
    public class RequestInfo
    {
        private string requestName;
        private DateTimeOffset startTime;
        /// <summary>
        /// Exposed through the Duration property.
        /// </summary>
        private TimeSpan timeSpan;
        /// <summary>
        /// Null when the caller passed no exception.
        /// </summary>
        private Exception exception;

        public RequestInfo(string requestName, DateTimeOffset startTime, TimeSpan timeSpan, Exception exception = null)
        {
            this.requestName = requestName;
            this.startTime = startTime;
            this.timeSpan = timeSpan;
            this.exception = exception;
        }

        public string RequestName
        {
            get { return requestName; }
        }

        public DateTimeOffset StartTime
        {
            get { return startTime; }
        }

        public TimeSpan Duration
        {
            get { return timeSpan; }
        }

        public Exception Exception
        {
            get { return exception; }
        }
    }
}
