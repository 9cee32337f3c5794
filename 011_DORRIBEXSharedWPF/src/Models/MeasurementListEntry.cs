/*
 * Holds one row of a measurement list; its auto-properties raise no change notifications, so later
 * assignments do not update bound views.
 */
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Models;
using System;

namespace DORRIBEX.Shared.WPF.Models
{
    public class MeasurementListEntry : MvxNotifyPropertyChanged
    {
        public int MeasurementNumber { get; set; }
        public DateTime StartTime { get; set; }
        public TimeSpan ElapsedTime { get; set; }
        public Measurement Measurement { get; set; }
        public string SerialNumber { get; set; }
    }
}
