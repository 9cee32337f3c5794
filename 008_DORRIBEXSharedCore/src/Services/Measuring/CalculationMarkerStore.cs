/*
 * Keeps per-calculation copies of measurement marker files laid out as <project
 * dir>/Calculations/<calculation ID>/<measurement guid>/. The path helpers build on each other and
 * return null as soon as any part is missing, and each file operation stops early on that null.
 * Markers are seeded by cloning from the participating measurements, then loaded or saved per
 * measurement; reading and writing the marker file itself is left to PELTAVELStorageService.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;

namespace DORRIBEX.Shared.Core.Services.Measuring
{
    public static class CalculationMarkerStore
    {
        public const string CalculationsFolderName = "Calculations";

        public static string GetProjectRoot(IProject project)
        {
            // The project root is the folder holding the settings file; a null project or empty
            // settings path yields null.
            var settingsFile = project?.SettingsFile;
            return string.IsNullOrEmpty(settingsFile) ? null : Path.GetDirectoryName(settingsFile);
        }

        public static string GetCalculationsRoot(string projectRoot)
        {
            return string.IsNullOrEmpty(projectRoot) ? null : Path.Combine(projectRoot, CalculationsFolderName);
        }

        public static string GetCalculationFolder(IProject project, Calculation calculation)
        {
            var projectRoot = GetProjectRoot(project);
            return GetCalculationFolder(projectRoot, calculation);
        }

        public static string GetCalculationFolder(string projectRoot, Calculation calculation)
        {
            var root = GetCalculationsRoot(projectRoot);
            // Also needs a non-empty calculation ID, which becomes the folder name.
            return !string.IsNullOrEmpty(root) && calculation != null && !string.IsNullOrEmpty(calculation.ID)
                ? Path.Combine(root, calculation.ID)
                : null;
        }

        public static string GetCalculationMeasurementFolder(IProject project, Calculation calculation, string measurementGuid)
        {
            var calcFolder = GetCalculationFolder(project, calculation);
            return string.IsNullOrEmpty(calcFolder) || string.IsNullOrEmpty(measurementGuid)
                ? null
                : Path.Combine(calcFolder, measurementGuid);
        }

        public static string GetMeasurementGuid(Measurement measurement)
        {
            // Uses the last segment of MeasurementFolder, so a folder ending in "Meas1" gives
            // "Meas1"; only when that folder is empty is the Id's string form used.
            if (measurement == null)
                return null;
            return string.IsNullOrEmpty(measurement.MeasurementFolder)
                ? measurement.Id.ToString()
                : Path.GetFileName(measurement.MeasurementFolder);
        }

        public static bool HasMarkerFiles(IProject project, Calculation calculation)
        {
            var calcFolder = GetCalculationFolder(project, calculation);
            if (string.IsNullOrEmpty(calcFolder) || !Directory.Exists(calcFolder))
                return false;
            // Searches every subfolder, so one marker file for any measurement is enough to return
            // true.
            return Directory.EnumerateFiles(calcFolder, PELTAVELStorageService.MarkerFileName, SearchOption.AllDirectories).Any();
        }

        public static IEnumerable<Measurement> GetParticipatingMeasurements(IProject project, Calculation calculation)
        {
            if (project?.Measurements == null || calculation?.MeasurementGuids == null)
                return Enumerable.Empty<Measurement>();

            // A HashSet collapses duplicate GUIDs, and ToList materializes the matches so the
            // project's measurements are scanned once.
            var guids = new HashSet<string>(calculation.MeasurementGuids);
            return project.Measurements.Where(m => guids.Contains(GetMeasurementGuid(m))).ToList();
        }

        public static void CloneMeasurementMarkers(IProject project, Calculation calculation, Measurement measurement)
        {
            if (measurement == null)
                return;

            var guid = GetMeasurementGuid(measurement);
            var target = GetCalculationMeasurementFolder(project, calculation, guid);
            if (string.IsNullOrEmpty(target))
                return;

            Directory.CreateDirectory(target);
            PELTAVELStorageService.SaveMarkers(target, measurement, measurement.Markers, measurement.LoadedMarkerSetup);
        }

        public static void CloneFromMeasurements(IProject project, Calculation calculation)
        {
            if (project == null || calculation == null)
                return;

            foreach (var measurement in GetParticipatingMeasurements(project, calculation))
                CloneMeasurementMarkers(project, calculation, measurement);
        }

        public static bool TryLoadMarkers(IProject project, Calculation calculation, Measurement measurement)
        {
            if (measurement == null)
                return false;

            var guid = GetMeasurementGuid(measurement);
            var folder = GetCalculationMeasurementFolder(project, calculation, guid);
            // Returns false without touching the measurement when the folder cannot be built or
            // holds no marker file.
            if (string.IsNullOrEmpty(folder) || !File.Exists(Path.Combine(folder, PELTAVELStorageService.MarkerFileName)))
                return false;

            return PELTAVELStorageService.LoadMarkers(measurement, folder);
        }

        public static void SaveMarkers(IProject project, Calculation calculation, Measurement measurement, List<Marker> markers)
        {
            if (measurement == null)
                return;

            var guid = GetMeasurementGuid(measurement);
            var folder = GetCalculationMeasurementFolder(project, calculation, guid);
            if (string.IsNullOrEmpty(folder))
                return;

            Directory.CreateDirectory(folder);
            // A null markers list falls back to the markers already on the measurement.
            PELTAVELStorageService.SaveMarkers(folder, measurement, markers ?? measurement.Markers, measurement.LoadedMarkerSetup);
        }

        public static void EnsureMarkerFiles(IProject project, Calculation calculation)
        {
            if (project == null || calculation == null)
                return;

            // Cloning happens only when no marker file exists anywhere under the calculation, so a
            // calculation with even one saved measurement is not reseeded.
            if (HasMarkerFiles(project, calculation))
                return;

            CloneFromMeasurements(project, calculation);
        }

        public static void DeleteCalculationFolder(IProject project, Calculation calculation)
        {
            var folder = GetCalculationFolder(project, calculation);
            // Deletes recursively, including every measurement subfolder.
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        public static void CopyCalculationFolders(string oldProjectRoot, string newProjectRoot)
        {
            var oldRoot = GetCalculationsRoot(oldProjectRoot);
            var newRoot = GetCalculationsRoot(newProjectRoot);
            // Does nothing unless both roots resolve and the old Calculations folder exists.
            if (string.IsNullOrEmpty(oldRoot) || string.IsNullOrEmpty(newRoot) || !Directory.Exists(oldRoot))
                return;

            SaveAndLoad.CopyDirectory(newRoot, oldRoot, true);
        }
    }
}
