/*
 * Carries a node path, a date, a loaded flag and an observable collection of measurement metadata
 * entries.
 */
using PRIROLOR.Platform.Communication.WebXi;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Models;
using System;

namespace DORRIBEX.Shared.Core.Services.WebXi.Measurements
{
    public class MeasurementData
    {
        public bool Loaded { get; set; }
        public string NodePath { get; set; }
        public DateTime Date { get; set; }
        public MvxObservableCollection<MeasurementMetadata> Entries { get; set; }
        /// <summary>
        /// Starts at -1 rather than 0, so a count never set differs from a genuinely empty result.
        /// </summary>
        public int MeasurementCount { get; set; } = -1;
    }
}
