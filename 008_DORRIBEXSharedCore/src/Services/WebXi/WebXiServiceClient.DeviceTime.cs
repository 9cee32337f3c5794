/*
 * Compares the instrument's clock with this device's UTC clock and reads the configured regional
 * time zone, storing both results on the shared device information. The time node is requested
 * directly, with a local timestamp taken before and after the call. An offset is kept only when
 * that round trip takes under one second. The configuration groups are then flattened to find the
 * time zone item.
 */
using PRIROLOR.Platform.Communication.WebXi;
using DevExpress.Mvvm;
using Microsoft.Extensions.Logging;
using MvvmCross.Base;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.Services.WebXi
{
    public partial class WebXiServiceClient : MvxNotifyPropertyChanged, IWebxiServiceClient
    {
        [SuppressMessage("Style", "VSTHRD200:Use Async suffix for async methods")]
        private async Task IntializeDeviceTimeAsync(CancellationToken token)
        {
            DateTime beforeRequest = DateTime.UtcNow;
            var response = await _webXiClient.GetNodeAsync("/WebXi/Device/Time", WebXiRefreshMode.Direct, WebXiMetadataType.WebXi, token).ConfigureAwait(false);
            var timeNode = response;
            // The null-forgiving operator assumes the response is present; its value is turned
            // into a JSON string and parsed as a DateTime.
            DateTime instrumentTime = JsonConvert.DeserializeObject<DateTime>(Converter.ToJsonString(timeNode!.Value));
            DateTime afterRequest = DateTime.UtcNow;
            // The midpoint estimates when the instrument read its clock; for example, ticks 1000
            // and 1600 give 1300.
            DateTime requestTime = new DateTime((beforeRequest.Ticks + afterRequest.Ticks) / 2);
            if (afterRequest - beforeRequest < TimeSpan.FromSeconds(1))
            {
                // Example: a midpoint of 12:00:05 and an instrument time of 12:00:02 give 05 −
                // 02.5 = 2.5 s, which is kept; a result of 0.8 s is stored as zero.
                var offset = requestTime - (instrumentTime + TimeSpan.FromMilliseconds(500));
                DORRIBEXDeviceInformation.PhoneOffset = (Math.Abs(offset.TotalSeconds) > 1.0) ? offset : TimeSpan.Zero;
            }
            else // Request timing is unreliable. so we can't determine an offset.
            {
                DORRIBEXDeviceInformation.PhoneOffset = TimeSpan.Zero;
            }

            // Flatten gets a predicate that accepts every group and a selector for each group's
            // child groups, and the result is listed once for the lookups below.
            var configGroups = DORRIBEXConfiguration.Groups.Flatten(
                (configGroup) => true,
                (configGroup) => configGroup.Groups
            ).ToList();

            // Null when no group has the item; the null-conditional chain below carries that
            // through.
            DORRIBEXConfigurationGroup? regionalSettingsGroup = configGroups.FirstOrDefault(g => g.Items.Any(i => i.Name == "RegionalTimeZoneGMT"));
            var regionalTimeZoneItem = regionalSettingsGroup?.Items.FirstOrDefault(i => i.Name == "RegionalTimeZoneGMT");
            // A missing group, item or value passes an empty string, and only the tuple's second
            // element is used.
            DORRIBEXDeviceInformation.PhoneTimeZoneOffset = GetTimeZoneOffset((string?)regionalTimeZoneItem?.Value ?? "").Item2;
            // The int cast drops any fractional seconds.
            TimeZoneOffsetInSecs = (int)DORRIBEXDeviceInformation.PhoneTimeZoneOffset.TotalSeconds;
        }
    }
}
