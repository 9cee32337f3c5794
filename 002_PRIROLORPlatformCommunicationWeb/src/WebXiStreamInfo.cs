/*
 * Tracks how long a stream has been running and how many bytes per second it delivers.
 * WebXiClientStream calls Start when it opens and Stop when it closes, and these run a stopwatch
 * and a one-second timer together. TotalBytes is set from within the assembly, and each timer tick
 * turns its growth since the previous tick into CurrentThroughput.
 */
using System;
using System.Diagnostics;
using System.Timers;

namespace PRIROLOR.Platform.Communication.WebXi
{
    internal class WebXiStreamInfo : IWebXiStreamInfo
    {
        private readonly System.Timers.Timer m_throughputTimer;
        private readonly Stopwatch m_stopwatch;
        private long m_oldTotalBytes;

        public long StreamingTimeMs => m_stopwatch.ElapsedMilliseconds;
        
        public long TotalBytes { get; internal set; }
        
        /// <summary>
        /// Bytes added during the last one-second interval; it stays zero until the first tick.
        /// </summary>
        public long CurrentThroughput { get; private set; }

        internal WebXiStreamInfo()
        {
            // Initialize members for measuring throughput
            m_throughputTimer = new System.Timers.Timer();               
            m_throughputTimer.Interval = 1000; // Update every second
            m_throughputTimer.Elapsed += OnElapsedEvent;
            m_stopwatch = new Stopwatch();
        }

        public void Start()
        {
            m_throughputTimer?.Start();
            m_stopwatch?.Start();
        }

        public void Stop()
        {
            m_throughputTimer.Stop();
            m_stopwatch?.Stop();
        }

        /// <summary>
        /// Is called each second. Updates statistic of running stream.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">EventArgs.</param>
        private void OnElapsedEvent(object sender, ElapsedEventArgs e)
        {
            // Example: TotalBytes of 5000 at the previous tick and 8200 now gives 3200 bytes for
            // that second.
            CurrentThroughput = TotalBytes - m_oldTotalBytes;
            m_oldTotalBytes = TotalBytes;
        }
    }
}
