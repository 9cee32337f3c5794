/*
 * Event data for one parameter value from an instrument: timestamp, broadband and spectrum values,
 * parent node and two statistics counter arrays, all settable and unvalidated.
 */
using DORRIBEX.Shared.Core.Models;
using System;

namespace PRIROLOR.Platform.Communication.WebXi
{
    public class WebXiParameterValueEventArgs : EventArgs
    {
        public string Instrument { get; set; }
        public DateTimeOffset TimeStamp { get; set; }
        public BroadbandValue Broadband { get; set; }
        public CPBSpectrum Spectrum { get; set; }
        public string ParentNode { get; set; }
        public int[] StatisticsCounters {get; set; }
        public int[] StatisticsCountersCPB {get; set; }
    }
}
