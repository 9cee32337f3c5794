/*
 * Holds one measurement's list entry: number, start time, serial, name and an optional guid, all
 * fixed by the constructor. It also carries a frequency weighting that stays writable.
 */
using System;

namespace DORRIBEX.Shared.Core.Models
{
    public class MeasurementListItem
    {
        public readonly string Serial;
        public readonly string Name;
        public readonly string Guid;
        public readonly int Measurement = -1;
        public readonly DateTime Start = DateTime.MinValue;
        /// <summary>
        /// DefaultValue only tells component-model tools that Z is the default; the initializer is
        /// what actually sets it.
        /// </summary>
        [System.ComponentModel.DefaultValue(PostProcessing.FreqWeight.Z)]
        public PostProcessing.FreqWeight SoundFreqWeight = PostProcessing.FreqWeight.Z;

        public MeasurementListItem(int measurement, DateTime start, string serial, string name, string guid = null)
        {
            Measurement = measurement;
            Start = start;
            Serial = serial;
            Name = name;
            Guid = guid;
        }
    }
}
