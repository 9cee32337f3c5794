/*
 * Carries one MeasurementValues record to handlers, together with the client it is tied to, a time
 * stamp and a parent node name.
 */
using DORRIBEX.Shared.Core.Services.WebXi;
using System;




namespace DORRIBEX.Shared.Core.Models
{
    public class MeasurementValueEventArgs : EventArgs
    {
        public IWebxiServiceClient Client { get; set; }
        public MeasurementValues MeasurementValue { get; set; }
        public DateTimeOffset Time { get; set; }
        public string ParentNode { get; set; }
    }
}
