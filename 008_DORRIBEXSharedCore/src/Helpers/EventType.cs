/*
 * Event kinds numbered from zero in declaration order, with PageView as the default and Track last
 * at ten; inserting a member shifts every later number.
 */
using DORRIBEX.Shared.Core.Messages;
using MvvmCross.Plugin.Messenger;
using MvvmCross;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Factories;
using System;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Helpers
{
    public enum EventType
    {
        PageView,
        Action,
        Exception,
        Information,
        Error,
        Event,
        Click,
        UiEvent,
        UserBehaviour,
        // Names the WPF settings and views use.
        ChangingAnalyticsStatus,
        Track
    }
}
