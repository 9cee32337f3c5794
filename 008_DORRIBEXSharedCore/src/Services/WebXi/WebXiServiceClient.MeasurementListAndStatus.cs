/*
 * Reads the device's measurement tree and its status outputs over WebXi.
 * ReadMeasurementsDatesAsync lists the day nodes under DataNodePath newest first, pages them by
 * start date and count, and takes per-day counts from CountMeasurements or from a previous
 * collection. ReadMeasurementsDataAsync then turns a day's measurement nodes into metadata through
 * ParseMeasurementMetadata. CountMeasurements and ReadMeasurementsDataAsync filter children by the
 * same device-type and environment rules, so a day's count matches the entries it loads.
 * ReadStatusAsync caches the last outputs node and its fetch time in fields, so a read made while
 * the connection is lost can reuse it and extrapolate elapsed time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using PRIROLOR.Platform.Communication.WebXi;
using MvvmCross.ViewModels;
using Serilog;
using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using Microsoft.Extensions.Logging;

namespace DORRIBEX.Shared.Core.Services.WebXi
{
    public partial class WebXiServiceClient : MvxNotifyPropertyChanged, IWebxiServiceClient
    {
        /// <summary>
        /// Returns null when there is no client or no connection, and (false, empty collection)
        /// when the data node cannot be fetched. Otherwise it returns whether more days remain
        /// beyond the page, together with the page of days, newest first.
        /// </summary>
        public async Task<Tuple<bool, MvxObservableCollection<MeasurementData>>> ReadMeasurementsDatesAsync(MvxObservableCollection<MeasurementData> oldCollection = null, bool loadMeasurementCount = true, DateTime startDate = default, int count = 25)
        {
            if (_webXiClient == null || !Connected)
            {
                return null;
            }

            var measurementCollection = new List<MeasurementData>();

            IWebXiClientNode dataNode;
            try
            {
                dataNode = await _webXiClient.GetNodeAsync(DataNodePath, WebXiRefreshMode.RefreshChildren, WebXiMetadataType.All).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return new Tuple<bool, MvxObservableCollection<MeasurementData>>(false, new MvxObservableCollection<MeasurementData>());
            }

            var couldLoadMore = false;
            var datesAndNodes = new Dictionary<DateTime, IWebXiNode>();

            foreach (var node in dataNode.Children)
            {
                // Two names that parse to the same date make Add throw, and that exception is not
                // caught in this method.
                if (DateTime.TryParseExact(node.Name, DorribexDateTimeStringFormatDay, CultureInfo.CurrentCulture, DateTimeStyles.None, out var date))
                {
                    datesAndNodes.Add(date, node);
                }
                else
                {
                    // Every unparsable day name maps to the same default key, so only the last
                    // such node is kept.
                    datesAndNodes[new DateTime()] = node;
                }
            }

            List<IWebXiNode> itemsToTake;
            // Only days strictly before startDate are kept, so passing the oldest date of one page
            // returns the next older page. OrderBy followed by Reverse sorts descending, which
            // puts the default key (DateTime.MinValue) last.
            if (startDate != default)
            {
                itemsToTake = datesAndNodes
                    .Where(p => p.Key < startDate)
                    .OrderBy(p => p.Key)
                    .Reverse()
                    .Select(p => p.Value)
                    .ToList();
            }
            else
            {
                itemsToTake = datesAndNodes
                    .OrderBy(p => p.Key)
                    .Reverse()
                    .Select(p => p.Value)
                    .ToList();
            }

            // A negative count takes every day. For example, with 40 days and count 25,
            // couldLoadMore becomes true and the 25 newest days are kept. With count 0, nothing is
            // kept, and couldLoadMore is true if any day exists.
            if (count >= 0)
            {
                couldLoadMore = itemsToTake.Count > count;
                itemsToTake = itemsToTake.Take(count).ToList();
            }

            foreach (var childNode in itemsToTake)
            {
                var measurementData = new MeasurementData();
                try
                {
                    measurementData.NodePath = childNode.Path;

                    // The date is rebuilt by splitting the name on '_' into year, month and day. A
                    // name that does not split or parse that way throws here, is logged, and that
                    // day is left out of the result.
                    var dateParts = childNode.Name.Split('_');
                    measurementData.Date = new DateTime(int.Parse(dateParts[0]), int.Parse(dateParts[1]), int.Parse(dateParts[2]));

                    measurementData.Entries = new MvxObservableCollection<MeasurementMetadata>();
                }
                catch (Exception e)
                {
                    _log.LogWarning("Failed to parse top level node: Date " + e.Message);
                    continue;
                }

                if (loadMeasurementCount)
                {
                    // A count already held in oldCollection for the same NodePath is reused, so
                    // only days that are new since the last read cost a WebXi call.
                    if ((oldCollection == null || !oldCollection.Any(m => m.NodePath == measurementData.NodePath)))
                    {
                        measurementData.MeasurementCount = await CountMeasurements(measurementData.NodePath).ConfigureAwait(false);
                    }
                    else
                    {
                        measurementData.MeasurementCount =
                            oldCollection.First(m => m.NodePath == measurementData.NodePath).MeasurementCount;
                    }
                }

                measurementCollection.Add(measurementData);

                // Days that were loaded before are loaded again. Each new entry copies Checked
                // from the old entry with the same TopNodePath, and entries with no match become
                // unchecked, so the selection survives a refresh.
                if (oldCollection is not null && oldCollection.Any(m => m.NodePath == measurementData.NodePath && m.Loaded == true))
                {
                    await ReadMeasurementsDataAsync(measurementData).ConfigureAwait(false);
                    MeasurementData oldNode = oldCollection?.FirstOrDefault(n => n.NodePath == measurementData.NodePath);

                    if (oldNode != null)
                    {
                        foreach (var entry in measurementData.Entries)
                        {
                            entry.Checked = oldNode.Entries.Any(e => e.TopNodePath == entry.TopNodePath) ? oldNode.Entries.FirstOrDefault(e => e.TopNodePath == entry.TopNodePath).Checked : false;
                        }
                    }
                }
            }

            // The list is sorted again by the parsed Date rather than by the dictionary key.
            var listOfDates = new MvxObservableCollection<MeasurementData>(measurementCollection.OrderByDescending(entry => entry.Date).ToList());

            // Read first date's measurement items directly
            if (oldCollection == null && startDate == default)
            {
                // On the first read (no old collection and no start date), the newest day's
                // entries are loaded. When counts were loaded, this is the newest day with at
                // least one measurement. If no day qualifies, null is passed and
                // ReadMeasurementsDataAsync returns at once.
                await ReadMeasurementsDataAsync(listOfDates.FirstOrDefault(m => !loadMeasurementCount || m.MeasurementCount > 0)).ConfigureAwait(false);
            }

            return new Tuple<bool, MvxObservableCollection<MeasurementData>>(couldLoadMore, listOfDates);
        }

        /// <summary>
        /// Counts a day's measurement children without parsing them. A missing client or any
        /// exception gives 0, and a day counted as 0 is skipped by the first-read load in
        /// ReadMeasurementsDatesAsync.
        /// </summary>
        private async Task<int> CountMeasurements(string dataNodePath)
        {
            var count = 0;
            var modeConverter = new MeasurementModeToBoolConverter();

            IWebXiClientNode dataNode;
            try
            {
                if (_webXiClient == null)
                {
                    return 0;
                }

                dataNode = await _webXiClient.GetNodeAsync(dataNodePath, WebXiRefreshMode.RefreshChildren, WebXiMetadataType.All)
                    .ConfigureAwait(false);

                foreach (var node in dataNode.Children)
                {
                    // A device type containing "2245" counts every child. Otherwise the last
                    // character of the node path decides: Office excludes '8', and other
                    // environments exclude '2', '5' and '8'. For example, a path ending in '7' is
                    // counted and one ending in '8' never is.
                    if (DORRIBEXDeviceInformation.Type.Contains("2245"))
                    {
                        count++;
                        continue;
                    }
                    if (_appDetails.BkEnvironment == BkEnvironment.Office)
                    {
                        if (node.Path.Last().ToString() != "8")
                        {
                            count++;
                        }
                    }
                    else
                    {
                        if (node.Path.Last().ToString() != "2" &&
                            node.Path.Last().ToString() != "5" &&
                            node.Path.Last().ToString() != "8")
                        {
                            count++;
                        }
                    }
                }
            }
            catch
            {
                return 0; // On error return 0
            }

            return count;
        }

        /// <summary>
        /// Does nothing without a client, a connection or data. Exceptions from GetNodeAsync are
        /// not caught here and reach the caller. Loaded is set before the children are parsed.
        /// </summary>
        public async Task ReadMeasurementsDataAsync(MeasurementData measurementData)
        {
            if (_webXiClient == null || !Connected || measurementData == null)
            {
                return;
            }
            var dateNode = await _webXiClient.GetNodeAsync(measurementData.NodePath, WebXiRefreshMode.RefreshBranch, WebXiMetadataType.All)
                .ConfigureAwait(false);

            measurementData.Loaded = true;
            var entries = new List<MeasurementMetadata>();
            foreach (var measurementNode in dateNode.Children)
            {
                // The same filter as in CountMeasurements, so the loaded entries agree with the
                // count shown for the day.
                if (DORRIBEXDeviceInformation.Type.Contains("2245"))
                {
                    entries.Add(ParseMeasurementMetadata(measurementNode));
                    continue;
                }
                if (_appDetails.BkEnvironment == BkEnvironment.Office)
                {
                    if (measurementNode.Path.Last().ToString() != "8")
                        entries.Add(ParseMeasurementMetadata(measurementNode));
                }
                else
                {
                    if (measurementNode.Path.Last().ToString() != "2" &&
                        measurementNode.Path.Last().ToString() != "5" &&
                        measurementNode.Path.Last().ToString() != "8")
                        entries.Add(ParseMeasurementMetadata(measurementNode));
                }
            }

            // Entries are ordered by MeasurementNumber, highest first, and replace any earlier
            // Entries collection.
            measurementData.Entries = new MvxObservableCollection<MeasurementMetadata>(entries.OrderByDescending(entry => entry.MeasurementNumber).ToList());
        }

        /// <summary>
        /// Returns null for a missing node or a FrontendException. Other exceptions propagate to
        /// the caller.
        /// </summary>
        public async Task<MeasurementMetadata> ParseMeasurementMetadataAsync(string measurementPath)
        {
            try
            {
                var node = await _webXiClient.GetNodeAsync(measurementPath, WebXiRefreshMode.RefreshChildren, WebXiMetadataType.Value)
                                             .ConfigureAwait(false);
                if (node == null)
                    return null;

               return ParseMeasurementMetadata(node);
            }
            catch (FrontendException)
            {
            }
            return null;
        }

        /// <summary>
        /// Sums the sizes of the file children, each read from a string value of the form "File:
        /// &lt;bytes&gt;". For example, "File: 2048" and "File: 512" give 2560. A child whose value
        /// is not such a string adds nothing, because the failure is swallowed.
        /// </summary>
        public async Task<long> GetMeasurementSizeAsync(string measurementPath)
        {
            var size = (long)0;

            var node = await _webXiClient.GetNodeAsync(measurementPath, WebXiRefreshMode.RefreshChildren, WebXiMetadataType.Value)
                                        .ConfigureAwait(false);

            if (node == null)
                return size;

            foreach (var file in node.Children)
            {
                try
                {
                    size += long.Parse(((string)file.Value).Replace("File: ", ""));
                }
                catch
                {
                }
            }

            return size;
        }

        /// <summary>
        /// Parses the metadata of a measurement from one WebXi node.
        /// </summary>
        /// <param name="measurementNode">The node of the measurement node that shall be parsed.</param>
        private static MeasurementMetadata ParseMeasurementMetadata(IWebXiNode measurementNode)
        {
            var entry = new MeasurementMetadata();
            var topNodePath = measurementNode.Path;

            // The name is split on '$' into creation time, elapsed time (with '_' standing for
            // ':') and measurement number. For example, a middle part "01_02_03" becomes 1 h 2 min
            // 3 s, and a third part "7" becomes number 7. Each field is set only if its part
            // parses; otherwise it keeps its default.
            var nodeName = measurementNode.Name.Split('$');
            entry.TopNodePath = topNodePath;

            if (nodeName.Length > 2)
            {
                var parsedMeasurementNumber = int.TryParse(nodeName[2], out var measurementNumber);
                if (parsedMeasurementNumber)
                {
                    entry.MeasurementNumber = measurementNumber;
                }

                var parsedCreationTime = DateTime.TryParseExact(nodeName[0], DorribexDateTimeStringFormatCombined, CultureInfo.CurrentCulture, DateTimeStyles.None, out var creationTime);
                if (parsedCreationTime)
                {
                    entry.CreationTime = creationTime;
                }

                var parsedElapsedTime = TimeSpan.TryParse(nodeName[1].Replace("_", ":"), out var elapsedTime);
                if (parsedElapsedTime)
                {
                    entry.ElapsedTime = elapsedTime;
                }
            }
            else
            {
                // A name with fewer than three parts gets number 1, the current local time and one
                // second of elapsed time.
                entry.MeasurementNumber = 1;
                entry.CreationTime = DateTime.Now;
                entry.ElapsedTime = TimeSpan.FromSeconds(1);
            }
            // Every child except ".." is taken as a file path.
            entry.FilePaths = measurementNode.Children
                .Where(node => node.Name != "..")
                .Select(fileNode => fileNode.Path)
                .ToList();
            return entry;
        }

        public async Task<DorribexStatus> ReadStatusAsync(CancellationToken? cancellationToken = null, bool forceRefresh = false)
        {
            var dorribexStatus = new DorribexStatus();
            // The method returns an empty status early only when it is neither connected nor
            // connecting and has no client. With a client present, it goes on to try the read.
            if (!Connected && !_connecting)
            {
                if (_webXiClient is null) return dorribexStatus;
            } 
            var gotFreshNode = false;

            IWebXiClientNode outputsNode;
            // The node is fetched only when the connection quality is neither temporarily lost nor
            // unconnected, or when a refresh is forced. A successful fetch refreshes the cache and
            // its timestamp. A failed or skipped fetch falls back to the cached node, which may be
            // null, and then no status fields are set.
            if (ConnectionQuality
                is not ConnectionQuality.ConnectionTemporarilyLost
                and not ConnectionQuality.Unconnected
                || forceRefresh == true)
            {
                try
                {
                    // Note: We need to refresh the node manually as the value will not update automatically
                    outputsNode = await _webXiClient.GetNodeAsync(OutputsNodePath, WebXiRefreshMode.RefreshBranch,
                            WebXiMetadataType.Value, cancellationToken ?? _nodeCancellationSource.Token)
                        .ConfigureAwait(false);

                    _lastStatusTimespan = DateTime.Now;
                    _lastClientNode = outputsNode;
                    gotFreshNode = true;
                }
                catch
                {
                    outputsNode = _lastClientNode;
                }
            }
            else
            {
                outputsNode = _lastClientNode;
            }

            TimeSpan offset;
            if (outputsNode != null && outputsNode.Children != null)
            {
                foreach (var node in outputsNode.Children)
                {
                    switch (node.Name)
                    {
                        case "ElapsedTime":
                            // The seconds are held in the upper 32 bits of the value. For a cached
                            // node, the seconds since the last successful fetch are added. For
                            // example, a value of 90 << 32 from a cache that is 10 s old gives
                            // 100.
                            dorribexStatus.ElapsedTime = new DORRIBEXIntParameter
                            {
                                Name = node.Name,
                                Value = gotFreshNode ? (long)node.Value >> 32 : ((long)node.Value >> 32) + (long)Math.Round((DateTime.Now - _lastStatusTimespan).TotalSeconds)
                            };
                            break;
                        case "StartTime":
                            var strDateTime = node.Value.ToString();
                            // DateTime subtraction ignores Kind, so this gives the seconds from
                            // 1970-01-01 to the UTC start time. A value that DateTime.Parse cannot
                            // read throws out of ReadStatusAsync.
                            var dateTime = DateTime.Parse(strDateTime).ToUniversalTime();
                            var utcStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Local);
                            dorribexStatus.StartTime = new DORRIBEXIntParameter
                            {
                                Name = node.Name,
                                Value = (long)(dateTime - utcStart).TotalSeconds
                            };
                            var offsetNode = outputsNode.Children.FirstOrDefault(n => n.Name == "TimeZone");
                            // The device's TimeZone sibling shifts the start time. For example,
                            // "GMT+02:00" adds 7200 s. If the offset is missing or unparsable,
                            // TimeZoneOffsetInSecs is added instead.
                            var (gotOffset, timeZoneData) = GetTimeZoneOffset((string)offsetNode?.Value ?? string.Empty);
                            offset = timeZoneData;
                            dorribexStatus.StartTime.Value += gotOffset ? (int)offset.TotalSeconds : TimeZoneOffsetInSecs;
                            break;
                        case "MeasurementCounter":
                            dorribexStatus.MeasurementCount = new DORRIBEXIntParameter()
                            {
                                Name = node.Name,
                                Value = Convert.ToInt64(node.Value)
                            };
                            // The count is also kept in _currentMeasurementCount for later use by
                            // the client.
                            _currentMeasurementCount = dorribexStatus.MeasurementCount.Value;
                            break;
                        case "LatchedOverload":
                            dorribexStatus.LatchedOverload = new DORRIBEXIntParameter()
                            {
                                Name = node.Name,
                                Value = Convert.ToInt64(node.Value)
                            };
                            break;
                        case "Sensitivity":
                            var sens = Convert.ToDouble(node.Value);
                            // A zero or double.MinValue sensitivity is ignored and leaves the
                            // previous _sensitivity in place.
                            if (sens != 0 && sens != double.MinValue)
                                _sensitivity = Convert.ToSingle(sens);
                            break;
                    }
                }
            }
           
            if (DORRIBEXDeviceInformation != null)
            {
                // The Version constructor throws if the firmware string is not a version.
                // SetupMode is copied only for a type containing "2255" with a minor version above
                // 0. For example, "1.2" copies it and "1.0" does not.
                var dorribexVersion = new Version(DORRIBEXDeviceInformation.Version.Firmware);
                if (DORRIBEXDeviceInformation.Type.Contains("2255")
                    && dorribexVersion.Minor > 0)
                    dorribexStatus.SetupMode = DORRIBEXDeviceInformation.SetupMode;
            }
            return dorribexStatus;
        }

        //Parses the time zone fo the DORRIBEX into a TimeSpan
        private (bool, TimeSpan) GetTimeZoneOffset(string offsetString)
        {
            // Null or empty text gives (false, Zero), so the caller falls back to
            // TimeZoneOffsetInSecs.
            if (string.IsNullOrEmpty(offsetString))
                return (false, TimeSpan.Zero);
            // With a '-' three characters are dropped, which keeps the sign; otherwise four are
            // dropped. For example, "GMT-05:00" gives "-05:00", which parses to minus 5 h, and
            // "GMT+02:00" gives "02:00".
            string hoursMinutesString = offsetString.Contains("-") ? offsetString.Substring(3) : offsetString.Substring(4);
            bool success = TimeSpan.TryParse(hoursMinutesString, out TimeSpan timeZoneOffSet);

            return (success, success ? timeZoneOffSet : TimeSpan.Zero);
        }

        private static void TryGetTimezoneOffsetInSeconds(IWebXiNode timeZone, out int offsetInSeconds)
        {
            // The result stays 0 when the value is not a non-empty string, or when any step
            // throws, because the catch swallows the error.
            offsetInSeconds = 0;
            try
            {
                if ((timeZone?.Value as string) is not null and not "")
                {
                    // The four-character prefix is removed whatever the sign, and the sign is
                    // applied afterwards. For example, "GMT-03:30" gives 3 × 3600 + 30 × 60 =
                    // 12600, which is then negated to -12600.
                    var hoursAndMinutes = timeZone.Value.ToString().Substring("GMT+".Count()).Split(':');
                    offsetInSeconds = (Convert.ToInt32(hoursAndMinutes[0]) * 60 * 60) + (Convert.ToInt32(hoursAndMinutes[1]) * 60);
                    if (timeZone.Value.ToString().Contains("GMT-"))
                    {
                        offsetInSeconds *= -1;
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
