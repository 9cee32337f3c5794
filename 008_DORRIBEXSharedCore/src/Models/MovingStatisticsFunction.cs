/*
 * Keeps running statistics over a sliding time window and tracks the best full-window result. Most
 * Moving classes first let their base class fold a sample into its totals, then record the sample
 * in a list. While the base's DoseCount exceeds the window length, they evict the oldest sample
 * through Subtract, which undoes it in the base and drops the list head. When DoseCount equals the
 * window length exactly, Result() is folded into a running maximum returned by Result2.
 * AverageFunction, SumFunction and AngularAverageFunction supply the add and subtract arithmetic,
 * and LdenAverageFunction splits samples into day, evening and night doses with penalties.
 */
using System.Collections.Generic;
using System.Linq;

namespace DORRIBEX.Shared.Core.Models
{
    /// <summary>
    /// Windowed variant of StatisticsFunction. Result is the percentile keyed by Name, and whole
    /// sample vectors are kept in arrival order so the oldest can be handed back to the base.
    /// </summary>
    public class MovingStatisticsFunction : StatisticsFunction
    {
        /// <summary>
        /// Samples currently inside the window, oldest first. Subtract always removes index 0, so
        /// this order must match the order in which the base received them.
        /// </summary>
        private List<MovingVectorPoint> MovingData { get; } = new List<MovingVectorPoint>();
        /// <summary>
        /// Highest Result seen at a full window. It starts at float.MinValue and changes only on
        /// adds where DoseCount equals the window length.
        /// </summary>
        private float _result2 = float.MinValue;

        public MovingStatisticsFunction(ParameterConfiguration description, string name, short[] fractiles, float sensitivity) : base(description, name, fractiles, sensitivity)
        {
        }

        public override void Add(int[] values, double elapsed, System.DateTime time)
        {
            base.Add(values, elapsed, time);

            MovingData.Add(new MovingVectorPoint { Elapsed = elapsed, Values = values });

            // Evicts oldest samples while the base's DoseCount exceeds the window length in
            // seconds. Each pass passes the current list head to Subtract, which removes it.
            while (DoseCount > Description.PostProcessingParameterSetup.Time.TotalSeconds)
                Subtract(MovingData[0].Values, MovingData[0].Elapsed);

            // This is an exact equality test, so the peak is updated only when DoseCount lands
            // precisely on the window length. If the sample durations never sum to it, the peak
            // keeps its start value.
            if (DoseCount == Description.PostProcessingParameterSetup.Time.TotalSeconds)
                _result2 = System.Math.Max(Result(), _result2);
        }

        /// <summary>
        /// Undoes the sample in the base first, then drops the list head, which is taken to be the
        /// sample just passed in.
        /// </summary>
        internal override void Subtract(int[] values, double elapsed)
        {
            base.Subtract(values, elapsed);

            MovingData.Remove(MovingData[0]);
        }

        /// <summary>
        /// Overrides the base Reset with nothing, so the window list, the base totals and the
        /// stored peak all survive a Reset call.
        /// </summary>
        public override void Reset()
        {
 
        }

        public override float Result()
        {
            return ResultPercentile(Name);
        }

        public override float Result2()
        {
            // Maps the stored peak to NaN when IsUndefined rejects it. The peak starts at
            // float.MinValue.
            return !IsUndefined(_result2) ? _result2 : float.NaN;
        }

    }

    /// <summary>
    /// Windowed DoseAddFunction with two modes. With calculateAsMax, it forwards every Add and
    /// Subtract to an inner MovingMaxMaxFunction and reports that function's result. Otherwise it
    /// windows its own dose over samples whose duration equals the measurement period.
    /// </summary>
    public class MovingDoseAddFunction : DoseAddFunction
    {
        /// <summary>
        /// Non-null only in max mode; its presence selects the mode in Add, Subtract and Result.
        /// </summary>
        private MovingMaxMaxFunction _movingMaxFunction;
        private List<MovingPoint> MovingData { get; } = new List<MovingPoint>();
        private float _result2 = float.MinValue;

        public MovingDoseAddFunction(ParameterConfiguration description, string name, bool calculateAsMax) : base(description, name)
        {
            if (calculateAsMax)
                _movingMaxFunction = new MovingMaxMaxFunction(description, name);
        }

        public override void Add(double dB, double elapsed, System.DateTime time)
        {
            if (_movingMaxFunction != null)
            {
                _movingMaxFunction.Add(dB, elapsed, time);
                // Returning here means that in max mode this object's own window, DoseCount and
                // _result2 never change.
                return;
            }

            // Samples whose duration differs from Description.PeriodTime are dropped by an exact
            // double comparison, so every stored sample has the same length.
            if (elapsed != Description.PeriodTime.TotalSeconds)
                return;

            base.Add(dB, elapsed, time);

            MovingData.Add(new MovingPoint { Elapsed = elapsed, Value = dB });

            while (DoseCount > Description.PostProcessingParameterSetup.Time.TotalSeconds) 
                Subtract(MovingData[0].Value, MovingData[0].Elapsed);

            if (DoseCount == Description.PostProcessingParameterSetup.Time.TotalSeconds) 
                _result2 = System.Math.Max(Result(), _result2);
        }

        /// <summary>
        /// Called by the eviction loop in Add and dispatched the same way as Add, so in max mode
        /// only the inner function's window shrinks.
        /// </summary>
        internal override void Subtract(double dB, double elapsed)
        {
            if (_movingMaxFunction != null)
            {
                _movingMaxFunction.Subtract(dB, elapsed);
                return;
            }

            base.Subtract(dB, elapsed);

            MovingData.Remove(MovingData[0]);
        }

        public override void Reset()
        {
            
        }

        public override float Result()
        {
            // In max mode, the inner function's windowed maximum replaces the dose result.
            return _movingMaxFunction != null ? _movingMaxFunction.Result() : base.Result();
        }

        public override float Result2()
        {
            return !IsUndefined(_result2) ? _result2 : float.NaN;
        }

    }

    /// <summary>
    /// Same period-length filter, windowing and max-mode delegation as MovingDoseAddFunction,
    /// applied on top of Lavs4DoseAddFunction.
    /// </summary>
    public class MovingLavs4DoseAddFunction : Lavs4DoseAddFunction
    {
        private MovingMaxMaxFunction _movingMaxFunction;
        private List<MovingPoint> MovingData { get; } = new List<MovingPoint>();
        private float _result2 = float.MinValue;

        public MovingLavs4DoseAddFunction(ParameterConfiguration description, string name, bool calculateAsMax) : base(description, name)
        {
            if (calculateAsMax)
                _movingMaxFunction = new MovingMaxMaxFunction(description, name);
        }

        public override void Add(double dB, double elapsed, System.DateTime time)
        {
            if (_movingMaxFunction != null)
            {
                _movingMaxFunction.Add(dB, elapsed, time);
                return;
            }

            if (elapsed != Description.PeriodTime.TotalSeconds)
                return;

            base.Add(dB, elapsed, time);

            MovingData.Add(new MovingPoint { Elapsed = elapsed, Value = dB });

            while (DoseCount > Description.PostProcessingParameterSetup.Time.TotalSeconds)
                Subtract(MovingData[0].Value, MovingData[0].Elapsed);

            if (DoseCount == Description.PostProcessingParameterSetup.Time.TotalSeconds)
                _result2 = System.Math.Max(Result(), _result2);
        }

        internal override void Subtract(double dB, double elapsed)
        {
            if (_movingMaxFunction != null)
            {
                _movingMaxFunction.Subtract(dB, elapsed);
                return;
            }


            base.Subtract(dB, elapsed);


            MovingData.Remove(MovingData[0]);
        }

        public override void Reset()
        {
            
        }

        public override float Result()
        {
            return _movingMaxFunction != null ? _movingMaxFunction.Result() : base.Result();
        }

        public override float Result2()
        {
            return !IsUndefined(_result2) ? _result2 : float.NaN;
        }

    }

    /// <summary>
    /// Same period-length filter, windowing and max-mode delegation as MovingDoseAddFunction,
    /// applied on top of Lavs5DoseAddFunction.
    /// </summary>
    public class MovingLavs5DoseAddFunction : Lavs5DoseAddFunction
    {
        private MovingMaxMaxFunction _movingMaxFunction;
        private List<MovingPoint> MovingData { get; } = new List<MovingPoint>();
        private float _result2 = float.MinValue;

        public MovingLavs5DoseAddFunction(ParameterConfiguration description, string name, bool calculateAsMax) : base(description, name)
        {
            if (calculateAsMax)
                _movingMaxFunction = new MovingMaxMaxFunction(description, name);
        }

        public override void Add(double dB, double elapsed, System.DateTime time)
        {
            if (_movingMaxFunction != null)
            {
                _movingMaxFunction.Add(dB, elapsed, time);
                return;
            }

            if (elapsed != Description.PeriodTime.TotalSeconds)
                return;

            base.Add(dB, elapsed, time);

            MovingData.Add(new MovingPoint { Elapsed = elapsed, Value = dB });

            while (DoseCount > Description.PostProcessingParameterSetup.Time.TotalSeconds)
                Subtract(MovingData[0].Value, MovingData[0].Elapsed);

            if (DoseCount == Description.PostProcessingParameterSetup.Time.TotalSeconds)
                _result2 = System.Math.Max(Result(), _result2);
        }

        internal override void Subtract(double dB, double elapsed)
        {
            if (_movingMaxFunction != null)
            {
                _movingMaxFunction.Subtract(dB, elapsed);
                return;
            }

            base.Subtract(dB, elapsed);


            MovingData.Remove(MovingData[0]);
        }

        public override void Reset()
        {
            
        }

        public override float Result()
        {
            return _movingMaxFunction != null ? _movingMaxFunction.Result() : base.Result();
        }

        public override float Result2()
        {
            return !IsUndefined(_result2) ? _result2 : float.NaN;
        }

    }

    /// <summary>
    /// Windowed sound exposure built on MovingDoseAddFunction. Outside max mode, each level is
    /// reduced by 10·log10 of its duration before entering the dose, and Result adds 10·log10 of
    /// DoseCount back.
    /// </summary>
    public class MovingSoundExposureFunction : MovingDoseAddFunction
    {
        /// <summary>
        /// The same flag goes to the base constructor, so when it is true the base holds an inner
        /// MovingMaxMaxFunction and Add, Subtract and Result all pass straight through.
        /// </summary>
        private bool _calculateAsMax;

        public MovingSoundExposureFunction(ParameterConfiguration description, string name, bool calculateAsMax) : base(description, name, calculateAsMax)
        {
            _calculateAsMax = calculateAsMax;
        }

        public override void Add(double dB, double elapsed, System.DateTime time)
        {
            if (_calculateAsMax)
                base.Add(dB, elapsed, time);
            else
            {
                // Skips a mismatched sample before the correction is computed; the base repeats
                // this check.
                if (elapsed != Description.PeriodTime.TotalSeconds)
                    return;

                // The window stores the corrected value, and Subtract removes it as stored, so a
                // removed sample cancels exactly what it added.
                base.Add(dB - 10.0 * System.Math.Log10(elapsed), elapsed, time);
            }
        }

        internal override void Subtract(double dB, double elapsed)
        {
            if (_calculateAsMax)
                base.Subtract(dB, elapsed);
            else
                base.Subtract(dB, elapsed);

        }

        public override float Result()
        {

            if (_calculateAsMax) return base.Result();

            // Example: a 1 s sample gets no correction at Add. If DoseCount is 60, Result adds
            // 10·log10(60) ≈ 17.8 dB to the base result.
            float result = base.Result();

            // An undefined base result is returned unchanged, without the offset.
            if (!IsUndefined(result))
                return result + (float)(10.0 * System.Math.Log10(DoseCount));

            return result;
        }

    }

    /// <summary>
    /// Windowed maximum whose window length is Description.PeriodTime rather than the
    /// post-processing time used by the other windowed classes. MovingDoseAddFunction and its Lavs
    /// variants create one for max mode.
    /// </summary>
    public class MovingMaxMaxFunction : MaxFunction
    {
        private List<MovingPoint> MovingData { get; } = new List<MovingPoint>();
        private float _result2 = float.MinValue;

        public MovingMaxMaxFunction(ParameterConfiguration description, string name) : base(description, name)
        {
        }

        public override void Add(double dB, double elapsed, System.DateTime time)
        {
            base.Add(dB, elapsed, time);

            MovingData.Add(new MovingPoint { Elapsed = elapsed, Value = dB });

            while (DoseCount > Description.PeriodTime.TotalSeconds)
                Subtract(MovingData[0].Value, MovingData[0].Elapsed);

            if (DoseCount == Description.PeriodTime.TotalSeconds)
                _result2 = System.Math.Max(Result(), _result2);


        }

        internal override void Subtract(double dB, double elapsed)
        {

            base.Subtract(dB, elapsed);

            MovingData.Remove(MovingData[0]);

            // The head is removed before this point, so the evicted sample is not considered. If
            // base.Subtract left Max at double.MinValue, Max is rebuilt from the defined values
            // still in the window; with none left, it stays at double.MinValue.
            if (Max == double.MinValue && MovingData.Any(m => !IsUndefined(m.Value)))
                Max = MovingData.Where(m => !IsUndefined(m.Value)).Max(m => m.Value);
        }

        public override void Reset()
        {
            
        }

        public override float Result2()
        {
            return !IsUndefined(_result2) ? _result2 : float.NaN;
        }
    }

    /// <summary>
    /// Windowed maximum over the post-processing time, using the same eviction and rebuild steps as
    /// MovingMaxMaxFunction.
    /// </summary>
    public class MovingMaxFunction : MaxFunction
    {
        private List<MovingPoint> MovingData { get; } = new List<MovingPoint>();

        private float _result2 = float.MinValue;

        public MovingMaxFunction(ParameterConfiguration description, string name) : base(description, name)
        {
        }

        public override void Add(double dB, double elapsed, System.DateTime time)
        {
            base.Add(dB, elapsed, time);

            MovingData.Add(new MovingPoint { Elapsed = elapsed, Value = dB });

            while (DoseCount > Description.PostProcessingParameterSetup.Time.TotalSeconds)
                Subtract(MovingData[0].Value, MovingData[0].Elapsed);

            if (DoseCount == Description.PostProcessingParameterSetup.Time.TotalSeconds)
                _result2 = System.Math.Max(Result(), _result2);
        }

        internal override void Subtract(double dB, double elapsed)
        {
            base.Subtract(dB, elapsed);

            MovingData.Remove(MovingData[0]);

            if (Max == double.MinValue && MovingData.Any(m => !IsUndefined(m.Value)))
                Max = MovingData.Where(m => !IsUndefined(m.Value)).Max(m => m.Value);
        }

        public override void Reset()
        {
            
        }

        public override float Result2()
        {
            return !IsUndefined(_result2) ? _result2 : float.NaN;
        }
    }

    public class MovingMinFunction : MinFunction
    {
        private List<MovingPoint> MovingData { get; } = new List<MovingPoint>();
        private float _result2 = float.MinValue;

        public MovingMinFunction(ParameterConfiguration description, string name) : base(description, name)
        {
        }

        public override void Add(double dB, double elapsed, System.DateTime time)
        {
            base.Add(dB, elapsed, time);

            MovingData.Add(new MovingPoint {Elapsed = elapsed, Value = dB});

            while (DoseCount > Description.PostProcessingParameterSetup.Time.TotalSeconds)
                Subtract(MovingData[0].Value, MovingData[0].Elapsed);

            // The peak is folded with Math.Max, so Result2 keeps the largest minimum seen over
            // full windows.
            if (DoseCount == Description.PostProcessingParameterSetup.Time.TotalSeconds)
                _result2 = System.Math.Max(Result(), _result2);
        }

        internal override void Subtract(double dB, double elapsed)
        {
            base.Subtract(dB, elapsed);
            MovingData.Remove(MovingData[0]);

            // double.MaxValue marks an emptied minimum, which is rebuilt from the remaining
            // defined values in the same way as the maximum classes.
            if (Min == double.MaxValue && MovingData.Any(m => !IsUndefined(m.Value)))
                Min = MovingData.Where(m => !IsUndefined(m.Value)).Min(m => m.Value);
        }

        public override void Reset()
        {
            
        }

        public override float Result2()
        {
            return !IsUndefined(_result2) ? _result2 : float.NaN;
        }
    }

    /// <summary>
    /// Time-weighted mean in which each defined value is weighted by its duration, so Result is the
    /// sum of value·elapsed divided by the total elapsed time.
    /// </summary>
    public class AverageFunction : RangeFunction
    {
        /// <summary>
        /// Stays NaN until the first defined value, which lets Result report NaN for a run with no
        /// usable data.
        /// </summary>
        private double _dose = double.NaN;

        public AverageFunction(ParameterConfiguration description, string name) : base(description, name)
        {
        }

        public override void Add(double dB, double elapsed, System.DateTime time)
        {
            // The single-value overload uses the value as its own lower and upper range bound.
            Add(dB, elapsed, time, dB, dB);
        }

        public override void Add(double dB, double elapsed, System.DateTime time, double dBLower, double dBUpper)
        {
            if (!IsUndefined(dB))
            {
                if (double.IsNaN(_dose)) _dose = 0.0;

                // Example: 50 for 2 s and then 60 for 3 s give _dose 280 and DoseCount 5, so
                // Result is 56.
                _dose += dB * elapsed;

                DoseCount += elapsed;
            }

            // Appended after the totals change, so the point carries the mean including this
            // sample. An undefined sample still adds a point carrying the unchanged mean.
            Evolution?.Add(new EvolutionPoint { Time = time, Value = Result() });

            base.Add(dB, elapsed, time, dBLower, dBUpper);
        }

        internal override void Subtract(double dB, double elapsed)
        {
            // Add counted only defined values, so only they are taken back out; an undefined
            // sample leaves the totals as they are.
            if (!IsUndefined(dB))
            {
                _dose -= dB * elapsed;
                DoseCount -= elapsed;
            }
        }

        public override float Result()
        {
            // Once subtraction has brought DoseCount back to 0, _dose is 0 rather than NaN, and
            // this guard returns NaN instead of dividing by zero.
            if (DoseCount > 0 && !double.IsNaN(_dose))
                return System.Convert.ToSingle(_dose / DoseCount);

            return float.NaN;
        }

        public override void Reset()
        {
            // Clears the totals back to the no-data state after the base reset.
            base.Reset();

            _dose = double.NaN;
            DoseCount = 0.0;
        }
    }

    public class MovingAverageFunction : AverageFunction
    {
        private List<MovingPoint> MovingData { get; } = new List<MovingPoint>();
        private float _result2 = float.MinValue;

        public MovingAverageFunction(ParameterConfiguration description, string name) : base(description, name)
        {
        }

        public override void Add(double dB, double elapsed, System.DateTime time)
        {
            base.Add(dB, elapsed, time);

            MovingData.Add(new MovingPoint { Elapsed = elapsed, Value = dB });

            // AverageFunction adds each defined sample's elapsed time to DoseCount, and Subtract
            // takes it off. With 1 s samples and a 60 s window, the 61st sample raises DoseCount
            // to 61, and one eviction brings it back to 60. An undefined head sample changes no
            // totals, so the loop drops it and moves on to the next.
            while (DoseCount > Description.PostProcessingParameterSetup.Time.TotalSeconds)
                Subtract(MovingData[0].Value, MovingData[0].Elapsed);

            if (DoseCount == Description.PostProcessingParameterSetup.Time.TotalSeconds)
                _result2 = System.Math.Max(Result(), _result2);
        }

        internal override void Subtract(double dB, double elapsed)
        {
            base.Subtract(dB, elapsed);

            MovingData.Remove(MovingData[0]);
        }

        public override void Reset()
        {
            
        }

        public override float Result2()
        {
            return !IsUndefined(_result2) ? _result2 : float.NaN;
        }

        public override float Result()
        {
            return base.Result();
        }
    }

    /// <summary>
    /// Plain sum of defined values. Durations are not used as weights, but they still accumulate in
    /// DoseCount, which the windowed subclass uses as its window clock.
    /// </summary>
    public class SumFunction : RangeFunction
    {
        private double _dose = double.NaN;

        public SumFunction(ParameterConfiguration description, string name) : base(description, name)
        {
        }

        public override void Add(double dB, double elapsed, System.DateTime time)
        {
            Add(dB, elapsed, time, dB, dB);
        }

        public override void Add(double dB, double elapsed, System.DateTime time, double dBLower, double dBUpper)
        {
            if (!IsUndefined(dB))
            {
                if (double.IsNaN(_dose)) _dose = 0.0;

                // Example: the values 2, 5 and 1, each lasting 10 s, give _dose 8 and DoseCount
                // 30.
                _dose += dB;

                DoseCount += elapsed;
            }


            Evolution?.Add(new EvolutionPoint { Time = time, Value = Result() });

            base.Add(dB, elapsed, time, dBLower, dBUpper);

        }

        internal override void Subtract(double dB, double elapsed)
        {
            if (!IsUndefined(dB))
            {
                _dose -= dB;
                DoseCount -= elapsed;
            }
        }

        public override float Result()
        {
            // Reports NaN when no time is counted, even if subtraction has left _dose at 0.
            if (DoseCount > 0 && !double.IsNaN(_dose))
                return System.Convert.ToSingle(_dose);

            return float.NaN;
        }

        public override void Reset()
        {
            base.Reset();

            _dose = double.NaN;
            DoseCount = 0.0;
        }
    }

    /// <summary>
    /// Sum over the last post-processing window; Result2 keeps the largest full-window sum.
    /// </summary>
    public class MovingSumFunction : SumFunction
    {
        private List<MovingPoint> MovingData { get; } = new List<MovingPoint>();
        private float _result2 = float.MinValue;

        public MovingSumFunction(ParameterConfiguration description, string name) : base(description, name)
        {
        }

        public override void Add(double dB, double elapsed, System.DateTime time)
        {
            base.Add(dB, elapsed, time);

            MovingData.Add(new MovingPoint { Elapsed = elapsed, Value = dB });

            while (DoseCount > Description.PostProcessingParameterSetup.Time.TotalSeconds)
                Subtract(MovingData[0].Value, MovingData[0].Elapsed);

            if (DoseCount == Description.PostProcessingParameterSetup.Time.TotalSeconds)
                _result2 = System.Math.Max(Result(), _result2);

        }

        internal override void Subtract(double dB, double elapsed)
        {
            base.Subtract(dB, elapsed);

            MovingData.Remove(MovingData[0]);

        }

        public override void Reset()
        {
            
        }

        public override float Result2()
        {
            return !IsUndefined(_result2) ? _result2 : float.NaN;
        }

        public override float Result()
        {
            return base.Result();
        }
    }

    /// <summary>
    /// Averages directions in degrees, carried in the dB argument, as unit vectors weighted by
    /// duration. Values on both sides of 0° therefore average around the circle instead of
    /// arithmetically.
    /// </summary>
    public class AngularAverageFunction : RangeFunction
    {
        private double _doseX = double.NaN;
        private double _doseY = double.NaN;

        public AngularAverageFunction(ParameterConfiguration description, string name) : base(description, name)
        {
        }

        public override void Add(double dB, double elapsed, System.DateTime time)
        {
            Add(dB, elapsed, time, dB, dB);
        }

        public override void Add(double dB, double elapsed, System.DateTime time, double dBLower, double dBUpper)
        {
            if (!IsUndefined(dB))
            {
       
                // Example: 350° and 10° for 1 s each give sine parts that cancel and cosine parts
                // of about 0.985 each, so the mean is 0° rather than 180°.
                var angle = (System.Math.PI / 180) * dB;

                if (double.IsNaN(_doseX)) _doseX = 0.0;

                if (double.IsNaN(_doseY)) _doseY = 0.0;

                _doseY += System.Math.Sin(angle) * elapsed;

                _doseX += System.Math.Cos(angle) * elapsed;

                DoseCount += elapsed;
            }

            Evolution?.Add(new EvolutionPoint { Time = time, Value = Result() });

            base.Add(dB, elapsed, time, dBLower, dBUpper);

        }

        internal override void Subtract(double dB, double elapsed)
        {
            if (!IsUndefined(dB))
            {
                var angle = (System.Math.PI / 180) * dB;

                _doseY -= System.Math.Sin(angle) * elapsed;
                _doseX -= System.Math.Cos(angle) * elapsed;

                DoseCount -= elapsed;
            }
        }

        public override void Reset()
        {
            base.Reset();

            _doseX = double.NaN;
            _doseY = double.NaN;
            DoseCount = 0.0;
        }

        public override float Result()
        {
            if (DoseCount > 0 && !double.IsNaN(_doseY) && !double.IsNaN(_doseX))
            {
                // Dividing both sums by the positive DoseCount scales the vector without changing
                // its direction, so Atan2 yields the same angle either way.
                var angle = (180 / System.Math.PI) * System.Math.Atan2(_doseY / DoseCount, _doseX / DoseCount);

                // Atan2 gives −180..180 degrees, and negative results are shifted up by 360, so
                // the result lies in [0, 360); for example, −30 becomes 330.
                angle = angle >= 0 ? angle : angle + 360;

                return System.Convert.ToSingle(angle);
            }

            return float.NaN;
        }
    }

    /// <summary>
    /// Windowed direction average; Result2 keeps the numerically largest full-window angle.
    /// </summary>
    public class MovingAngularAverageFunction : AngularAverageFunction
    {
        private List<MovingPoint> MovingData { get; } = new List<MovingPoint>();
        private float _result2 = float.MinValue;

        public MovingAngularAverageFunction(ParameterConfiguration description, string name) : base(description, name)
        {
        }

        public override void Add(double dB, double elapsed, System.DateTime time)
        {
            base.Add(dB, elapsed, time);

            MovingData.Add(new MovingPoint { Elapsed = elapsed, Value = dB });

            while (DoseCount > Description.PostProcessingParameterSetup.Time.TotalSeconds)
                Subtract(MovingData[0].Value, MovingData[0].Elapsed);

            if (DoseCount == Description.PostProcessingParameterSetup.Time.TotalSeconds)
                _result2 = System.Math.Max(Result(), _result2);

        }

        internal override void Subtract(double dB, double elapsed)
        {
            base.Subtract(dB, elapsed);

            MovingData.Remove(MovingData[0]);

        }

        public override void Reset()
        {
            
        }

        public override float Result2()
        {
            return !IsUndefined(_result2) ? _result2 : float.NaN;
        }
    }

    /// <summary>
    /// Combined day-evening-night level. Every sample enters the base dose with the evening or
    /// night penalty added to its value. It also enters, without the penalty, one of three
    /// per-period DoseAddFunction instances that the properties below expose.
    /// </summary>
    public class LdenAverageFunction : DoseAddFunction
    {
        private DoseAddFunction _dayDoseAddFunction;
        private DoseAddFunction _eveningDoseAddFunction;
        private DoseAddFunction _nightDoseAddFunction;

        /// <summary>
        /// Penalties and period starts are read once at construction from the post-processing
        /// setup. Starts are seconds after midnight and are compared with the sample's TimeOfDay.
        /// </summary>
        double _eveningPenalty;
        double _nightPenalty;
        System.TimeSpan _dayStart;
        System.TimeSpan _eveningStart;
        System.TimeSpan _nightStart;

        public LdenAverageFunction(ParameterConfiguration description, string name) : base(description, name)
        {
            _eveningPenalty = description.PostProcessingParameterSetup.LdenEveningPenalty;
            _nightPenalty = description.PostProcessingParameterSetup.LdenNightPenalty;
            _dayStart = System.TimeSpan.FromSeconds(description.PostProcessingParameterSetup.LdenDayStart);
            _eveningStart = System.TimeSpan.FromSeconds(description.PostProcessingParameterSetup.LdenEveningStart);
            _nightStart = System.TimeSpan.FromSeconds(description.PostProcessingParameterSetup.LdenNightStart);

            _dayDoseAddFunction = new DoseAddFunction(description, name + "_Day");
            _eveningDoseAddFunction = new DoseAddFunction(description, name + "_Evening");
            _nightDoseAddFunction = new DoseAddFunction(description, name + "_Night");
        }

        /// <summary>
        /// Add one value in correct function.
        /// </summary>
        /// <param name="dB">Value in broadband</param>
        /// <param name="elapsed">Elapsed time of measurement</param>
        /// <param name="time">Time of measurement</param>
        public override void Add(double dB, double elapsed, System.DateTime time)
        {
            // When the evening start is not inside [day start, night start), no evening band is
            // used: that interval is day and every other time of day is night. Times are not
            // wrapped past midnight, so night is the span before day start plus the span from
            // night start on.
            if (_eveningStart >= _nightStart || _eveningStart < _dayStart)
            {
                if (time.TimeOfDay >= _dayStart && time.TimeOfDay < _nightStart)
                {
                    _dayDoseAddFunction.Add(dB, elapsed, time);
                    base.Add(dB, elapsed, time);
                }
                else
                {
                    _nightDoseAddFunction.Add(dB, elapsed, time);
                    base.Add(dB + _nightPenalty, elapsed, time);
                }
            }
            else
            {
                // Example with starts at 07:00, 19:00 and 23:00: a sample at 20:30 goes to the
                // evening function as is and into the base dose with the evening penalty added,
                // while one at 02:00 falls through to night.
                if (time.TimeOfDay >= _dayStart && time.TimeOfDay < _eveningStart)
                {
                    _dayDoseAddFunction.Add(dB, elapsed, time);
                    base.Add(dB, elapsed, time);
                }
                else if (time.TimeOfDay >= _eveningStart && time.TimeOfDay < _nightStart)
                {
                    _eveningDoseAddFunction.Add(dB, elapsed, time);
                    base.Add(dB + _eveningPenalty, elapsed, time);
                }
                else
                {
                    _nightDoseAddFunction.Add(dB, elapsed, time);
                    base.Add(dB + _nightPenalty, elapsed, time);
                }
            }
        }

        /// <summary>
        /// Reset doses
        /// </summary>
        public override void Reset()
        {
            // Clears the combined dose and all three period doses together.
            base.Reset();
            _dayDoseAddFunction.Reset();
            _eveningDoseAddFunction.Reset();
            _nightDoseAddFunction.Reset();
        }

        /// <summary>
        /// DoseCount during day
        /// </summary>
        public double DayDoseCount => _dayDoseAddFunction.DoseCount;

        /// <summary>
        /// DoseCount during evening
        /// </summary>
        public double EveningDoseCount => _eveningDoseAddFunction.DoseCount;

        /// <summary>
        /// DoseCount during night
        /// </summary>
        public double NightDoseCount => _nightDoseAddFunction.DoseCount;

        /// <summary>
        /// Result of dose of day moment
        /// </summary>
        public float DayResult => _dayDoseAddFunction.Result();

        /// <summary>
        /// Result of dose of evening moment
        /// </summary>
        public float EveningResult => _eveningDoseAddFunction.Result();

        /// <summary>
        /// Result of dose of night moment
        /// </summary>
        public float NightResult => _nightDoseAddFunction.Result();

    }

}
