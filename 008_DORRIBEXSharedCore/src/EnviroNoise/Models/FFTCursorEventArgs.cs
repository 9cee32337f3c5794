/*
 * Event data for an FFT cursor change: the kind of change, the FFTCursors involved, and three
 * double values P1, P2 and P3. The constructor sets all five properties, and each one stays
 * settable afterwards.
 */
using System;

namespace DORRIBEX.Shared.Core.EnviroNoise.Models
{
    using System;
    using DORRIBEX.Shared.Core.EnviroNoise.Enums;
    using DORRIBEX.Shared.Core.Models;

    public class FFTCursorEventArgs : EventArgs
    {
        public FFTCursorChangeEnum CursorChange { get; set; }
        public FFTCursors Cursors { get; set; }
        public double P1 { get; set; }
        public double P2 { get; set; }
        public double P3 { get; set; }

        public FFTCursorEventArgs(FFTCursorChangeEnum cursorChange, FFTCursors cursors, double p1, double p2, double p3)
        {
            CursorChange = cursorChange;
            Cursors = cursors;
            P1 = p1;
            P2 = p2;
            P3 = p3;
        }
    }
}
