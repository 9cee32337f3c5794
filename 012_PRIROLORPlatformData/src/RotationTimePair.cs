/*
 * Pairs a rotation with a timestamp, so that two samples give a speed and a midpoint time.
 */
namespace PRIROLOR.Platform.Data
{
    /// <summary>
    /// Keeps a structure with a Rotation and a BKTimeSpan.
    /// </summary>
    public struct RotationTimePair
    {
        public RotationTimePair(Rotation rotation, BKTimeSpan time)
        {
            this.m_rotation = rotation;
            this.m_time = time;
        }

        /// <summary>
        /// Returns speed in angle/second.
        /// </summary>
        /// <param name="reference">The reference.</param>
        /// <returns>Speed in angle/second.</returns>
        public float Speed(ref RotationTimePair reference)
        {
            // The reference is only read. AbsoluteRotation(0) divides the tick difference by
            // TicksPerRevolution, so 3686400000 ticks over 0.5 s gives 4 revolutions per second.
            // Equal times divide by zero in floating point and give infinity or NaN, not an
            // exception.
            return (float)((this.Rotation - reference.Rotation).AbsoluteRotation(0) / (this.Time - reference.Time).TotalSeconds);
        }

        public void SpeedAndTimestamp(ref RotationTimePair reference, out BKTimeSpan timestamp, out float speed)
        {
            speed = Speed(ref reference);
            // The midpoint is taken on the long values with integer division, which rounds toward
            // zero.
            timestamp = (BKTimeSpan)(((long)(this.Time + reference.Time)) / 2);
        }

        #region Properties

        public Rotation Rotation
        {
            get { return m_rotation; }
            set { m_rotation = value; }
        }

        public BKTimeSpan Time
        {
            get { return m_time; }
            set { m_time = value; }
        }
        #endregion Properties

        #region Preserve it's a struct
        private Rotation m_rotation;
        private BKTimeSpan m_time;
        #endregion
    }
}
