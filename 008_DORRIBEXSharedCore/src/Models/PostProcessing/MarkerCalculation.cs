/*
 * Places, changes and removes markers on the selected measurements of the current project, saves
 * them to the scope in force, and computes each marker's range functions from stored PELTAVEL
 * files or, in the app, from the live buffers. Each edit runs the same sequence per measurement:
 * change the Markers list, SaveMarkersForCurrentScope, then LoadAndCalculateMarkers; afterwards it
 * publishes MarkersReloadedMessage and marks the project dirty. CalculateMarkerSums folds
 * same-named markers across measurements into sum markers through AddMarkerToSum, then applies
 * residual correction and background sound. Services are resolved from the MvvmCross IoC container
 * on every call, and PELTAVELStorageService.StorageCachingInProgress is a shared static flag
 * raised around batch calculations. A sum marker is recognised by not being held in any selected
 * measurement's Markers list.
 */
using PRIROLOR.Platform.Data.Peltavel;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using MvvmCross;
using MvvmCross.Plugin.Messenger;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    /// <summary>
    /// The class holds no fields: all state lives in the measurements, their Markers lists, each
    /// marker's RangeFunctions and cached data requests, and the services resolved on each call.
    /// </summary>
    public static class MarkerCalculation
    {
        /// <summary>
        /// Ensures the measurement's markers are loaded and calculated. With a marker, only the
        /// markers it affects are recalculated; without one, markers are reloaded from the
        /// calculation store or PELTAVEL storage and all are recalculated. Returns false only when
        /// neither source loads.
        /// </summary>
        public static bool LoadAndCalculateMarkers(Measurement measurement, Marker marker = null, Marker oldMarker = null, IProgressService progressService = null, Calculation calculation = null, IProject project = null, bool ignoreCalculationScope = false)
        {
            // The calculation scope falls back first to the calculation being created, then to the
            // selected one. When ignoreCalculationScope is set, the scope stays null and plain PELTAVEL
            // storage is used.
            if (!ignoreCalculationScope)
            {
                if (calculation == null) calculation = Mvx.IoCProvider.Resolve<IProjectService>()?.CurrentProject?.CalculationBeingCreated;
                if (calculation == null) calculation = Mvx.IoCProvider.Resolve<IProjectService>()?.CurrentProject?.SelectedCalculation;
            }

            // A single measurement has no marker files to read, so it only needs one Selection
            // marker. A zero-length one is created at the measurement start when none exists, and
            // the method returns true without loading or calculating anything. A non-single
            // measurement without a MeasurementFolder also returns true at once.
            if (measurement.IsSingle)
            {
                Marker m = measurement.Markers.FirstOrDefault(m => m.MarkerType == BKMarkerType.Selection);
                if (m == null)
                {
                    m = new Marker()
                    {
                        MarkerType = BKMarkerType.Selection,
                        Name = string.Empty,
                        StartDateTimeOffset = measurement.StartDateTimeOffset,
                        StartDateTimeOffsetHighRes = measurement.StartDateTimeOffset,
                        EndDateTimeOffsetHighRes = measurement.StartDateTimeOffset,
                        ElapsedTime = TimeSpan.FromSeconds(0),
                        MarkerBrush = BKColors.PrimaryGrey,
                    };
                    measurement.AddMarker(m);
                }

                return true;
            }
            else if (string.IsNullOrEmpty(measurement.MeasurementFolder)) return true;

            // Reaching here means a non-single measurement with a folder. With no marker given,
            // the whole marker set is reloaded before calculation, so callers that edit markers
            // must save first or the reload would read the old set.
            if (marker == null)
            {
                // The project is resolved only when a calculation scope exists. Without one it
                // stays null and the calculation store is skipped. The (object) casts make these
                // plain reference null checks, bypassing any == operator that Calculation may
                // define.
                if (project == null)
                    project = (object)calculation != null
                        ? Mvx.IoCProvider.Resolve<IProjectService>()?.CurrentProject
                        : null;

                bool storeLoaded = false;
                if ((object)calculation != null && project != null)
                {
                    // EnsureMarkerFiles runs before TryLoadMarkers, the same order
                    // SaveMarkersForCurrentScope uses before SaveMarkers.
                    CalculationMarkerStore.EnsureMarkerFiles(project, calculation);
                    storeLoaded = CalculationMarkerStore.TryLoadMarkers(project, calculation, measurement);
                }

                // PELTAVEL storage is used only when the calculation store did not load, and a failed
                // load from it stops all calculation.
                if (!storeLoaded && !PELTAVELStorageService.LoadMarkers(measurement)) return false;
            }

            // With a marker, only the markers it affects are processed. Without one, the
            // measurement's live Markers list is passed, not a copy. CreateMarkerCalculations runs
            // before CalculateMarkers so every processed marker has range functions.
            // affectedByExclude is true only for an Exclude marker, and it makes CalculateMarker
            // bypass its cached-request shortcut.
            var markersToProcess = marker != null ? GetAffectedMarkers(measurement, marker, oldMarker) : measurement.Markers;
            PELTAVELStorageService.CreateMarkerCalculations(measurement, markersToProcess);
            CalculateMarkers(measurement, markersToProcess, marker != null && marker.MarkerType == BKMarkerType.Exclude, progressService);

            return true;
        }

        /// <summary>
        /// While a calculation is being created, markers are saved to its store. When a calculation
        /// is only selected, nothing is saved, so browsing a calculation never writes markers.
        /// Otherwise markerSetup goes to PELTAVEL storage.
        /// </summary>
        public static void SaveMarkersForCurrentScope(Measurement measurement, List<Marker> markerSetup)
        {
            var projectService = Mvx.IoCProvider.Resolve<IProjectService>();
            var currentProject = projectService?.CurrentProject;
            var calculation = currentProject?.CalculationBeingCreated;

            if (calculation != null)
            {
                CalculationMarkerStore.EnsureMarkerFiles(currentProject!, calculation);
                // This path saves measurement.Markers, not markerSetup, so markerSetup only
                // reaches PELTAVEL storage.
                CalculationMarkerStore.SaveMarkers(currentProject!, calculation, measurement, measurement.Markers);
                return;
            }

            if (currentProject?.SelectedCalculation != null) return;

            PELTAVELStorageService.SaveMarkers(measurement, markerSetup);
        }

        /// <summary>
        /// Intervals are half-open: true when m1 starts before m2 and ends after m2's start, or
        /// when m1 starts inside [m2Start, m2End). Example: 10–20 against 20–30 gives 10&lt;20 but
        /// 20&gt;20 is false, and 10&gt;=20 is false, so they do not overlap; 10–21 against 20–30
        /// does.
        /// </summary>
        public static bool Overlaps(DateTime m1Start, DateTime m1End, DateTime m2Start, DateTime m2End)
        {
            return m1Start < m2Start && m1End > m2Start || m1Start >= m2Start && m1Start < m2End;
        }

        /// <summary>
        /// The same test with the end points included, so intervals that only meet count. Example:
        /// 10–20 against 20–30 gives 10&lt;20 and 20&gt;=20, so true, where Overlaps gives false.
        /// </summary>
        public static bool OverlapsOrTouches(DateTime m1Start, DateTime m1End, DateTime m2Start, DateTime m2End)
        {
            return m1Start < m2Start && m1End >= m2Start || m1Start >= m2Start && m1Start <= m2End;
        }

        /// <summary>
        /// Copies the template marker onto every selected measurement that is not single, not
        /// IsloadedCICMeasurement and overlaps markerStart..markerEnd. The DateTime ticks are read
        /// as wall time in each measurement's own TimeOffset, so 10:00 becomes 10:00+02:00 on a
        /// +02:00 measurement and 10:00+00:00 on a UTC one. The message and the dirty flag are set
        /// once after the loop, even when no measurement matched, and they require a current
        /// project.
        /// </summary>
        public static void AddMarker(Marker marker, DateTime markerStart, DateTime markerEnd)
        {
            if (marker == null) return;

            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "AddingCalculationMarker", new
            {
                MarkerId = marker.Id.ToString(),
                MarkerType = marker.MarkerType.ToString(),
                MarkerDurationStart = markerStart,
                MarkerDurationEnd = markerEnd,
                MarkerDuration = markerEnd - markerStart,
            }));

            var projectService = Mvx.IoCProvider.Resolve<IProjectService>();
            var markerService = Mvx.IoCProvider.Resolve<IMarkerService>();

            foreach (Measurement measurement in projectService.SelectedMeasurements.Where(m =>
            {
                // The marker range is the first interval here, so a measurement that merely
                // touches it at an end point is not included.
                bool result = !m.IsSingle && Overlaps(markerStart, markerEnd, m.StartDateTimeOffset.DateTime, m.EndDateTimeOffset.DateTime);
                result = result && !m.IsloadedCICMeasurement;
                return result;
            }))
            {
                // The existing copy is matched on the template marker's own StartTime, EndTime and
                // Name, not on markerStart and markerEnd. Re-adding at the same place therefore
                // replaces that copy instead of stacking a duplicate.
                var existingMarkerAtArea = measurement.Markers.FirstOrDefault(m => m.StartTime == marker.StartTime && m.EndTime == marker.EndTime && m.Name == marker.Name);
                if (existingMarkerAtArea != null) measurement.RemoveMarker(existingMarkerAtArea);

                var newMarker = new Marker
                {
                    Name = marker.Name,
                    MarkerType = marker.MarkerType,
                    StartDateTimeOffset = new DateTimeOffset(markerStart.Ticks, measurement.TimeOffset),
                    StartDateTimeOffsetHighRes = new DateTimeOffset(markerStart.Ticks, measurement.TimeOffset),
                    EndDateTimeOffset = new DateTimeOffset(markerEnd.Ticks, measurement.TimeOffset),
                    EndDateTimeOffsetHighRes = new DateTimeOffset(markerEnd.Ticks, measurement.TimeOffset),
                    MarkerBrush = marker.MarkerBrush
                };

                // Snapping to the measurement's sample points happens before conflict handling, so
                // conflicts are judged on the snapped span.
                PELTAVELStorageService.AdjustMarkerToMeasurementPoints(measurement, newMarker);

                // markerService.Markers serves as the markerSetup that SaveMarkersForCurrentScope
                // sends to PELTAVEL storage when no calculation is in scope.
                markerService.AddMarkerHandleConflictsFor(measurement, newMarker);
                SaveMarkersForCurrentScope(measurement, markerService.Markers);

                // Passing the template as oldMarker lets GetAffectedMarkers also recalculate
                // markers inside the template's span when it is an Exclude marker.
                LoadAndCalculateMarkers(measurement, newMarker, marker);
            }

            Mvx.IoCProvider.Resolve<IMvxMessenger>()?.Publish(new MarkersReloadedMessage(projectService.CurrentProject));
            projectService.CurrentProject.IsDirty = true;
        }

        /// <summary>
        /// Builds one marker per selection on a single measurement, each with the template's name,
        /// type and brush, and the selection name as Description. The return value is the marker
        /// from the last selection only. Example: two selections where the second collapses to zero
        /// length after snapping adds the first and returns null.
        /// </summary>
        public static Marker AddMarker(Marker marker, List<(DateTime start, DateTime end, string name)> selections, Measurement measurement, bool loadAndCalculateNewMarker = false)
        {
            Marker newMarker = null;

            if (marker == null) return newMarker;

            var markerService = Mvx.IoCProvider.Resolve<IMarkerService>();

            foreach (var selection in selections)
            {
                newMarker = new Marker
                {
                    Name = marker.Name,
                    MarkerType = marker.MarkerType,
                    StartDateTimeOffset = new DateTimeOffset(selection.start.Ticks, measurement.TimeOffset),
                    StartDateTimeOffsetHighRes = new DateTimeOffset(selection.start.Ticks, measurement.TimeOffset),
                    EndDateTimeOffset = new DateTimeOffset(selection.end.Ticks, measurement.TimeOffset),
                    EndDateTimeOffsetHighRes = new DateTimeOffset(selection.end.Ticks, measurement.TimeOffset),
                    MarkerBrush = marker.MarkerBrush,
                    Description = selection.name,
                };

                PELTAVELStorageService.AdjustMarkerToMeasurementPoints(measurement, newMarker);

                // A span that snapping leaves empty or reversed (EndTime <= StartTime) is neither
                // added nor calculated.
                if (newMarker.EndTime > newMarker.StartTime)
                    markerService.AddMarkerHandleConflictsFor(measurement, newMarker);
                else
                    newMarker = null;

                // This condition added not to calculate PELTAVEL markers in the single loading scenario
                if (loadAndCalculateNewMarker && newMarker != null)
                {
                    // The save precedes the calculation, and the new marker is passed so only the
                    // markers it affects are recalculated rather than all of them being reloaded.
                    SaveMarkersForCurrentScope(measurement, markerService.Markers);
                    LoadAndCalculateMarkers(measurement, newMarker);
                }
            }

            return newMarker;
        }

        /// <summary>
        /// Has two paths. A sum marker is removed by name from every selected measurement, followed
        /// by a save, a full reload and one message. Any other marker is removed per measurement
        /// where a marker has the same start, end and type, with a message for each removal. Total
        /// and TotalMinusExclude markers are filtered out on both paths, so they are never removed.
        /// </summary>
        public static void RemoveMarker(Marker marker)
        {
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "RemovingCalculationMarker", new
            {
                Id = marker.Id.ToString(),
                MarkerType = marker.MarkerType.ToString(),
                marker.ElapsedTime,
            }));

            var projectService = Mvx.IoCProvider.Resolve<IProjectService>();
            var markerService = Mvx.IoCProvider.Resolve<IMarkerService>();

            if (IsSumMarker(marker))
            {
                foreach (var measurement in projectService.SelectedMeasurements)
                {
                    // The matches are copied with ToList so that RemoveMarker does not change the
                    // sequence being enumerated.
                    foreach (var m in measurement.Markers.Where(m => m.Name == marker.Name && m.MarkerType != BKMarkerType.Total && m.MarkerType != BKMarkerType.TotalMinusExclude).ToList())
                    {
                        measurement.RemoveMarker(m);
                    }

                    // The save comes before LoadAndCalculateMarkers because calling it without a
                    // marker reloads the set from storage.
                    SaveMarkersForCurrentScope(measurement, markerService.Markers);
                    LoadAndCalculateMarkers(measurement);

                }

                Mvx.IoCProvider.Resolve<IMvxMessenger>()?.Publish(new MarkersReloadedMessage(projectService.CurrentProject));
                projectService.CurrentProject.IsDirty = true;
            }
            else
            {
                foreach (var measurement in projectService.SelectedMeasurements)
                {
                    var markerAtArea = measurement.Markers.FirstOrDefault(m => m.StartTime == marker.StartTime && m.EndTime == marker.EndTime && m.MarkerType == marker.MarkerType && m.MarkerType != BKMarkerType.Total && m.MarkerType != BKMarkerType.TotalMinusExclude);

                    if (markerAtArea != null)
                    {
                        measurement.RemoveMarker(markerAtArea);

                        SaveMarkersForCurrentScope(measurement, markerService.Markers);
                        // Once removed, markerAtArea is no longer held by this measurement. Unless
                        // another selected measurement holds the same instance, IsSumMarker then
                        // reports it as a sum marker, and GetAffectedMarkers recalculates every
                        // remaining marker with its name.
                        LoadAndCalculateMarkers(measurement, markerAtArea);

                        Mvx.IoCProvider.Resolve<IMvxMessenger>()?.Publish(new MarkersReloadedMessage(projectService.CurrentProject));
                        projectService.CurrentProject.IsDirty = true;
                    }
                }
            }
        }

        /// <summary>
        /// Renames or retypes markers to markerSetup's name, type and brush. Each replaced span
        /// absorbs any marker already named markerSetup.Name that overlaps it. Example: changing a
        /// 10–20 marker to B while B exists at 18–25 removes both and adds one B at 10–25. A B at
        /// 20–30 only touches 10–20, so it stays and leaves two adjacent B markers.
        /// </summary>
        public static void ChangeMarker(Marker marker, Marker markerSetup, bool onlySelectedMarker = false)
        {
            if (marker == null) return;

            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "ChangingCalculationMarker", new
            {
                Id = marker.Id.ToString(),
                MarkerType = marker.MarkerType.ToString(),
                marker.ElapsedTime,
            }));

            var projectService = Mvx.IoCProvider.Resolve<IProjectService>();
            var markerService = Mvx.IoCProvider.Resolve<IMarkerService>();

            // Total and TotalMinusExclude cannot be changed. The return comes after the analytics
            // event has already been tracked.
            if (marker.MarkerType == BKMarkerType.Total || marker.MarkerType == BKMarkerType.TotalMinusExclude) return;

            foreach (var measurement in projectService.SelectedMeasurements)
            {
                // A sum marker changes every same-named marker on each measurement unless
                // onlySelectedMarker is set. Otherwise only markers matching the span and name are
                // changed.
                var markers = IsSumMarker(marker) && !onlySelectedMarker
                    ? measurement.Markers.Where(m => m.Name == marker.Name).ToList()
                    : measurement.Markers.Where(m => m.StartTime == marker.StartTime && m.EndTime == marker.EndTime && m.Name == marker.Name).ToList();

                foreach (var mk in markers)
                {
                    var overlapStart = mk.StartTime;
                    var overlapEnd = mk.EndTime;
                    // mk is removed before the overlap search, so it cannot merge with itself when
                    // markerSetup keeps the same name.
                    measurement.RemoveMarker(mk);

                    var overlappedMarkers = measurement.Markers.Where(
                        m => m.Name == markerSetup.Name && Overlaps(overlapStart, overlapEnd, m.StartTime, m.EndTime)).ToList();

                    if (overlappedMarkers.Count > 0)
                    {
                        // The merged span is the union of mk and all overlapping markers. Example:
                        // mk 10–20 with overlaps 8–12 and 18–25 gives 8–25.
                        DateTime minStart = overlappedMarkers.Min(m => m.StartTime);
                        DateTime maxEnd = overlappedMarkers.Max(m => m.EndTime);
                        overlapStart = overlapStart < minStart ? overlapStart : minStart;
                        overlapEnd = overlapEnd > maxEnd ? overlapEnd : maxEnd;

                        measurement.RemoveMarkers(m => overlappedMarkers.Contains(m));
                    }

                    // The replacement carries no range functions; the reload and calculation after
                    // the loop over this measurement's markers supplies them.
                    measurement.AddMarker(new Marker
                    {
                        Name = markerSetup.Name,
                        MarkerType = markerSetup.MarkerType,
                        StartDateTimeOffset = new DateTimeOffset(overlapStart.Ticks, measurement.TimeOffset),
                        EndDateTimeOffset = new DateTimeOffset(overlapEnd.Ticks, measurement.TimeOffset),
                        StartDateTimeOffsetHighRes = new DateTimeOffset(overlapStart.Ticks, measurement.TimeOffset),
                        EndDateTimeOffsetHighRes = new DateTimeOffset(overlapEnd.Ticks, measurement.TimeOffset),
                        MarkerBrush = markerSetup.MarkerBrush
                    });
                }

                SaveMarkersForCurrentScope(measurement, markerService.Markers);
                LoadAndCalculateMarkers(measurement);
            }

            Mvx.IoCProvider.Resolve<IMvxMessenger>()?.Publish(new MarkersReloadedMessage(projectService.CurrentProject));
            projectService.CurrentProject.IsDirty = true;
        }

        /// <summary>
        /// Total and TotalMinusExclude always count as sums. Any other marker is a sum only when no
        /// selected measurement holds that instance, which is the case for the markers
        /// CalculateMarkerSums builds. With no selected measurements, every non-null marker counts
        /// as a sum. Null gives false.
        /// </summary>
        public static bool IsSumMarker(Marker marker)
        {
            if (marker == null) return false;

            if (marker.MarkerType == BKMarkerType.Total || marker.MarkerType == BKMarkerType.TotalMinusExclude) return true;

            var projectService = Mvx.IoCProvider.Resolve<IProjectService>();

            foreach (var measurement in projectService.SelectedMeasurements)
            {
                var m = measurement.Markers.FirstOrDefault(m => m == marker);
                if (m != null) return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the first selected measurement holding the marker. A marker held by none, such
        /// as a sum marker, maps to the project's CurrentMeasurement.
        /// </summary>
        public static Measurement GetMeasurement(Marker marker)
        {
            if (marker == null) return null;

            var projectService = Mvx.IoCProvider.Resolve<IProjectService>();

            foreach (var measurement in projectService.SelectedMeasurements)
            {
                if (measurement.Markers.Contains(marker)) return measurement;
            }

            return projectService?.CurrentProject?.CurrentMeasurement;
        }

        /// <summary>
        /// Lists the selected measurements whose span overlaps the marker's span under the
        /// half-open Overlaps rule. The result is empty, never null, for a null marker.
        /// </summary>
        public static List<Measurement> GetOverlappingMeasurements(Marker marker)
        {
            var overlappingMeasurements = new List<Measurement>();

            if (marker == null) return overlappingMeasurements;

            var projectService = Mvx.IoCProvider.Resolve<IProjectService>();

            foreach (var measurement in projectService.SelectedMeasurements)
            {
                if (Overlaps(marker.StartTime, marker.EndTime, measurement.StartDateTimeOffset.DateTime, measurement.EndDateTimeOffset.DateTime)) overlappingMeasurements.Add(measurement);
            }

            return overlappingMeasurements;
        }

        /// <summary>
        /// Recalculates an edited marker on the measurement that holds it, reading stored data
        /// without the graph's resolution and without the cached-request shortcut being bypassed
        /// for exclusion.
        /// </summary>
        public static bool UpdateMarkerForEdit(Marker marker)
        {
            if (marker == null || marker.MarkerType == BKMarkerType.Total || marker.MarkerType == BKMarkerType.TotalMinusExclude) return false;

            return CalculateMarker(marker, null, false);
        }

        /// <summary>
        /// Computes several markers of one measurement in turn, without graph resolution. Locking
        /// measurement.Markers serialises this with any other code that locks the same list. The
        /// caching flag is cleared in finally, so it also resets when a cancellation returns early
        /// or a calculation throws. Cancellation is checked between markers, not inside one.
        /// </summary>
        public static void CalculateMarkers(Measurement measurement, List<Marker> markers, bool affectedByExclude = false, IProgressService progressService = null)
        {
            if (!System.IO.Directory.Exists(measurement.MeasurementFilesPath)) return;

            if (markers == null || markers.Count == 0) return;

            lock (measurement.Markers)
            {
                PELTAVELStorageService.StorageCachingInProgress = true;

                try
                {
                    foreach (var marker in markers)
                    {
                        if (progressService?.IsCancelling == true) return;
                        CalculateMarker(marker, measurement, affectedByExclude, false);
                    }
                }
                finally
                {
                    PELTAVELStorageService.StorageCachingInProgress = false;
                }
            }
        }

        /// <summary>
        /// Picks one of three sources. In the app, a measurement not loaded from file is calculated
        /// from its live buffers. With ShowFastData, the fast PELTAVEL files are read in up to
        /// three passes. Otherwise full data is read, reusing the graph's data when possible. It
        /// returns false without touching the marker when there is no measurement, it is
        /// IsloadedCICMeasurement, there is no plot service, or marker calculation is suspended.
        /// </summary>
        public static bool CalculateMarker(Marker marker, Measurement measurement = null, bool affectedByExclude = false, bool useGraphResolution = true)
        {
            if (measurement == null) measurement = GetMeasurement(marker);
            if (measurement == null || measurement.IsloadedCICMeasurement) return false;

            var plotService = Mvx.IoCProvider.Resolve<IPlotService>();
            if (plotService == null) return false;
            if (plotService.MarkerCalculationSuspended) return false;

            marker.Instrument = measurement.SerialNumber;

            var appDetails = Mvx.IoCProvider.Resolve<IAppDetails>();
            if (appDetails.BkEnvironment == BkEnvironment.App && !measurement.IsLoadedFromFile)
            {
                CalculateMarkerFromBuffers(measurement, marker);
            }
            else if (measurement.Project.ShowFastData)
            {
                // ElapsedTime and Calculated are cleared before any data is read, so a marker
                // stays marked uncalculated until the end of the method.
                marker.ElapsedTime = TimeSpan.Zero;
                marker.Calculated = false;

                // Existing range functions are reset rather than recreated so their results start
                // from zero; without the reset, each recalculation would add onto the previous
                // one.
                if (marker.RangeFunctions == null)
                {
                    PELTAVELStorageService.CreateMarkerCalculations(measurement, new List<Marker>() { marker });
                }
                else
                {
                    foreach (var rf in marker.RangeFunctions) rf.Reset();
                }

                // The Fast pass is never skipped, so first is true only for it. ElapsedTime is
                // therefore counted once and is not repeated by the FastBB and FastCPB passes.
                // Example: a 60 s marker ends with 60 s, not 180 s.
                bool first = true;
                for (int i = 0; i <= 2; i++)
                {
                    var loggedData = i == 0 ? LoggedData.Fast : i == 1 ? LoggedData.FastBB : LoggedData.FastCPB;

                    // A pass runs only when MeasurementFilesPath holds a file with the matching
                    // name suffix. Each check lists the directory again.
                    if ((loggedData == LoggedData.FastBB && !Directory.GetFiles(measurement.MeasurementFilesPath).Any(f => f.EndsWith("0loggingbb.peltavel")))
                        || (loggedData == LoggedData.FastCPB && !Directory.GetFiles(measurement.MeasurementFilesPath).Any(f => f.EndsWith("0loggingcpb.peltavel")))
                        || (loggedData == LoggedData.FastCPB2nd && !Directory.GetFiles(measurement.MeasurementFilesPath).Any(f => f.EndsWith("0loggingcpb2nd.peltavel")))
                        )
                    {
                        continue;
                    }

                    var request = new DataRequest()
                    {
                        RangeStart = marker.StartTime,
                        RangeEnd = marker.EndTime,
                        Data = new List<DataRequestData>(),
                        LoggedData = loggedData,
                        GetWeatherData = appDetails.BkApplication == BkApplication.Enviro,
                    };

                    PELTAVELStorageService.GetDataForMarkerCalculation(measurement, request, marker);
                    // Data blocks are ordered by their first time stamp so samples reach the range
                    // functions in time order. Each block needs at least one key with one value,
                    // because First() throws on an empty sequence.
                    request.Data = request.Data.OrderBy(d => d.TimeAxisBuffer.First().Value.First()).ToList();
                    // The cached requests are cleared so the full-data branch's shortcut cannot
                    // match results computed from fast data.
                    marker.LastMarkerDataRequest = null;
                    marker.LastGraphDataRequest = null;
                    CalculateMarkerRangeFunctions(request, marker, first);
                    first = false;
                }
            }
            else
            {
                var graphDataRequest = plotService?.LastDataRequest;

                // The shortcut returns true when the marker's span, its range functions and the
                // graph's loaded range are all unchanged since the last graph-resolution
                // calculation, and no exclusion is involved. Nothing is recomputed, and Calculated
                // keeps its previous value.
                if (!affectedByExclude
                    && marker.LastMarkerDataRequest != null && marker.LastMarkerDataRequest.RangeStart == marker.StartTime && marker.LastMarkerDataRequest.RangeEnd == marker.EndTime
                    && marker.RangeFunctions != null && graphDataRequest != null && marker.LastGraphDataRequest.LoadedRangeStart == graphDataRequest.LoadedRangeStart && marker.LastGraphDataRequest.LoadedRangeEnd == graphDataRequest.LoadedRangeEnd)
                {
                    return true;
                }

                // This branch runs only when ShowFastData was false at the check above, so the
                // request asks for Full data.
                var request = new DataRequest() { RangeStart = marker.StartTime, RangeEnd = marker.EndTime, Data = new List<DataRequestData>(), LoggedData = measurement.Project.ShowFastData ? LoggedData.Fast : LoggedData.Full, GetWeatherData = appDetails.BkApplication == BkApplication.Enviro };

                var dataRequest = graphDataRequest?.Data.FirstOrDefault(d => d.Measurement == measurement);

                // The graph's data for this measurement is reused when graph resolution is allowed
                // and the graph's loaded range is either unset (DateTime.MinValue) or overlaps the
                // marker. Only in that case are both requests stored for the shortcut above;
                // otherwise both are cleared.
                if (useGraphResolution && dataRequest != null && (graphDataRequest.LoadedRangeStart == DateTime.MinValue || Overlaps(graphDataRequest.LoadedRangeStart, graphDataRequest.LoadedRangeEnd, marker.StartTime, marker.EndTime)))
                {
                    PELTAVELStorageService.GetDataForMarkerCalculation(measurement, request, marker, dataRequest);
                    request.Data = request.Data.OrderBy(d => d.TimeAxisBuffer.First().Value.First()).ToList();
                    marker.LastMarkerDataRequest = request;
                    marker.LastGraphDataRequest = graphDataRequest;
                }
                else
                {
                    PELTAVELStorageService.GetDataForMarkerCalculation(measurement, request, marker);
                    request.Data = request.Data.OrderBy(d => d.TimeAxisBuffer.First().Value.First()).ToList();
                    marker.LastMarkerDataRequest = null;
                    marker.LastGraphDataRequest = null;
                }

                // The reset happens after the data is fetched and before accumulation. The order
                // matters only in that the range functions must be clean when
                // CalculateMarkerRangeFunctions starts.
                marker.ElapsedTime = TimeSpan.Zero;
                marker.Calculated = false;

                if (marker.RangeFunctions == null)
                {
                    PELTAVELStorageService.CreateMarkerCalculations(measurement, new List<Marker>() { marker });
                }
                else
                {
                    foreach (var rf in marker.RangeFunctions) rf.Reset();
                }

                CalculateMarkerRangeFunctions(request, marker);
            }

            // Reached by every branch that does not return early, including the live-buffer path.
            marker.Calculated = true;
            return true;
        }

        /// <summary>
        /// Tells whether an Exclude marker covers the sample. Exclude and Total markers are never
        /// excluded, but TotalMinusExclude is, which is what separates it from Total.
        /// </summary>
        private static bool IsMarkerExcluded(Measurement measurement, Marker marker, DateTime sampleStart, DateTime sampleEnd)
        {
            if (marker.MarkerType == BKMarkerType.Exclude || marker.MarkerType == BKMarkerType.Total) return false;

            var markers = new List<Marker>();

            try
            {
                // The markers are copied by index into a snapshot, so the Any test below runs on a
                // fixed list even if markers are removed meanwhile.
                for (int i = 0; i < measurement.Markers.Count; i++) markers.Add(measurement.Markers[i]);
            }
            catch
            {
                // Occurs when excluded marker deleted by user, and because of long calculation window elapses. 
                // Ignore exception.
            }

            return markers.Any(m => m.MarkerType == BKMarkerType.Exclude && DoesMarkerOverlapSample(m, sampleStart, sampleEnd));
        }

        /// <summary>
        /// Uses the same half-open test as Overlaps, with one difference: a marker that is still
        /// active is treated as ending at DateTime.MaxValue. Example: an active marker started at
        /// 10:00 covers a 10:05–10:06 sample because MaxValue is after 10:05.
        /// </summary>
        private static bool DoesMarkerOverlapSample(Marker marker, DateTime sampleStart, DateTime sampleEnd)
        {
            DateTime markerStart = marker.StartTime;
            DateTime markerEnd = marker.IsActive ? DateTime.MaxValue : marker.EndTime;
            return markerStart < sampleStart && markerEnd > sampleStart || markerStart >= sampleStart && markerStart < sampleEnd;
        }

        /// <summary>
        /// Rebuilds the marker's range functions from the live buffers on each call, under a lock
        /// on the measurement. It walks the time axis of the first TimeAxisBuffer key. Every
        /// covered, non-excluded sample adds one sampling period to ElapsedTime and feeds value
        /// index i to the functions. The period comes from that first key's PeriodTime, so every
        /// sample counts the same duration.
        /// </summary>
        private static void CalculateMarkerFromBuffers(Measurement measurement, Marker marker)
        {
            lock (measurement)
            {
                marker.RangeFunctions = CreateRangeFunctionsFromBuffers(measurement);
                marker.ElapsedTime = TimeSpan.Zero;
                // With no time axis, the marker keeps its new, reset functions and zero elapsed
                // time.
                if (measurement?.TimeAxisBuffer?.Keys == null || measurement.TimeAxisBuffer?.Keys?.Count == 0) return;

                int i = 0;
                foreach (var evolutionTime in measurement.TimeAxisBuffer[measurement.TimeAxisBuffer.Keys.First()])
                {
                    var periodStart = evolutionTime;
                    var samplingTime = measurement.TimeAxisBuffer.Keys.First().PeriodTime.TimeSpan;
                    var periodEnd = evolutionTime + samplingTime;

                    if (DoesMarkerOverlapSample(marker, periodStart, periodEnd) && !IsMarkerExcluded(measurement, marker, periodStart, periodEnd))
                    {
                        marker.ElapsedTime += samplingTime;
                        // statisticsCounters is null here, so statistics functions read the live
                        // counters stored for this exact evolution time. They get nothing for a
                        // time with no entry.
                        UpdateRangeFunctions(marker, samplingTime, periodStart, i,
                            null,
                            measurement.BroadbandBuffer,
                            measurement.SpectrumBuffer,
                            measurement.LiveStatisticsCounters.ContainsKey(evolutionTime) ? measurement.LiveStatisticsCounters[evolutionTime] : null,
                            measurement.LiveStatisticsCountersCPB.ContainsKey(evolutionTime) ? measurement.LiveStatisticsCountersCPB[evolutionTime] : null);
                    }

                    i++;
                }
            }
        }

        /// <summary>
        /// Feeds sample i to every range function of the marker. Each function reads the i-th value
        /// of its matching buffer list and skips the sample when the list is shorter. Statistics
        /// functions prefer the per-sample counter arrays and fall back to a by-name lookup in
        /// statisticsCounters. Names containing CPB read the spectrum buffer, and everything else
        /// reads the broadband buffer.
        /// </summary>
        private static void UpdateRangeFunctions(Marker marker,
            TimeSpan elapsed,
            DateTime evolutionTime,
            int i,
            DictionaryWithCollection<ParameterConfiguration, int[]> statisticsCounters,
            DictionaryWithCollection<ParameterConfiguration, float> broadbandBuffer,
            DictionaryWithCollection<ParameterConfiguration, CPBSpectrum> spectrumBuffer,
            int[] statCounters,
            int[] statCountersCPB)
        {
            if (marker.RangeFunctions == null) return;

            foreach (var function in marker.RangeFunctions)
            {
                if (function.Description.FunctionType == FunctionType.Statistics)
                {
                    if (statCounters != null)
                    {
                        if (function is not StatisticsFunction f) continue;
                        f.Add(statCounters, elapsed.TotalSeconds, evolutionTime);
                    }
                    else if (statisticsCounters != null && statisticsCounters.Count > 0)
                    {
                        // FirstOrDefault on the dictionary yields a default pair with a null Value
                        // when no key has the function's name, which the next check skips.
                        var source = statisticsCounters.FirstOrDefault(s => s.Key.Name == function.Name);
                        if (source.Value == null || !(source.Value.Count > i)) continue;
                        if (function is not StatisticsFunction f) continue;
                        f.Add(source.Value[i], elapsed.TotalSeconds, evolutionTime);
                    }
                }
                else if (function.Description.FunctionType == FunctionType.OctaveStatistics)
                {
                    if (statCountersCPB != null)
                    {
                        if (function is not StatisticsCPBFunction f) continue;
                        f.Add(statCountersCPB, elapsed.TotalSeconds, evolutionTime);
                    }
                    else if (statisticsCounters != null && statisticsCounters.Count > 0)
                    {
                        var source = statisticsCounters.FirstOrDefault(s => s.Key.Name == function.Name);
                        if (source.Value == null || !(source.Value.Count > i)) continue;
                        if (function is not StatisticsCPBFunction f) continue;
                        f.Add(source.Value[i], elapsed.TotalSeconds, evolutionTime);
                    }
                }
                else if (function.Name.Contains("CPB"))
                {
                    // The spectrum is looked up for the function's own instrument first and then
                    // under the name alone. A multi-instrument buffer thus prefers the matching
                    // instrument's data.
                    var cpb = spectrumBuffer.FirstOrDefault(s => s.Key.Name == function.Name && s.Key.Instrument == function.Description.Instrument);
                    if (cpb.Key == null) cpb = spectrumBuffer.FirstOrDefault(s => s.Key.Name == function.Name);

                    if (cpb.Value == null || !(cpb.Value.Count > i)) continue;

                    // The switch uses the buffer key's function type. A range function of another
                    // class makes the as-cast null, and ?. then skips it. Other CPB types get no
                    // update here.
                    switch (cpb.Key.FunctionType)
                    {
                        case FunctionType.CPBDoseAdd:
                            var doseAddCPBFunction = function as SpectrumDoseAddFunction;
                            doseAddCPBFunction?.Add(cpb.Value[i], elapsed.TotalSeconds, evolutionTime);
                            break;
                        case FunctionType.CPBMax:
                            var maxCPBFunction = function as SpectrumMaxFunction;
                            maxCPBFunction?.Add(cpb.Value[i], evolutionTime);
                            break;
                        case FunctionType.CPBMin:
                            var minCPBFunction = function as SpectrumMinFunction;
                            minCPBFunction?.Add(cpb.Value[i], evolutionTime);
                            break;
                    }
                }
                else
                {
                    // Difference and Percentile post-processing functions with $ in their name are
                    // not fed from the broadband buffer.
                    if (function.Name.Contains("$")
                        && (function.Description.PostProcessingParameterSetup.PostProcessingParameterType == PostProcessingTypes.Difference || function.Description.PostProcessingParameterSetup.PostProcessingParameterType == PostProcessingTypes.Percentile))
                    {
                        continue;
                    }

                    var broadband = broadbandBuffer.FirstOrDefault(s => s.Key.Name == function.Name && s.Key.Instrument == function.Description.Instrument);
                    if (broadband.Key == null) broadband = broadbandBuffer.FirstOrDefault(s => s.Key.Name == function.Name);

                    if (broadband.Value == null || !(broadband.Value.Count > i)) continue;

                    function.Add(broadband.Value[i], elapsed.TotalSeconds, evolutionTime);
                }
            }
        }

        /// <summary>
        /// Feeds stored data blocks to the marker's range functions. Unlike the live-buffer path,
        /// each sample's duration comes from GetElapsedAtIndex at i plus the block's Offset in the
        /// block's file, so durations may differ between samples. Exclusion is checked against the
        /// block's own measurement, and first decides whether ElapsedTime grows.
        /// </summary>
        private static void CalculateMarkerRangeFunctions(DataRequest request, Marker marker, bool first = true)
        {
            foreach (var data in request.Data)
            {
                var evolutionTimeAtIndex = data.TimeAxisBuffer[data.TimeAxisBuffer.Keys.First()];

                for (int i = 0; i < evolutionTimeAtIndex.Count; i++)
                {
                    var evolutionTime = evolutionTimeAtIndex[i];
                    var samplingTime = PELTAVELStorageService.GetElapsedAtIndex(i + data.Offset, data.IndexMap.FilePath).TimeSpan;
                    var periodEnd = evolutionTime + samplingTime;

                    if (DoesMarkerOverlapSample(marker, evolutionTimeAtIndex[i], periodEnd) && !IsMarkerExcluded(data.Measurement, marker, evolutionTime, periodEnd))
                    {
                        if (first) marker.ElapsedTime += samplingTime;
                        UpdateRangeFunctions(marker, samplingTime, evolutionTime, i, data.StatisticsCounters, data.BroadbandBuffer, data.SpectrumBuffer, null, null);
                    }
                }

                // For a Total marker, each custom CPB percentile's current spectrum is written
                // into the matching SpectrumBufferTotal entry of the block's measurement. This
                // repeats per block, so the last block's write reflects all data accumulated.
                if (marker.MarkerType == BKMarkerType.Total)
                {
                    foreach (var customPercentile in marker.RangeFunctions.OfType<CustomPercentileCPBFunction>())
                    {
                        var sample = data.Measurement?.SpectrumBufferTotal?
                            .FirstOrDefault(p => p.Value.ParameterName == customPercentile.Name);
                        if (sample?.Value?.Values != null) sample.Value.Value.Values = customPercentile.ResultCPBSpectrum()?.Values;
                    }
                }
            }
        }

        /// <summary>
        /// Accumulates serial numbers separated by spaces without repeating one. The test is a
        /// substring test. Example: (null, A1) gives A1; (A1, B2) gives A1 B2; (A1 B2, B2) stays A1
        /// B2.
        /// </summary>
        private static string CombineSerialNumbers(string serialNumber1, string serialNumber2)
        {
            if (serialNumber1 == null) return serialNumber2;
            if (!serialNumber1.Contains(serialNumber2)) return serialNumber1 + " " + serialNumber2;
            return serialNumber1;
        }

        /// <summary>
        /// Two functions share an axis when both have none, or both have one with the same fraction
        /// count, first value and length. The XOR rejects the case where only one has an axis.
        /// </summary>
        private static bool DoesAxisMatch(RangeFunction r, RangeFunction nr)
        {
            if (nr.Description.AxisConfiguration == null ^ r.Description.AxisConfiguration == null) return false;

            if (nr.Description.AxisConfiguration != null)
            {
                return nr.Description.AxisConfiguration.NoOfFractions == r.Description.AxisConfiguration.NoOfFractions
                    && nr.Description.AxisConfiguration.FirstValue == r.Description.AxisConfiguration.FirstValue
                    && nr.Description.AxisConfiguration.Length == r.Description.AxisConfiguration.Length;
            }

            return true;
        }

        /// <summary>
        /// Narrows each same-named sum marker to the range functions that also have a counterpart
        /// in newMarker. A sum built across measurements thus keeps only functions that every
        /// contributing measurement provides. Nothing is narrowed when newMarker has no range
        /// functions.
        /// </summary>
        private static void RemoveNonOverlappingRangeFunctions(List<Marker> sumMarkers, Marker newMarker)
        {
            if (newMarker.RangeFunctions == null) return;

            foreach (var sumMarker in sumMarkers)
            {
                if (sumMarker.RangeFunctions == null || sumMarker.Name != newMarker.Name) continue;

                sumMarker.RangeFunctions = sumMarker.RangeFunctions.Where(r =>
                    newMarker.RangeFunctions.Any(nr =>
                    {
                        // A counterpart must agree on being a statistics function, on being a CPB
                        // statistics function, on whether its LocalName contains A, and on Base.
                        // From2250 must also agree whenever Base is not the empty string, since ^
                        // binds tighter than &&.
                        if (nr is StatisticsFunction ^ r is StatisticsFunction) return false;

                        if (nr is StatisticsFunction nsf && r is StatisticsFunction sf)
                        {
                            if (nr is StatisticsCPBFunction && r is not StatisticsCPBFunction) return false;
                            if (r is StatisticsCPBFunction && nr is not StatisticsCPBFunction) return false;

                            if (nr.Description.LocalName.Contains("A") ^ r.Description.LocalName.Contains("A")) return false;

                            if (nsf.Base != sf.Base) return false;
                            if (nsf.Base != "" && nsf.From2250 ^ sf.From2250) return false;
                        }

                        // Names are compared with 2nd removed, so a 2nd-named function pairs with
                        // its plain-named counterpart. Weighting and axis must also match.
                        if (nr.Description.Name.Replace("2nd", "") != r.Description.Name.Replace("2nd", "")) return false;
                        if (nr.Description.Weighting != r.Description.Weighting) return false;

                        if (!DoesAxisMatch(r, nr)) return false;

                        return true;
                    })).ToList();
            }
        }

        /// <summary>
        /// Packs a marker's results into a dictionary of broadband values and one of CPB spectra.
        /// The loop stops at the first StatisticsHelperFunction or repeated name, so functions
        /// after it are left out. Broadband results are stored as hundredths, rounded by Convert.
        /// Example: 65.43 gives 6543 as Int16, and 400.0 gives 40000, which exceeds Int16.MaxValue
        /// and is stored as Int32.
        /// </summary>
        public static (Dictionary<string, object>, Dictionary<string, CPBSpectrum>) CalculateTotalsFromMarker(Marker marker, Measurement baseMeasurement)
        {
            if (marker.RangeFunctions == null || marker.RangeFunctions.Count == 0) return (null, null);

            var broadBandDic = new Dictionary<string, object>();
            var spectrumDic = new Dictionary<string, CPBSpectrum>();

            foreach (var function in marker.RangeFunctions)
            {
                // Values end up boxed as different types (short, int, double NaN or counter
                // arrays), so readers must check each entry's type.
                if (function is StatisticsHelperFunction || broadBandDic.ContainsKey(function.Name))
                {
                    break;
                }

                if (function.Name.Contains("CPB"))
                    spectrumDic.Add(function.Name, function.ResultCPBSpectrum());
                else if (function.Name.Contains("OctaveStatisticsCounters") && function is StatisticsCPBFunction csf)
                    broadBandDic.Add(function.Name, csf.Counters);
                else if (function.Name.Contains("StatisticCounters") && function is StatisticsFunction sf)
                {
                    broadBandDic.Add(function.Name, sf.Counters);
                    broadBandDic.Add("StdDev", Convert.ToInt16(sf.StdDev()));
                }
                else
                {
                    // If main range function NaN, then make it NaN
                    if (float.IsNaN(baseMeasurement.BroadbandBufferTotal.FirstOrDefault(x => x.Key.Name == function.Name).Value))
                    {
                        // NaN is kept when the base measurement's total for the same name is NaN.
                        // A name with no total gives a default value of 0, so the function's own
                        // result is used.
                        broadBandDic.Add(function.Name, double.NaN);
                    }
                    else if (!double.IsNaN(function.Result()) && function.Result() * 100f <= Int16.MaxValue)
                        broadBandDic.Add(function.Name, Convert.ToInt16(function.Result() * 100f));
                    else if (!double.IsNaN(function.Result()))
                        broadBandDic.Add(function.Name, Convert.ToInt32(function.Result() * 100f));
                    else
                        broadBandDic.Add(function.Name, double.NaN);
                }
            }
            return (broadBandDic, spectrumDic);
        }

        /// <summary>
        /// Adds one marker's results into a sum marker. Each sum function takes a single value from
        /// its counterpart, weighted by the marker's whole ElapsedTime in seconds, and ElapsedTime
        /// adds up. sum.RangeFunctions must be non-null. Crest functions, and any type the switches
        /// do not list, contribute nothing.
        /// </summary>
        private static void AddMarkerToSum(Marker sum, Marker marker)
        {
            if (marker.RangeFunctions == null || marker.RangeFunctions.Count == 0) return;

            sum.ElapsedTime += marker.ElapsedTime;

            foreach (var function in sum.RangeFunctions)
            {
                // The counterpart is matched by name ignoring 2nd, the same instrument and a
                // matching axis. If none matches, the instrument requirement is dropped.
                var mark = marker.RangeFunctions.FirstOrDefault(r => r.Name.Replace("2nd", "") == function.Name.Replace("2nd", "") && r.Description.Instrument == function.Description.Instrument && DoesAxisMatch(r, function))
                    ?? marker.RangeFunctions.FirstOrDefault(r => r.Name.Replace("2nd", "") == function.Name.Replace("2nd", "") && DoesAxisMatch(r, function));

                if (mark == null) continue;

                if (function is StatisticsFunction sf)
                {
                    // A counterpart that is not a statistics function gives null counters here.
                    sf.Add((mark as StatisticsFunction)?.Counters, marker.ElapsedTime.TotalSeconds, mark.PeakTime);
                    sf.CombinePercentileSets(mark as StatisticsFunction);
                }
                else if (function.Name.Contains("CPB"))
                {
                    switch (function.Description.FunctionType)
                    {
                        case FunctionType.CPBDoseAdd:
                        case FunctionType.SpectrumDoseAdd:
                            var doseAddCPBFunction = function as SpectrumDoseAddFunction;
                            doseAddCPBFunction?.Add(mark.ResultCPBSpectrum(), marker.ElapsedTime.TotalSeconds, mark.PeakTime);
                            break;
                        case FunctionType.CPBMax:
                        case FunctionType.SpectrumMaxhold:
                            var maxCPBFunction = function as SpectrumMaxFunction;
                            maxCPBFunction?.Add(mark.ResultCPBSpectrum(), mark.PeakTime);
                            break;
                        case FunctionType.CPBMin:
                        case FunctionType.SpectrumMinhold:
                            var minCPBFunction = function as SpectrumMinFunction;
                            minCPBFunction?.Add(mark.ResultCPBSpectrum(), mark.PeakTime);
                            break;
                    }
                }
                else
                {
                    switch (function.Description.FunctionType)
                    {
                        case FunctionType.DoseAdd:
                        case FunctionType.DoseAddV:
                        case FunctionType.FirFilteredSquaretimeresponse:
                        case FunctionType.SignalDosemeter:
                            var doseAddFunction = function as DoseAddFunction;
                            doseAddFunction?.Add(mark.Result(), marker.ElapsedTime.TotalSeconds, mark.PeakTime);
                            break;
                        case FunctionType.Max:
                        case FunctionType.MaxV:
                        case FunctionType.FirFilteredHoldtimeresponse:
                        case FunctionType.HoldtimeresponseSignal:
                            var maxFunction = function as MaxFunction;
                            maxFunction?.Add(mark.Result(), marker.ElapsedTime.TotalSeconds, mark.PeakTime);
                            break;
                        case FunctionType.Min:
                        case FunctionType.FirintegratedSignaltimeresponse:
                            var minFunction = function as MinFunction;
                            minFunction?.Add(mark.Result(), marker.ElapsedTime.TotalSeconds, mark.PeakTime);
                            break;
                        case FunctionType.TaktMax:
                            var taktMaxFunction = function as TaktMaxFunction;
                            taktMaxFunction?.Add(mark.Result(), marker.ElapsedTime.TotalSeconds, mark.PeakTime);
                            break;
                        case FunctionType.SoundExposure:
                        case FunctionType.TimeSignalSoundExposure:
                            var soundExposureFunction = function as SoundExposureFunction;
                            soundExposureFunction?.Add(mark.Result(), marker.ElapsedTime.TotalSeconds, mark.PeakTime);
                            break;
                        case FunctionType.Lavs4Dose:
                        case FunctionType.TimeSignalFourthPowerLavs:
                            var lavsFunction = function as Lavs4DoseAddFunction;
                            lavsFunction?.Add(mark.Result(), marker.ElapsedTime.TotalSeconds, mark.PeakTime);
                            break;
                        case FunctionType.Custom:
                            function.Add(mark.Result(), marker.ElapsedTime.TotalSeconds, mark.PeakTime);
                            break;
                        case FunctionType.Crest:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds one sum marker per marker name across the given measurements, skipping single
        /// ones, ones without a folder and ones whose files are missing. It creates each sum's
        /// functions and narrows them to the common set, folds in every same-named marker, and
        /// orders the result. It then applies residual correction to background sums and background
        /// sound to their statistics. A name whose marker type differs between measurements
        /// discards the whole result and returns an empty list.
        /// </summary>
        public static List<Marker> CalculateMarkerSums(List<Measurement> measurements)
        {
            var result = new List<Marker>();

            var sumMeasurements = measurements.Where(m => !m.IsSingle && !string.IsNullOrEmpty(m.MeasurementFolder) && System.IO.Directory.Exists(m.MeasurementFilesPath)).ToList();
            if (!sumMeasurements.Any()) return result;

            // Raised before the try and cleared in finally, so the early return at the type
            // mismatch also resets it.
            PELTAVELStorageService.StorageCachingInProgress = true;

            var markers = new List<Marker>();

            try
            {
                // First create marker sums for each measurement, excluding sum markers and Selection markers
                foreach (var measurement in sumMeasurements)
                {
                    // Sorting before grouping makes each group's first marker the
                    // earliest-starting one with that name.
                    var measurementMarkers = measurement.Markers
                        .Where(m => m.MarkerType != BKMarkerType.Selection)
                        .OrderBy(m => m.StartTime)
                        .GroupBy(m => m.Name)
                        .ToList();

                    foreach (var markerGroup in measurementMarkers)
                    {
                        var firstMarker = markerGroup.First();
                        var resultMarker = result.FirstOrDefault(m => firstMarker.Name == m.Name);

                        if (resultMarker == null)
                        {
                            resultMarker = new Marker()
                            {
                                Name = firstMarker.Name,
                                MarkerType = firstMarker.MarkerType,
                                MarkerBrush = firstMarker.MarkerBrush
                            };

                            // Get the function types from a temp marker
                            PELTAVELStorageService.CreateMarkerCalculations(measurement, new List<Marker>() { resultMarker });
                            // The sum's Instrument collects the serial number of every measurement
                            // that contributes to it.
                            resultMarker.Instrument = CombineSerialNumbers(resultMarker.Instrument, measurement.SerialNumber);

                            if (resultMarker.RangeFunctions != null)
                            {
                                foreach (var rangeFunction in resultMarker.RangeFunctions)
                                {
                                    rangeFunction.Description.Instrument = CombineSerialNumbers(rangeFunction.Description.Instrument, measurement.SerialNumber);
                                }
                            }

                            result.Add(resultMarker);
                        }
                        else
                        {
                            resultMarker.Instrument = CombineSerialNumbers(resultMarker.Instrument, measurement.SerialNumber);

                            // If the marker type at this point are different, it's a new instrument using a different configuration, so we return being no markers.
                            if (firstMarker.MarkerType != resultMarker.MarkerType)
                            {
                                return new List<Marker>();
                            }

                            // All sums are passed, but only the one sharing firstMarker's name is
                            // narrowed, using the range functions of firstMarker on this
                            // measurement.
                            RemoveNonOverlappingRangeFunctions(result, firstMarker);
                        }
                    }
                }

                // Calculate the markers
                var resultMarkers = result.ToList();

                foreach (var sumMarker in resultMarkers)
                {
                    if (sumMarker.RangeFunctions == null) continue;

                    // Functions created by CreateMarkerCalculations are reset so the sum starts
                    // from zero before any marker is folded in.
                    foreach (var rf in sumMarker.RangeFunctions) rf.Reset();

                    foreach (var measurement in sumMeasurements)
                    {
                        var currentMarkers = measurement.Markers.Where(m => m.Name == sumMarker.Name);

                        foreach (var marker in currentMarkers)
                        {
                            // The serial number is written onto the measurement's own markers and
                            // their function descriptions. The substring test stops repeated calls
                            // from appending it again.
                            marker.Instrument = CombineSerialNumbers(marker.Instrument, measurement.SerialNumber);
                            if (marker.RangeFunctions != null)
                            {
                                foreach (var rangeFunction in marker.RangeFunctions)
                                {
                                    rangeFunction.Description.Instrument = CombineSerialNumbers(rangeFunction.Description.Instrument, measurement.SerialNumber);
                                }
                            }
                            AddMarkerToSum(sumMarker, marker);
                        }
                    }

                    // Combine statistical percentiles
                    AlignStatisticsPercentiles(sumMarker, sumMeasurements);
                }

                // Order sum markers and add them to the measurement, Total at first place if present
                markers = result.Where(m => m.MarkerType != BKMarkerType.Total && m.MarkerType != BKMarkerType.TotalMinusExclude).OrderBy(m => m.Name).ToList();
                // The order is Total first, then TotalMinusExclude at index 1 (right after Total
                // when Total is present), then the other sums by name.
                if (result.Any(m => m.MarkerType == BKMarkerType.Total)) markers.Insert(0, result.First(m => m.MarkerType == BKMarkerType.Total));
                if (result.Any(m => m.MarkerType == BKMarkerType.TotalMinusExclude)) markers.Insert(1, result.First(m => m.MarkerType == BKMarkerType.TotalMinusExclude));

                // A background sum is corrected with the residual sums. When the selected
                // calculation is a ResidualCorrection for this background name with a
                // ResidualMarkerName set, only that residual sum is used. Sums built here are held
                // by no measurement, so IsSumMarker accepts them.
                foreach (var sumMarker in markers.Where(m => m.MarkerType == BKMarkerType.Background && IsSumMarker(m)))
                {
                    var residualMarkers = markers.Where(m => m.MarkerType == BKMarkerType.Residual && IsSumMarker(m));

                    var calculation = Mvx.IoCProvider.Resolve<IProjectService>()?.CurrentProject?.SelectedCalculation;
                    if (calculation != null && calculation.CalculationType == CalculationType.ResidualCorrection && calculation.MarkerName == sumMarker.Name && !string.IsNullOrEmpty(calculation.ResidualMarkerName))
                        residualMarkers = residualMarkers.Where(m => m.Name == calculation.ResidualMarkerName);

                    if (!residualMarkers.Any()) continue;

                    // Only plain dose-add functions are corrected; moving and vibration ones are
                    // left as they are.
                    foreach (var doseAddFunction in sumMarker.RangeFunctions.OfType<DoseAddFunction>().Where(r => r is not MovingDoseAddFunction && !r.IsVibration))
                    {
                        if (doseAddFunction is SpectrumDoseAddFunction)
                        {
                            var spectrumDoseAddFunction = doseAddFunction as SpectrumDoseAddFunction;
                            // A fresh function with the same description accumulates the matching
                            // residual spectra, each weighted by its DoseCount. The time stamp
                            // passed is the current UTC time.
                            var doseAddBackgroundSum = new SpectrumDoseAddFunction(doseAddFunction.Description, doseAddFunction.Name);
                            doseAddBackgroundSum.Reset();

                            foreach (var m in residualMarkers)
                            {
                                if (m.RangeFunctions?.OfType<SpectrumDoseAddFunction>().FirstOrDefault(r => r.Name == doseAddFunction.Name) is SpectrumDoseAddFunction doseAdd)
                                    doseAddBackgroundSum.Add(doseAdd.ResultCPBSpectrum(), doseAdd.DoseCount, DateTime.UtcNow);
                            }

                            // For each band, the background and residual spectra give a correction
                            // status and value, written through refs straight into the function's
                            // arrays. The residual band level is also stored.
                            for (int i = 0; i < spectrumDoseAddFunction.Description.AxisConfiguration.Length; i++)
                            {
                                ref var correctionStatus = ref spectrumDoseAddFunction.ResidualCorrectionStatusSpectrum[i];
                                ref var residual = ref spectrumDoseAddFunction.ResidualCorrectionSpectrum[i];

                                (correctionStatus, residual) = ResidualCorrection.CalculateCorrection(spectrumDoseAddFunction.ResultSpectrum()[i], doseAddBackgroundSum.ResultSpectrum()[i]);

                                spectrumDoseAddFunction.ResidualSpectrum[i] = doseAddBackgroundSum.ResultSpectrum()[i];
                            }
                        }
                        else
                        {
                            // The broadband case follows the same steps with single values:
                            // accumulate the residual results by DoseCount, then store the
                            // correction status, the correction value and the residual level.
                            var doseAddFunctionBackgroundSum = new DoseAddFunction(doseAddFunction.Description, doseAddFunction.Name);
                            doseAddFunctionBackgroundSum.Reset();

                            foreach (var m in residualMarkers)
                            {
                                if (m.RangeFunctions?.OfType<DoseAddFunction>().FirstOrDefault(r => r.Name == doseAddFunction.Name) is DoseAddFunction doseAdd)
                                    doseAddFunctionBackgroundSum.Add(doseAdd.Result(), doseAdd.DoseCount, DateTime.UtcNow);
                            }

                            (doseAddFunction.ResidualCorrectionStatus, doseAddFunction.ResidualCorrection) = ResidualCorrection.CalculateCorrection(doseAddFunction.Result(), doseAddFunctionBackgroundSum.Result());
                            doseAddFunction.ResidualValue = doseAddFunctionBackgroundSum.Result();
                        }
                    }
                }

                // Apply VSound function and BackgroundSound fields
                foreach (var backgroundSumMarker in markers.Where(m => m.MarkerType == BKMarkerType.Background && IsSumMarker(m)))
                {
                    // Background sound works on the first non-CPB statistics function of the
                    // background sum, using the individual background markers of that name, not
                    // the sum.
                    if (backgroundSumMarker.RangeFunctions?.OfType<StatisticsFunction>().FirstOrDefault(r => r is not StatisticsCPBFunction) is StatisticsFunction sf)
                    {
                        var backgroundMarkers = new List<Marker>();
                        foreach (var m in sumMeasurements) backgroundMarkers.AddRange(m.Markers.Where(m => m.MarkerType == BKMarkerType.Background && !IsSumMarker(m) && m.Name == backgroundSumMarker.Name));
                        BackgroundSound.CalculateBackgroundSoundOnFunction(sf, backgroundMarkers);
                    }
                }
            }
            finally
            {
                PELTAVELStorageService.StorageCachingInProgress = false;
            }
            // The returned list is the ordered one, which holds every sum; a partial list is never
            // returned, because an exception propagates.
            return markers;
        }

        /// <summary>
        /// Merges percentile sets into each statistics function of the sum from every statistics
        /// function of every same-named marker. Functions are not paired by name here, unlike in
        /// AddMarkerToSum. sum.RangeFunctions must be non-null.
        /// </summary>
        private static void AlignStatisticsPercentiles(Marker sum, List<Measurement> measurements)
        {
            foreach (var function in sum.RangeFunctions.OfType<StatisticsFunction>())
            {
                foreach (var measurement in measurements)
                {
                    foreach (var marker in measurement.Markers.Where(m => m.Name == sum.Name))
                    {
                        if (marker.RangeFunctions == null) continue;

                        foreach (var rangeFunction in marker.RangeFunctions.OfType<StatisticsFunction>())
                        {
                            function.CombinePercentileSets(rangeFunction);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds sums for one live measurement from its buffers rather than from files. Each name
        /// whose earliest marker has range functions gets a sum with fresh buffer-based functions,
        /// into which every same-named marker is folded. Total and TotalMinusExclude sums are
        /// returned only when both exist, as the first two entries. The result is empty for null or
        /// single measurements.
        /// </summary>
        public static List<Marker> CalculateMarkerSumsFromBuffer(Measurement measurement)
        {
            var sums = new List<Marker>();

            if (measurement == null || measurement.IsSingle) return sums;

            var markerGroups = measurement.Markers
                .Where(m => m.MarkerType != BKMarkerType.Selection)
                .OrderBy(m => m.StartTime)
                .GroupBy(m => m.Name)
                .ToList();

            foreach (var markerGroup in markerGroups)
            {
                var marker = markerGroup.First();
                // A name whose earliest marker has no range functions gets no sum, even if later
                // markers of that name have some.
                if (marker.RangeFunctions == null) continue;

                var sumMarker = sums.FirstOrDefault(m => marker.Name == m.Name);

                if (sumMarker == null)
                {
                    sumMarker = new Marker()
                    {
                        Name = marker.Name,
                        MarkerType = marker.MarkerType,
                        MarkerBrush = marker.MarkerBrush
                    };

                    sumMarker.RangeFunctions = CreateRangeFunctionsFromBuffers(measurement);
                    sums.Add(sumMarker);
                }
            }

            foreach (var sumMarker in sums)
            {
                var markers = measurement.Markers.Where(m => m.Name == sumMarker.Name);

                foreach (var marker in markers)
                {
                    AddMarkerToSum(sumMarker, marker);
                }
            }

            // Order sum markers and add them to the measurement, Total at first place if present
            var result = sums.Where(m => m.MarkerType != BKMarkerType.Total && m.MarkerType != BKMarkerType.TotalMinusExclude).OrderBy(m => m.Name).ToList();
            if (sums.Any(m => m.MarkerType == BKMarkerType.Total) && sums.Any(m => m.MarkerType == BKMarkerType.TotalMinusExclude))
            {
                result.Insert(0, sums.First(m => m.MarkerType == BKMarkerType.Total));
                result.Insert(1, sums.First(m => m.MarkerType == BKMarkerType.TotalMinusExclude));
            }

            return result;
        }

        #region ============================= Range Function Creation ==============================

        /// <summary>
        /// Builds range functions matching the live buffers, resetting every one before returning.
        /// Broadband keys from the master instrument each get a function, while all
        /// StatisticPCBroadband keys collapse into one StatisticsFunction. CPB keys from any
        /// instrument each get a function, and CPB statistics collapse into one
        /// StatisticsCPBFunction. Crest, Difference and Percentile functions are then built on top
        /// of those already created, so this order must be kept.
        /// </summary>
        private static List<RangeFunction> CreateRangeFunctionsFromBuffers(Measurement measurement)
        {
            var multiWebXiService = Mvx.IoCProvider.Resolve<IMultiWebXiService>();
            var masterid = multiWebXiService.MasterInstrumentIdentification.SerialNumber;
            var resultRangeFunctions = new List<RangeFunction>();

            ParameterConfiguration statistics = null;
            string localNames = string.Empty;

            #region ~~~~~~~~~~~~~~~~~~~~~~~~~ Broadband Processing ~~~~~~~~~~~~~~~~~~~~~~~~

            foreach (var broadband in measurement.BroadbandBuffer)
            {
                if (broadband.Key.Name.Contains("CrestfactorVibration")) continue;
                if (broadband.Key.Name.Contains("$Difference$") || broadband.Key.Name.Contains("$Percentile$")) continue;
                // The Mov test is a substring test, so any name containing Mov is skipped.
                if (broadband.Key.Name.Contains("$Moving$") || broadband.Key.Name.Contains("Mov")) continue;
                if (broadband.Key.Name.Contains("StdDev")) continue;

                if (broadband.Key.FunctionType == FunctionType.StatisticPCBroadband)
                {
                    // The statistics configuration comes from the first statistics key. Later keys
                    // only add their LocalName, so three keys with local names a, b and c give
                    // a|b|c.
                    if (statistics == null) statistics = new ParameterConfiguration(string.Empty, "StatisticCounters", broadband.Key.Weighting, FunctionType.Statistics, broadband.Key.AveragingMode, null);
                    localNames += (string.IsNullOrEmpty(localNames) ? string.Empty : "|") + broadband.Key.LocalName;
                }
                else if (broadband.Key.Instrument == masterid)
                {
                    // Keys from instruments other than the master instrument are skipped, except
                    // statistics keys, which were handled above.
                    resultRangeFunctions.Add(RangeFunction.GetBroadBandRangeFunction(broadband.Key, broadband.Key.Name));
                }
            }

            if (statistics != null)
            {
                statistics.LocalName = localNames;
                resultRangeFunctions.Add(new StatisticsFunction(statistics, "StatisticCounters", measurement.Fractiles, measurement.Sensitivity));
            }

            #endregion

            #region ~~~~~~~~~~~~~~~~~~~~~~~~ CPB Processing ~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~

            ParameterConfiguration statisticsCPB = null;
            ParameterConfiguration referenceSpectrumForStatistics = null;

            foreach (var spectrum in measurement.SpectrumBuffer)
            {
                switch (spectrum.Key.FunctionType)
                {
                    case FunctionType.CPBDoseAdd:
                        resultRangeFunctions.Add(new SpectrumDoseAddFunction(spectrum.Key, spectrum.Key.Name));
                        break;
                    case FunctionType.CPBMax:
                        resultRangeFunctions.Add(new SpectrumMaxFunction(spectrum.Key, spectrum.Key.Name));
                        break;
                    case FunctionType.CPBMin:
                        resultRangeFunctions.Add(new SpectrumMinFunction(spectrum.Key, spectrum.Key.Name));
                        break;
                    case FunctionType.CPBStatistics:
                        if (statisticsCPB == null)
                        {
                            referenceSpectrumForStatistics = spectrum.Key;
                            statisticsCPB = new ParameterConfiguration(string.Empty, "OctaveStatisticsCounters", spectrum.Key.Weighting, FunctionType.OctaveStatistics, spectrum.Key.AveragingMode, null);
                        }
                        break;
                }
            }

            // The CPB statistics function gets the broadband local names. Its axis, weighting and
            // averaging mode are copied from the first CPB statistics spectrum, and that
            // spectrum's axis length sizes the function.
            if (statisticsCPB != null)
            {
                statisticsCPB.LocalName = localNames;
                resultRangeFunctions.Add(new StatisticsCPBFunction(statisticsCPB, "OctaveStatisticsCounters", measurement.Fractiles, measurement.Sensitivity, referenceSpectrumForStatistics.AxisConfiguration.Length));
                resultRangeFunctions.Last().Description.AxisConfiguration = referenceSpectrumForStatistics.AxisConfiguration;
                resultRangeFunctions.Last().Description.Weighting = referenceSpectrumForStatistics.Weighting;
                resultRangeFunctions.Last().Description.AveragingMode = referenceSpectrumForStatistics.AveragingMode;
            }

            #endregion

            #region ~~~~~~~~~~~~~~~~~~~~~ Crestfactor Processing ~~~~~~~~~~~~~~~~~~~~~~~~

            var crest = measurement.BroadbandBuffer.FirstOrDefault(b => b.Key.Name == "CrestfactorVibration");
            if (crest.Key != null)
            {
                // The crest function is linked to the LinearVibration and PeakVibration functions
                // built above; either link is null when that function is missing.
                var linear = resultRangeFunctions.FirstOrDefault(k => k.Name == "LinearVibration");
                var peak = resultRangeFunctions.FirstOrDefault(k => k.Name == "PeakVibration");
                resultRangeFunctions.Add(new CrestFunction(crest.Key, crest.Key.Name, linear, peak));
            }

            #endregion

            #region ====================== Difference Functions ==========================

            // A Difference parameter needs both of its range functions among those built so far.
            // Its DifferenceFunction is created only when the parameter has none yet; afterwards
            // the same instance is added on every call.
            foreach (var parameter in measurement?.Project?.ReadPostProcessingParametersSettings().Where(p => p.PostProcessingParameterType == PostProcessingTypes.Difference)!)
            {
                var measurementRange = RangeFunction.GetDifferenceParameterFunction(measurement, resultRangeFunctions, parameter.ParameterInternalName);

                var referenceRange = RangeFunction.GetDifferenceParameterFunction(
                    measurement, resultRangeFunctions, parameter.DifferenceParameterInternalName);

                if (measurementRange != null && referenceRange != null)
                {
                    if (parameter.MeasurementRangeFunction == null)
                    {
                        var source = measurement.BroadbandBuffer.FirstOrDefault(b => b.Key.Name == parameter.ParameterInternalName);
                        parameter.MeasurementRangeFunction = new DifferenceFunction(parameter.CreateParameterConfiguration(source.Key), parameter.PersistedName, measurementRange, referenceRange);
                    }

                    resultRangeFunctions.Add(parameter.MeasurementRangeFunction);
                }
            }

            #endregion

            #region ======================== Percentile Functions ========================

            // For each Percentile parameter, a broadband and a CPB percentile are built when the
            // master instrument has the source key. Each reads from the first statistics function
            // of its kind. The percentile is stored in hundredths, so 5 becomes 500. The label is
            // padded below 10 and has one decimal, so an F source gives LAF 5.0 for 5 and LAF90.0
            // for 90.
            foreach (var parameter in measurement.Project.ReadPostProcessingParametersSettings().Where(p => p.PostProcessingParameterType == PostProcessingTypes.Percentile))
            {
                var source = measurement.BroadbandBuffer.Keys.FirstOrDefault(s => s.Name == "LN1" && s.Instrument == masterid);
                if (source != null)
                {
                    var config = parameter.CreateParameterConfiguration(source);
                    var prefix = "LA" + (source.LocalName.Contains("F") ? "F" : source.LocalName.Contains("S") ? "S" : "");
                    config.LocalName = prefix + (parameter.Percentile < 10 ? " " : "") + parameter.Percentile.ToString("f1");
                    var percentile = new CustomPercentileFunction(config, parameter.PersistedName, (short)(parameter.Percentile * 100), resultRangeFunctions.OfType<StatisticsFunction>().First());
                    resultRangeFunctions.Add(percentile);
                }

                source = measurement.SpectrumBuffer.Keys.FirstOrDefault(s => s.Name == "CPBLN1" && s.Instrument == masterid);
                if (source != null)
                {
                    var fromParameter = parameter.CreateParameterConfiguration(source);
                    var config = parameter.CreateParameterConfiguration(fromParameter);
                    // The CPB label uses the source weighting and falls back to eq when the local
                    // name has neither F nor S.
                    var prefix = "L" + source.Weighting + (source.LocalName.Contains("F") ? "F" : source.LocalName.Contains("S") ? "S" : "eq");
                    config.LocalName = prefix + (parameter.Percentile < 10 ? " " : "") + parameter.Percentile.ToString("f1");
                    config.AxisConfiguration = source.AxisConfiguration;
                    var percentile = new CustomPercentileCPBFunction(config, config.Name, (short)(parameter.Percentile * 100), resultRangeFunctions.OfType<StatisticsCPBFunction>().First());
                    resultRangeFunctions.Add(percentile);
                }
            }

            #endregion

            foreach (var range in resultRangeFunctions) range.Reset();

            return resultRangeFunctions;
        }

        #endregion

        #region ===================================== Marker Handling ================================================

        /// <summary>
        /// A non-Exclude marker affects only itself. An Exclude marker affects itself plus every
        /// other non-Exclude marker on its measurement that it overlaps, except Total and
        /// Selection, since Total ignores exclusion. In the app, TotalMinusExclude is also left
        /// out. The result is null when the marker is not found on any measurement.
        /// </summary>
        public static List<Marker> GetAffectedMarkers(Marker marker)
        {
            if (marker == null) return null;

            if (marker.MarkerType != BKMarkerType.Exclude) return new List<Marker>() { marker };

            var measurement = GetMeasurement(marker);

            var markers = measurement?.Markers?
                .Where(m => (m.MarkerType != BKMarkerType.Exclude || m == marker) && m.MarkerType != BKMarkerType.Total && m.MarkerType != BKMarkerType.Selection &&
                            Overlaps(marker.StartTime, marker.EndTime, m.StartTime, m.EndTime));

            return Mvx.IoCProvider.Resolve<IAppDetails>().BkEnvironment == BkEnvironment.App ? markers?.Where(m => m.MarkerType != BKMarkerType.TotalMinusExclude).ToList() : markers?.ToList();
        }

        /// <summary>
        /// For a given marker, get the affected markers, considering the old marker for exclude scenario: when a exclude marker is edited (resized to become smaller) it
        /// still affects the markers that were inside its old boundaries.
        /// </summary>
        public static List<Marker> GetAffectedMarkers(Measurement measurement, Marker marker, Marker oldMarker = null)
        {
            if (marker == null) return null;

            // For a non-Exclude sum marker, all same-named markers are recalculated; otherwise
            // only the marker itself.
            if (marker.MarkerType != BKMarkerType.Exclude)
            {
                return IsSumMarker(marker) ? measurement.Markers.Where(m => m.Name == marker.Name).ToList() : new List<Marker>() { marker };
            }

            // For an Exclude sum marker, all same-named Exclude markers are included. Example: an
            // exclude shrunk from 10–20 to 10–15 still selects a marker at 16–18 through the old
            // span, so that marker regains those samples.
            var markers = measurement.Markers?
                .Where(m => (m.MarkerType != BKMarkerType.Exclude || (IsSumMarker(marker) ? m.Name == marker.Name : m == marker)) &&
                            m.MarkerType != BKMarkerType.Total && m.MarkerType != BKMarkerType.Selection &&
                            (Overlaps(marker.StartTime, marker.EndTime, m.StartTime, m.EndTime) || (oldMarker != null && Overlaps(oldMarker.StartTime, oldMarker.EndTime, m.StartTime, m.EndTime))));

            return Mvx.IoCProvider.Resolve<IAppDetails>().BkEnvironment == BkEnvironment.App ? markers?.Where(m => m.MarkerType != BKMarkerType.TotalMinusExclude).ToList() : markers?.ToList();
        }

        /// <summary>
        /// Gathers every marker with the same name that overlaps the marker's span, skipping Total,
        /// across all overlapping selected measurements.
        /// </summary>
        public static List<Marker> GetSameAffectedMarkers(Marker marker)
        {
            if (marker == null) return new List<Marker>();

            List<Marker> affectedMarkers = new List<Marker>();
            GetOverlappingMeasurements(marker).ForEach(meas =>
            {
                var markers = meas.Markers?
                    .Where(m => m.Name == marker.Name &&
                                m.MarkerType != BKMarkerType.Total && Overlaps(marker.StartTime, marker.EndTime, m.StartTime, m.EndTime));

                affectedMarkers.AddRange(markers);
            });

            return affectedMarkers.ToList();
        }

        /// <summary>
        /// The calculation's marker definition in use (the override before the stored one, as
        /// Calculation.MarkerName reads it), when it carries explicit start and end times. A
        /// definition holding only a name keeps DateTime.MinValue ("not set") and gives false.
        /// </summary>
        public static bool TryGetExplicitMarkerDefinition(Calculation calculation, out MarkerDefinition markerDefinition)
        {
            markerDefinition = calculation?.MarkerOverride ?? calculation?.Marker;
            return markerDefinition != null && markerDefinition.StartTime != DateTime.MinValue && markerDefinition.EndTime != DateTime.MinValue;
        }

        /// <summary>
        /// The position total of a measurement pasted or moved into the current partition: its
        /// markers are calculated when they have no results yet, then its result is stored as its
        /// average in the partition's calculation file and the averages are recalculated
        /// (PELTAVELStorageService.UpdateCalculatedAverages).
        /// </summary>
        public static void CalculatePositionTotal(Measurement measurement, IProject project)
        {
            if (measurement == null || project == null)
                return;
            // Calculation runs only when no marker has range functions yet. It ignores the
            // calculation scope, so markers come from PELTAVEL storage.
            if (measurement.Markers?.Any(m => m.RangeFunctions?.Count > 0) != true)
                LoadAndCalculateMarkers(measurement, project: project, ignoreCalculationScope: true);
            PELTAVELStorageService.UpdateCalculatedAverages(project, measurement);
        }

        /// <summary>
        /// Finds the marker named markerName on the measurements, in their order, whose span is
        /// start..end taken in each measurement's time offset (as AddMarker places the copies).
        /// A copy snapped to another measurement's sample points is found by overlap when no span
        /// matches exactly. Null when the name is on no measurement in that span.
        /// </summary>
        public static Marker FindByNameFastEachValueWithTimezoneOffset(List<Measurement> measurements, string markerName, DateTime start, DateTime end)
        {
            // An exact span match returns at once. Otherwise the first same-named marker that
            // overlaps is remembered and returned after all measurements are searched.
            // DateTimeOffset equality compares UTC instants, so the spans built here match copies
            // placed with the same offset.
            Marker overlapping = null;
            foreach (var measurement in measurements)
            {
                var startOffset = new DateTimeOffset(start.Ticks, measurement.TimeOffset);
                var endOffset = new DateTimeOffset(end.Ticks, measurement.TimeOffset);
                foreach (var marker in measurement.Markers.Where(m => m.Name == markerName))
                {
                    if (marker.StartDateTimeOffset == startOffset && marker.EndDateTimeOffset == endOffset) return marker;
                    if (overlapping == null && Overlaps(start, end, marker.StartTime, marker.EndTime)) overlapping = marker;
                }
            }

            return overlapping;
        }

        #endregion
    }
}
