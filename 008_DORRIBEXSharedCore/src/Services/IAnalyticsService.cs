/*
 * Contract for sending exceptions and events to analytics; by default, TrackException treats the
 * exception as handled.
 */
using DORRIBEX.Shared.Core.Helpers;
using System;

namespace DORRIBEX.Shared.Core.Services
{
    public interface IAnalyticsService
    {
        bool IsEnabled { get; set; }

        void TrackException(Exception anException, string message = null, string category = null, bool handled = true);
        void TrackEvent(AnalyticsModel model);
    }
}
