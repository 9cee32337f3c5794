/*
 * Accumulates measured levels over a measurement and reduces them to summary results. Each
 * subclass takes samples through Add, keeps its own running state (energy sum, extreme, per-band
 * arrays or a statistics object) and exposes it through Result, ResultSpectrum or
 * ResultCPBSpectrum. After most Adds it also appends an EvolutionPoint. Across every Add, the base
 * class keeps the overall Lower/Upper range. Reset must run before the first Add, because it
 * creates Evolution and the per-band arrays and puts NaN into the range fields; before that,
 * Evolution is null and Lower/Upper hold 0. DifferenceFunction and CrestFunction hold no samples
 * of their own and combine two other functions result by result and evolution point by evolution
 * point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using DORRIBEX.Shared.Core.Helpers;

namespace DORRIBEX.Shared.Core.Models
{
    /// <summary>
    /// Function for statistical calculations.
    /// </summary>
    public class RangeFunction
    {
        /// <summary>
        /// Running sum of elapsed time for the samples counted so far; the energy-average
        /// subclasses divide by it, and Subtract takes time back out of it.
        /// </summary>
        public double DoseCount=0;
        /// <summary>
        /// Set by MaxFunction and MinFunction to the time of the sample that last set a new
        /// extreme; Reset puts DateTime.MinValue here.
        /// </summary>
        public DateTime PeakTime { get; protected set; }
        /// <summary>
        /// Null until Reset assigns a list. It is virtual so that combining functions can build
        /// their points on each read instead of storing them.
        /// </summary>
        public virtual List<EvolutionPoint> Evolution { get; protected set; }

        /// <summary>
        /// Per-band time of the last new extreme; only the spectrum Max/Min Reset methods allocate
        /// it, sized to the axis length.
        /// </summary>
        public DateTime[] PeakTimeSpectrum { get; protected set; }

        /// <summary>
        /// Description of the function configuration
        /// </summary>
        public ParameterConfiguration Description { get; }

        /// <summary>
        /// Running minimum of defined inputs; NaN after Reset means no value has arrived yet, so
        /// the first defined value is taken as is.
        /// </summary>
        public float Lower
        {
            get;
            protected set;
        }

        public float Upper
        {
            get;
            protected set;
        }

        /// <summary>
        /// Per-band or per-fractile range arrays; only the spectrum and statistics Reset methods
        /// allocate them, so they stay null on plain broadband functions.
        /// </summary>
        public float[] LowerSpectrum
        {
            get; set;
        }

        public float[] UpperSpectrum
        {
            get; set;
        }
        public string Name { get;}

        /// <summary>
        /// Case-sensitive substring test on Name; a null or empty name gives false.
        /// </summary>
        public bool IsVibration
        {
            get
            {
               return !string.IsNullOrEmpty(this.Name) ? this.Name.Contains("Vibration") : false;
            }
        }

        /// <summary>
        /// Protected, so instances come only from subclasses or from the static factories below.
        /// </summary>
        protected RangeFunction(ParameterConfiguration description, string name)
        {
            this.Description = description;
            this.Name = name;
        }

        /// <summary>
        /// Maps the configured FunctionType to a concrete class. Average, any type not listed, and
        /// LavsDoseAdd with an averaging mode other than avS4 or avS5 all return null. The returned
        /// object still needs Reset before it can take samples.
        /// </summary>
        public static RangeFunction GetBroadBandRangeFunction(ParameterConfiguration description, string name)
        {
            switch (description.FunctionType)
            {
                case FunctionType.MaxPeakDoseAdd:
                    return new DoseAddFunction(description, name);
                case FunctionType.Max:
                case FunctionType.MaxPeak:
                case FunctionType.MaxPeak2:
                    return new MaxFunction(description, name);
                case FunctionType.Min:
                    return new MinFunction(description, name);
                case FunctionType.TaktMax:
                    return new TaktMaxFunction(description, name);
                case FunctionType.SoundExposure:
                    return new SoundExposureFunction(description, name);
                case FunctionType.LavsDoseAdd:
                    // For LavsDoseAdd the averaging mode chooses the exchange-rate factor; any
                    // other mode falls through the break to the null return.
                    if (description.AveragingMode == AveragingMode.avS4)
                        return new Lavs4DoseAddFunction(description, name);
                    if (description.AveragingMode == AveragingMode.avS5)
                        return new Lavs5DoseAddFunction(description, name);
                    break;
                case FunctionType.TimeIntegrated:
                    return new AverageFunction(description, name);
                case FunctionType.Average:
                    break;
            }
            return null;
        }

        /// <summary>
        /// Returns null when there is no measurement or no broadband buffer. Otherwise it returns
        /// the function already in the list with this exact name. If none exists and the name
        /// begins with "LN", it builds one from the buffer entry whose key has that name.
        /// </summary>
        public static RangeFunction GetDifferenceParameterFunction(Measurement measurement, List<RangeFunction> functions, string name)
        {
            if (measurement?.BroadbandBuffer == null)
                return null;

            // Name match is exact and case-sensitive; if several entries share a name, the first
            // one wins.
            var function = functions.FirstOrDefault(f => f.Name == name);
            if (function == null && name.StartsWith("LN"))
            {
                var configuration = measurement.BroadbandBuffer.FirstOrDefault(b => b.Key.Name == name).Key;
                if (configuration == null)
                    return null;
                // The new helper is tied to the first StatisticsFunction in the list; First()
                // throws InvalidOperationException when the list holds none.
                function = new StatisticsHelperFunction(configuration, configuration.Name, functions.OfType<StatisticsFunction>().First());
                // Appends to the caller's list, so a later call with the same name finds this
                // instance instead of building another.
                functions.Add(function);
            }
            return function;
        }

        /// <summary>
        /// Add new value to the function and update it.
        /// </summary>
        /// <param name="dB"></param>
        /// <param name="elapsed"></param>
        public virtual void Add(double dB, double elapsed, DateTime time)
        {
            // Undefined samples leave the range unchanged; defined ones are narrowed to float
            // before the comparison.
            if (!IsUndefined(dB))
            {
                // Example: Lower is NaN, then 72.4 arrives and Lower becomes 72.4; a later 70.1
                // lowers it to 70.1, and a later 75.0 leaves it alone.
                this.Lower = float.IsNaN(this.Lower) ? (float)dB : Math.Min(this.Lower,(float)dB);
                this.Upper = float.IsNaN(this.Upper) ? (float)dB : Math.Max(this.Upper,(float)dB);
            }
        }

        /// <summary>
        /// Updates the range from separate bound values, each checked for being undefined on its
        /// own; the dB argument itself plays no part here.
        /// </summary>
        public virtual void Add(double dB, double elapsed, DateTime time, double dBLower, double dBUpper)
        {
            if (!IsUndefined(dBLower))
                this.Lower = float.IsNaN(this.Lower) ? (float)dBLower : Math.Min(this.Lower,(float)dBLower);
            if (!IsUndefined(dBUpper))
                this.Upper =  float.IsNaN(this.Upper) ? (float)dBUpper : Math.Max(this.Upper,(float)dBUpper);
        }

        /// <summary>
        /// Remove a value from the function.
        /// </summary>
        /// <param name="dB"></param>
        /// <param name="elapsed"></param>
        internal virtual void Subtract(double dB, double elapsed)
        {
            
        }

        /// <summary>
        /// A double counts as undefined when it is NaN, when it equals double.MinValue, or when its
        /// float cast meets the float sentinels below.
        /// </summary>
        protected bool IsUndefined(double value)
        {
            return ((this.IsUndefined((float) value) || double.IsNaN(value)) || value == double.MinValue);
        }

        protected bool IsUndefined(float value)
        {
             // Besides NaN and float.MinValue, the level that GeneralHelper.TodB100Float gives for
             // short.MinValue also counts as undefined.
             return (((float.IsNaN(value) || ((double)value) == GeneralHelper.TodB100Float(short.MinValue))) || value == float.MinValue); 
        }

        /// <summary>
        /// NaN from the base means that this kind of function gives no broadband result.
        /// </summary>
        public virtual float Result()
        {
            return float.NaN;
        }

        public virtual float Result2()
        {
            return float.NaN;
        }

        /// <summary>
        /// An empty array marks a function without a spectrum result.
        /// </summary>
        public virtual float[] ResultSpectrum()
        {
            return new float[] { };
        }

        public virtual CPBSpectrum ResultCPBSpectrum()
        {
            return null;
        }

        /// <summary>
        /// Puts PeakTime, Evolution and the range back into the no-data state; subclasses call it
        /// so that their Evolution exists before samples arrive.
        /// </summary>
        public virtual void Reset()
        {
            PeakTime = DateTime.MinValue;
            Evolution = new List<EvolutionPoint>();
            this.Lower = float.NaN;
            this.Upper = float.NaN;
        }
    }

    /// <summary>
    /// Function to collect a dummy value.
    /// </summary>
    public class DummyFunction : RangeFunction
    {
        /// <summary>
        /// Last dB given to Add, kept even when it is undefined, because this class performs no
        /// check on it.
        /// </summary>
        private double _value;

        public DummyFunction(ParameterConfiguration description, string name) : base(description, name)
        {

        }

        public override void Add(double dB, double elapsed, DateTime time)
        {
            Add(dB, elapsed, time, dB, dB);
        }

        /// <summary>
        /// Stores only dB; elapsed, time and the bounds are ignored, and no range or evolution is
        /// updated.
        /// </summary>
        public override void Add(double dB, double elapsed, DateTime time, double dBLower, double dBUpper)
        {
            this._value = dB; 
        }

        internal override void Subtract(double dB, double elapsed)
        {
            
        }

        public override float Result()
        {
            return Convert.ToSingle(this._value);
        }

        /// <summary>
        /// Clears only the stored value; it does not call base.Reset, so Evolution and the range
        /// are not reinitialised here.
        /// </summary>
        public override void Reset()
        {
            this._value = 0;
        }
    }

    /// <summary>
    /// Dose Add Function
    /// </summary>
    public class DoseAddFunction : RangeFunction
    {
        /// <summary>
        /// Sum of linear energy multiplied by elapsed time over all defined samples.
        /// </summary>
        double _dose = 0;
        public double Dose => _dose;
        public float ResidualCorrection { get; set; }
        public ResidualCorrectionStatus ResidualCorrectionStatus { get; set; }
        public float ResidualValue { get; set; }
        public DoseAddFunction(ParameterConfiguration description, string name) : base(description, name)
        {

        }

        /// <summary>
        /// Energy-average level: dose divided by counted time, back to dB. Example: 1 s at 80 dB
        /// plus 1 s at 90 dB gives 1e8 + 1e9 = 1.1e9; divided by 2 that is 5.5e8, and 10·log10 of
        /// it is about 87.4 dB.
        /// </summary>
        protected double Dose2dB(double dose, double dCount)
        {
            double dLA_eq = dose / dCount;
            return 10 * Math.Log10(dLA_eq);
        }

        /// <summary>
        /// Linear energy of one sample weighted by its duration; 80 dB over 10 s gives 1e8 × 10 =
        /// 1e9.
        /// </summary>
        protected double DB2Dose(double dB, double elapsed)
        {
            return Math.Pow(10, 0.1 * dB) * elapsed;
        }

        public override void Add(double dB, double elapsed, DateTime time)
        {
            Add(dB, elapsed, time, dB, dB);
        }

        /// <summary>
        /// Order matters: the sample goes into dose and time first, so the evolution point already
        /// includes it. An undefined sample still adds a point that repeats the current result, and
        /// the range update in base runs last.
        /// </summary>
        public override void Add(double dB, double elapsed, DateTime time, double dBLower, double dBUpper)
        {
            if (!this.IsUndefined(dB))
            {
                this._dose += this.DB2Dose(dB, elapsed);
                DoseCount += elapsed;
            }
            this.Evolution?.Add(new EvolutionPoint() {Time = time, Value = Result()});

            base.Add(dB, elapsed, time, dBLower, dBUpper);
        }

        /// <summary>
        /// Takes away the energy and time that Add put in for the same dB and elapsed. The range
        /// and the Evolution points are not rolled back.
        /// </summary>
        internal override void Subtract(double dB, double elapsed)
        {
            if (!this.IsUndefined(dB))
            {
                this._dose -= this.DB2Dose(dB, elapsed);
                DoseCount -= elapsed;
            }
        }

        /// <summary>
        /// Needs both dose and time above zero, otherwise the result is NaN. ResidualCorrection is
        /// taken off afterwards; 87.4 dB with a correction of 0.5 gives 86.9.
        /// </summary>
        public override float Result()
        {
            if (this._dose > 0.0 && this.DoseCount > 0.0)
                return Convert.ToSingle(this.Dose2dB(this._dose, this.DoseCount)) - this.ResidualCorrection;
            return float.NaN;
        }

        /// <summary>
        /// Also returns the residual fields to neutral: no correction, status NoCorrection and
        /// residual NaN.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            this._dose = 0.0;
            this.DoseCount = 0.0;
            this.ResidualCorrection = 0.0f;
            ResidualValue = float.NaN;
            this.ResidualCorrectionStatus = ResidualCorrectionStatus.NoCorrection;
        }
    }

    /// <summary>
    /// Difference function that collects two functions (DifferenceFunction = PrimaryFunction - SecondaryFunction).
    /// </summary>
    public class DifferenceFunction : RangeFunction
    {
        /// <summary>
        /// Both operands must be set before Result, Reset or Evolution is used, since none of them
        /// checks for null.
        /// </summary>
        public RangeFunction PrimaryFunction { get; set; }
        public RangeFunction SecondaryFunction { get; set; }

        public DifferenceFunction(ParameterConfiguration description, string name, RangeFunction primaryFunction,
            RangeFunction secondaryFunction) : base(description, name)
        {
            this.PrimaryFunction = primaryFunction;
            this.SecondaryFunction = secondaryFunction;
        }

        /// <summary>
        /// NaN from either side makes the difference NaN.
        /// </summary>
        public override float Result()
        {
            return PrimaryFunction.Result() - SecondaryFunction.Result();
        }

        public override void Reset()
        {
            base.Reset();
            this.PrimaryFunction.Reset();
            this.SecondaryFunction.Reset();
        }

        /// <summary>
        /// Builds a new list on every read, so points added to the returned list are not kept.
        /// Points are paired by index and take their times from the primary; the secondary must
        /// hold at least as many points, or the indexer throws ArgumentOutOfRangeException.
        /// </summary>
        public override List<EvolutionPoint> Evolution
        {
            get
            {
                var result = new List<EvolutionPoint>();
                for (int i = 0; i < PrimaryFunction.Evolution.Count; i++)
                {
                    result.Add(new EvolutionPoint() { Time = PrimaryFunction.Evolution[i].Time, Value = PrimaryFunction.Evolution[i].Value - SecondaryFunction.Evolution[i].Value });
                }
                return result;
            }
        }

    }

    /// <summary>
    /// Crest Function that calculates from linear and peak functions (Crest = (Peak - Linear) / 2).
    /// </summary>
    public class CrestFunction : RangeFunction
    {
        public RangeFunction LinearFunction { get; set; }
        public RangeFunction PeakFunction { get; set; }

        public CrestFunction(ParameterConfiguration description, string name, RangeFunction linearFunction,
            RangeFunction peakFunction) : base(description, name)
        {
            this.LinearFunction = linearFunction;
            this.PeakFunction = peakFunction;
        }

        public override float Result()
        {
            // Both results must be defined; each operand's Result is evaluated twice per call.
            if (!float.IsNaN(PeakFunction.Result()) && !float.IsNaN(LinearFunction.Result()))
                return (float)PostProcessing.DB100.FromdB100((short)((PeakFunction.Result() * 100 - LinearFunction.Result() * 100) / 2));
            return float.NaN;
        }

        public override void Reset()
        {
            base.Reset();
            // Null-conditional, unlike the Result and Evolution paths, which need both operands
            // set.
            this.LinearFunction?.Reset();
            this.PeakFunction?.Reset();
        }

        /// <summary>
        /// Computed on each read and paired by index up to the linear function's count; the peak
        /// function needs at least as many points.
        /// </summary>
        public override List<EvolutionPoint> Evolution
        {
            get
            {
                var result = new List<EvolutionPoint>();
                for (int i = 0; i < LinearFunction.Evolution.Count; i++)
                {
                    result.Add(new EvolutionPoint() { Time = LinearFunction.Evolution[i].Time, Value = (float)PostProcessing.DB100.FromdB100((short)((PeakFunction.Evolution[i].Value * 100 - LinearFunction.Evolution[i].Value * 100) / 2)) });
                }
                return result;
            }
        }
    }

    /// <summary>
    /// Lavs 4 Dose Add Function
    /// </summary>
    public class Lavs4DoseAddFunction : RangeFunction
    {
        /// <summary>
        /// Sum of weighted energy times elapsed, using the exchange-rate factor in the exponent.
        /// </summary>
        double _dose = 0;

        /// <summary>
        /// Scales the dB inside the exponent, and Dose2dB divides it back out; Lavs5DoseAddFunction
        /// overrides only this value.
        /// </summary>
        protected virtual double ExchangeRateCorrectionFactor
        {
            get;
        } = 0.752574989159953;

        public Lavs4DoseAddFunction(ParameterConfiguration description, string name) : base(description, name)
        {

        }

        /// <summary>
        /// Dividing by the factor undoes the scaling in DB2Dose, so a steady level comes back
        /// unchanged. For level L over time t the dose is 10^(0.1·L·f)·t; divided by t and
        /// converted it gives L·f, and divided by f it gives L.
        /// </summary>
        protected double Dose2dB(double dose, double dCount)
        {
            double dLA_eq = dose / dCount;
            return 10 * Math.Log10(dLA_eq) / ExchangeRateCorrectionFactor;
        }

        protected double DB2Dose(double dB, double elapsed)
        {
            return Math.Pow(10, 0.1 * dB * ExchangeRateCorrectionFactor) * elapsed;
        }

        public override void Add(double dB, double elapsed, DateTime time)
        {
            Add(dB, elapsed, time, dB, dB);
        }

        /// <summary>
        /// Same order as DoseAddFunction.Add: accumulate, record the evolution point, then update
        /// the range. No residual correction applies in this class.
        /// </summary>
        public override void Add(double dB, double elapsed, DateTime time, double dBLower, double dBUpper)
        {
            if (!this.IsUndefined(dB))
            {
                this._dose += this.DB2Dose(dB, elapsed);
                DoseCount += elapsed;
            }
            this.Evolution?.Add(new EvolutionPoint() { Time = time, Value = Result() });
            base.Add(dB, elapsed, time, dBLower, dBUpper);
        }

        internal override void Subtract(double dB, double elapsed)
        {
            if (!this.IsUndefined(dB))
            {
                this._dose -= this.DB2Dose(dB, elapsed);
                DoseCount -= elapsed;
            }
        }

        /// <summary>
        /// NaN until some defined sample has added positive dose and time.
        /// </summary>
        public override float Result()
        {
            if (this._dose > 0.0 && this.DoseCount > 0.0)
                return Convert.ToSingle(this.Dose2dB(this._dose, this.DoseCount));
            return float.NaN;
        }

        public override void Reset()
        {
            base.Reset();
            this._dose = 0.0;
            this.DoseCount = 0.0;
        }
    }

    /// <summary>
    /// Lavs 5 Dose Add Function
    /// </summary>
    public class Lavs5DoseAddFunction : Lavs4DoseAddFunction
    {
        /// <summary>
        /// All accumulation and conversion is inherited; only the factor used in both directions
        /// changes.
        /// </summary>
        protected override double ExchangeRateCorrectionFactor
        {
            get
            {
                return 0.6020599913279624;
            }
        }

        public Lavs5DoseAddFunction(ParameterConfiguration description, string name) : base(description, name)
        {

        }
    }

    /// <summary>
    /// Dose Add Function
    /// </summary>
    public class SpectrumDoseAddFunction : DoseAddFunction
    {
        /// <summary>
        /// Per-band energy sums sized to the axis length by Reset. They are separate from the
        /// broadband total that DoseAddFunction keeps.
        /// </summary>
        double[] _dose;

        public float[] ResidualCorrectionSpectrum { get; set; }
        public ResidualCorrectionStatus[] ResidualCorrectionStatusSpectrum { get; set; }
        public float[] ResidualSpectrum { get; set; }

        public SpectrumDoseAddFunction(ParameterConfiguration description, string name) : base(description, name)
        {

        }

        public virtual void Add(CPBSpectrum dB, double elapsed, DateTime time)
        {
            Add(dB, elapsed, time, dB, dB);
        }

        /// <summary>
        /// Skips accumulation when elapsed is not positive or the spectrum is null, but still
        /// appends an evolution point. dB, dBLower and dBUpper must each hold at least the axis
        /// length in values, and Evolution must exist, so Reset has to come first.
        /// </summary>
        public void Add(CPBSpectrum dB, double elapsed, DateTime time, CPBSpectrum dBLower, CPBSpectrum dBUpper)
        {
            
            if (elapsed > 0.0 && dB != null)
            {
                bool undefined = true;
                for (var i = 0; i < Description.AxisConfiguration.Length; i++)
                {
                    // Undefined bands are skipped, and their range is not touched.
                    if (!this.IsUndefined(dB.Values[i]))
                    {
                        this._dose[i] += this.DB2Dose(dB.Values[i], elapsed);
                        undefined = false;
                        LowerSpectrum[i] = float.IsNaN(LowerSpectrum[i]) ? dBLower.Values[i] : Math.Min(LowerSpectrum[i],dBLower.Values[i]);
                       UpperSpectrum[i] = float.IsNaN(UpperSpectrum[i]) ? dBUpper.Values[i] : Math.Max(UpperSpectrum[i],dBUpper.Values[i]);
                    }
                   
                }

                // DoseCount grows once per call if any band was defined. Every band shares this
                // count, so a band that was undefined in some samples is still averaged over the
                // full count.
                if (!undefined)
                    DoseCount += elapsed;
            }
            
            this.Evolution.Add(new EvolutionPoint() { Time = time, ValueSpectrum = ResultSpectrum() });

        }

        /// <summary>
        /// Each band is averaged over the shared time and then reduced by its residual correction,
        /// if one exists at that index. A band with zero dose gives -Infinity, because
        /// Math.Log10(0) is negative infinity.
        /// </summary>
        public override float[] ResultSpectrum()
        {
            if (this.DoseCount > 0.0)
            {
                var result = new float[this._dose.Length];
                for (int j = 0; j < this._dose.Length; j++)
                    result[j] = (float)this.Dose2dB(this._dose[j], this.DoseCount) - (ResidualCorrectionSpectrum != null && ResidualCorrectionSpectrum.Length > j ? ResidualCorrectionSpectrum[j] : 0.0f);
                return result;
            }
            // With no counted time yet, every band is reported as NaN, and the array length comes
            // from the axis configuration.
            var nanResult = new float[Description.AxisConfiguration.Length];
            for (int j = 0; j < Description.AxisConfiguration.Length; j++)
                nanResult[j] = float.NaN;
            return nanResult;
        }

        /// <summary>
        /// Wraps the band levels with an axis descriptor built from the configuration and an empty
        /// broadband parameter list.
        /// </summary>
        public override CPBSpectrum ResultCPBSpectrum()
        {
            return new CPBSpectrum()
            {
                AxisDescriptor = new AxisDescriptor(Description.AxisConfiguration.AxisDescriptor.AxisType,
                    Description.AxisConfiguration.FirstValue, Description.AxisConfiguration.NoOfFractions,
                    Description.AxisConfiguration.Length),
                Values = ResultSpectrum(),
                LocalName = Description.LocalName,
                ParameterName = Description.Name,
                BBParameters = new List<BroadbandValue>()
            };
        }

        /// <summary>
        /// The per-band arrays are sized and filled before base.Reset, which then clears the
        /// broadband totals, the residual fields and Evolution. Status entries keep the enum's
        /// default value.
        /// </summary>
        public override void Reset()
        {
            this._dose = new double[Description.AxisConfiguration.Length];
            this.PeakTimeSpectrum = new DateTime[Description.AxisConfiguration.Length];
            LowerSpectrum = new float[Description.AxisConfiguration.Length];
            UpperSpectrum = new float[Description.AxisConfiguration.Length];
            ResidualCorrectionStatusSpectrum = new ResidualCorrectionStatus[Description.AxisConfiguration.Length];
            ResidualCorrectionSpectrum = new float[Description.AxisConfiguration.Length];
            ResidualSpectrum = new float[Description.AxisConfiguration.Length];
            for (int i = 0; i < Description.AxisConfiguration.Length; i++)
            {
                this._dose[i] = 0.0;
                LowerSpectrum[i] = float.NaN;
                UpperSpectrum[i] = float.NaN;
                ResidualCorrectionSpectrum[i] = 0.0f;
                ResidualSpectrum[i] = float.NaN;
            }
            base.Reset();
        }

    }
    
    /// <summary>
    /// Sound Exposure funcion
    /// </summary>
    public class SoundExposureFunction : DoseAddFunction
    {
        /// <summary>
        /// True when the incoming values are already equivalent levels; false when they are
        /// exposure levels that must first be spread over elapsed.
        /// </summary>
        public bool GeneratedFromLeq { get; }

        public SoundExposureFunction(ParameterConfiguration description, string name, bool generatedFromEq = false) : base(description, name)
        {
            GeneratedFromLeq = generatedFromEq;
        }


        public override void Add(double dB, double elapsed, DateTime time)
        {
            Add(dB, elapsed, time, dB, dB);
        }

        /// <summary>
        /// An exposure level is turned into an equivalent level by taking off 10·log10(elapsed).
        /// Example: 100 dB over 10 s becomes 90 dB, which the dose path stores as 1e9 × 10 = 1e10.
        /// </summary>
        public override void Add(double dB, double elapsed, DateTime time, double dBLower, double dBUpper)
        {
            if (this.GeneratedFromLeq)
                base.Add(dB, elapsed, time, dBLower, dBUpper);
            else
                base.Add((dB - (10 * Math.Log10((double)elapsed))), elapsed, time, dBLower, dBUpper);
        }

        /// <summary>
        /// Adds the total time back: a 90 dB average over 10 s gives 90 + 10 = 100 dB. Any residual
        /// correction has already been taken off in base.Result.
        /// </summary>
        public override float Result()
        {
            float val = base.Result();
            if (!this.IsUndefined(val))
                return val + (float)(10 * Math.Log10(this.DoseCount));
            return val;
        }
    }

    /// <summary>
    /// takt Maximal Function
    /// </summary>
    public class TaktMaxFunction : RangeFunction
    {
        /// <summary>
        /// Sum of energy times elapsed; this class has no Subtract override, so the base no-op
        /// applies.
        /// </summary>
        double _dose;

        public TaktMaxFunction(ParameterConfiguration description, string name) : base(description, name)
        {

        }

        protected double Dose2dB(double dose, double dCount)
        {
            double dLA_eq = dose / dCount;
            return 10 * Math.Log10(dLA_eq);
        }

        protected double DB2Dose(double dB)
        {
            return Math.Pow(10, 0.1 * dB);
        }

        public override void Add(double dB, double elapsed, DateTime time)
        {
            Add(dB, elapsed, time, dB, dB);
        }

        /// <summary>
        /// Same energy accumulation as DoseAddFunction, but Evolution is used without a null check,
        /// so Reset must run before the first Add.
        /// </summary>
        public override void Add(double dB, double elapsed, DateTime time, double dBLower, double dBUpper)
        {
            
            if (!this.IsUndefined(dB))
            {
                this._dose += (elapsed * this.DB2Dose(dB));
                DoseCount += elapsed;
            }
           
            this.Evolution.Add(new EvolutionPoint() { Time = time, Value = Result() });

            base.Add(dB, elapsed, time, dBLower, dBUpper);
        }

        /// <summary>
        /// Energy-average level with no residual correction; NaN until positive dose and time
        /// exist.
        /// </summary>
        public override float Result()
        {
            if (this._dose > 0.0 && this.DoseCount > 0.0)
                return Convert.ToSingle(this.Dose2dB(this._dose, DoseCount));
            return float.NaN;
        }

        public override void Reset()
        {
            base.Reset();
            this._dose = 0.0;
            this.DoseCount = 0.0;
        }
    }

    /// <summary>
    /// Max function.
    /// Max (PeakA) = maximal value within a measurement in dBA.
    /// </summary>
    public class MaxFunction : RangeFunction
    {
        /// <summary>
        /// double.MinValue marks the state where no defined sample has been seen; Result turns it
        /// into NaN.
        /// </summary>
        protected double Max = double.MinValue;

        public MaxFunction(ParameterConfiguration description, string name) : base(description, name)
        {

        }

        public override void Add(double dB, double elapsed, DateTime time)
        {
            Add(dB, elapsed, time, dB, dB);
        }

        public override void Add(double dB, double elapsed, DateTime time, double dBLower, double dBUpper)
        {
            if (!this.IsUndefined(dB))
            {
                // Strict comparison, so on a tie the earlier PeakTime is kept.
                if (dB > Max)
                {
                    this.Max = dB;
                    this.PeakTime = time;
                }
                // Time is counted only for defined samples, even though it plays no part in the
                // maximum.
                DoseCount += elapsed;
            }
            
            // Records the running maximum even for undefined samples; before any defined sample
            // the raw double.MinValue sentinel is stored.
            this.Evolution?.Add(new EvolutionPoint() { Time = time, Value = Max });
            base.Add(dB, elapsed, time, dBLower, dBUpper);
        }

        /// <summary>
        /// The earlier values are not kept, so removing the current maximum returns Max to the
        /// sentinel instead of the next-highest value. Result then stays NaN until a later Add.
        /// </summary>
        internal override void Subtract(double dB, double elapsed)
        {
            if (!this.IsUndefined(dB))
            {
                if (dB == this.Max)
                    this.Max = double.MinValue;
                DoseCount -= elapsed;
            }
        }

        public override float Result()
        {
            double value = (this.Max == double.MinValue) ? double.NaN : this.Max;
            return Convert.ToSingle(value);
        }

        public override void Reset()
        {
            base.Reset();
            this.Max = double.MinValue;
            this.DoseCount = 0.0;
        }
    }

    /// <summary>
    /// Max Function
    /// </summary>
    public class SpectrumMaxFunction : MaxFunction
    {
        /// <summary>
        /// Per-band maxima; NaN after Reset means the band has no value yet.
        /// </summary>
        float[] _max;

        public SpectrumMaxFunction(ParameterConfiguration description, string name) : base(description, name)
        {

        }

        public void Add(CPBSpectrum dB, DateTime time)
        {
            Add(dB,time, dB, dB);
        }

        /// <summary>
        /// Takes no elapsed time, so DoseCount and the broadband Max are untouched. The band range
        /// is updated only when a sample sets a new band maximum, not on every sample. Evolution
        /// must exist, so Reset must come first.
        /// </summary>
        public void Add(CPBSpectrum dB, DateTime time, CPBSpectrum dBLower, CPBSpectrum dBUpper)
        {
            if (dB != null)
            {
                for (int i = 0; i < Description.AxisConfiguration.Length; i++)
                {
                    // A NaN current maximum counts as undefined, so the first defined value in
                    // each band is always taken.
                    if (!this.IsUndefined(dB.Values[i]) && (this.IsUndefined(this._max[i]) || (!this.IsUndefined(dB.Values[i]) && dB.Values[i] > this._max[i])))
                    {
                        _max[i] = dB.Values[i];
                        PeakTimeSpectrum[i] = time;
                        LowerSpectrum[i] = float.IsNaN(LowerSpectrum[i]) ? dBLower.Values[i] : Math.Min(LowerSpectrum[i],dBLower.Values[i]);
                        UpperSpectrum[i] = float.IsNaN(UpperSpectrum[i]) ? dBUpper.Values[i] : Math.Max(UpperSpectrum[i],dBUpper.Values[i]);
                    }
                }
            }

            this.Evolution.Add(new EvolutionPoint() { Time = time, ValueSpectrum = ResultSpectrum() });
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the stored maxima.
        /// </summary>
        public override float[] ResultSpectrum()
        {
            float[] result = new float[_max.Length];
            for (int i = 0; i < _max.Length; i++)
                result[i] = _max[i];

            return result;
        }

        public override CPBSpectrum ResultCPBSpectrum()
        {
            return new CPBSpectrum()
            {
                AxisDescriptor = new AxisDescriptor(Description.AxisConfiguration.AxisDescriptor.AxisType,
                    Description.AxisConfiguration.FirstValue, Description.AxisConfiguration.NoOfFractions,
                    Description.AxisConfiguration.Length),
                Values = ResultSpectrum(),
                LocalName = Description.LocalName,
                ParameterName = Description.Name,
                BBParameters = new List<BroadbandValue>()
            };
        }

        /// <summary>
        /// Arrays are sized to the axis length and set to NaN before the chained base Reset clears
        /// the broadband maximum and Evolution.
        /// </summary>
        public override void Reset()
        {
            this.PeakTimeSpectrum = new DateTime[Description.AxisConfiguration.Length];

            this._max = new float[Description.AxisConfiguration.Length];
            LowerSpectrum = new float[Description.AxisConfiguration.Length];
            UpperSpectrum = new float[Description.AxisConfiguration.Length];

            for (int i =0; i < Description.AxisConfiguration.Length; i++)
            {
                _max[i] = float.NaN;
                LowerSpectrum[i] = float.NaN;
                UpperSpectrum[i] = float.NaN;
            }

            base.Reset();
        }
    }


   /// <summary>
   /// Min function.
   /// Min = minimal value within a measurement in dBA.
   /// </summary>
    public class MinFunction : RangeFunction
    {
        /// <summary>
        /// double.MaxValue marks the state where no defined sample has been seen; Result turns it
        /// into NaN.
        /// </summary>
        protected double Min = double.MaxValue;

        public MinFunction(ParameterConfiguration description, string name) : base(description, name)
        {

        }

        public override void Add(double dB, double elapsed, DateTime time)
        {
            Add(dB, elapsed, time, dB, dB);
        }

        public override void Add(double dB, double elapsed, DateTime time, double dBLower, double dBUpper)
        {
            if (!this.IsUndefined(dB))
            {
                // Strict comparison, so on a tie the earlier PeakTime is kept.
                if (dB < Min)
                {
                    this.Min = dB;
                    this.PeakTime = time;
                }
                DoseCount += elapsed;
            }
            
            // Before any defined sample this records the raw double.MaxValue sentinel.
            this.Evolution?.Add(new EvolutionPoint() { Time = time, Value = Min });
           
            base.Add(dB, elapsed, time, dBLower, dBUpper);
        }

        /// <summary>
        /// Removing the current minimum returns Min to the sentinel instead of the next-lowest
        /// value.
        /// </summary>
        internal override void Subtract(double dB, double elapsed)
        {
            if (!this.IsUndefined(dB))
            {
                if (dB == this.Min)
                    this.Min = double.MaxValue;
                DoseCount -= elapsed;
            }
        }

        public override float Result()
        {
            double value = (this.Min== double.MaxValue) ? double.NaN : this.Min;
            return Convert.ToSingle(value);
        }

        public override void Reset()
        {
            base.Reset();
            this.Min = double.MaxValue;
            this.DoseCount = 0.0;
        }
    }

    /// <summary>
    /// Min Function
    /// </summary>
    public class SpectrumMinFunction : MinFunction
    {
        /// <summary>
        /// Per-band minima; NaN after Reset means the band has no value yet.
        /// </summary>
        float[] _min;

        public SpectrumMinFunction(ParameterConfiguration description, string name) : base(description, name)
        {

        }

        public void Add(CPBSpectrum dB, DateTime time)
        {
            Add(dB, time, dB, dB);
        }

        /// <summary>
        /// Like SpectrumMaxFunction.Add: no elapsed is taken, ranges update only when a band
        /// minimum changes, and Reset must have run first.
        /// </summary>
        public void Add(CPBSpectrum dB, DateTime time, CPBSpectrum dBLower, CPBSpectrum dBUpper)
        {
            if (dB != null)
            {
                for (int i = 0; i < Description.AxisConfiguration.Length; i++)
                {
                    if (!this.IsUndefined(dB.Values[i]) && (this.IsUndefined(this._min[i]) || dB.Values[i] < this._min[i]))
                    {
                        _min[i] = dB.Values[i];
                        PeakTimeSpectrum[i] = time;
                        LowerSpectrum[i] = float.IsNaN(LowerSpectrum[i]) ? dBLower.Values[i] : Math.Min(LowerSpectrum[i],dBLower.Values[i]);
                        UpperSpectrum[i] = float.IsNaN(UpperSpectrum[i]) ? dBUpper.Values[i] : Math.Max(UpperSpectrum[i],dBUpper.Values[i]);
                    }
                }
            }

            this.Evolution.Add(new EvolutionPoint() { Time = time, ValueSpectrum = ResultSpectrum() });
        }

        /// <summary>
        /// Returns a copy of the stored minima.
        /// </summary>
        public override float[] ResultSpectrum()
        {
            float[] result = new float[_min.Length];
            for (int i = 0; i < _min.Length; i++)
                result[i] = _min[i];

            return result;
        }

        public override CPBSpectrum ResultCPBSpectrum()
        {
            return new CPBSpectrum()
            {
                AxisDescriptor = new AxisDescriptor(Description.AxisConfiguration.AxisDescriptor.AxisType,
                    Description.AxisConfiguration.FirstValue, Description.AxisConfiguration.NoOfFractions,
                    Description.AxisConfiguration.Length),
                Values = ResultSpectrum(),
                LocalName = Description.LocalName,
                ParameterName = Description.Name,
                BBParameters = new List<BroadbandValue>()
            };
        }


        /// <summary>
        /// Arrays are sized and set to NaN before the chained base Reset runs.
        /// </summary>
        public override void Reset()
        {
            PeakTimeSpectrum = new DateTime[Description.AxisConfiguration.Length];
            LowerSpectrum = new float[Description.AxisConfiguration.Length];
            UpperSpectrum = new float[Description.AxisConfiguration.Length];
            this._min = new float[Description.AxisConfiguration.Length];
            for (int i = 0; i < Description.AxisConfiguration.Length; i++)
            {
                _min[i] = float.NaN;
                LowerSpectrum[i] = float.NaN;
                UpperSpectrum[i] = float.NaN;
            }

            base.Reset();
        }
    }

    /// <summary>
    /// Function that to calculate a statistics values.
    /// </summary>
   public class StatisticsFunction : RangeFunction
   {
       /// <summary>
       /// Holds the counters that produce the fractiles, standard deviation and custom percentiles
       /// read below.
       /// </summary>
       protected PostProcessing.Statistics Statistics { get; set; }

       /// <summary>
       /// Reset sets it to NaN.
       /// </summary>
       public float BackgroundSound { get; set; }

       /// <summary>
       /// Functions that get an evolution point each time this function's Add runs, so their
       /// histories stay aligned with this one.
       /// </summary>
       public List<RangeFunction> DerivedFunctions = new List<RangeFunction>();



       public StatisticsFunction(ParameterConfiguration description, string name, short[] fractiles, float sensitivity) : base(description, name)
       {
           Statistics = new PostProcessing.Statistics(fractiles, sensitivity);
       }

       /// <summary>
       /// The integer values go to Statistics, and elapsed is counted without any check for
       /// undefined input. Each call then records this function's fractiles and standard deviation,
       /// and does the same for the derived functions.
       /// </summary>
       public virtual void Add(int[] values, double elapsed, DateTime time)
       {
           Statistics.Add(values);
           DoseCount += elapsed;

           // CPB instances record CPB fractile vectors and update only their
           // CustomPercentileCPBFunction derived functions; this branch needs Evolution to exist.
           if (this is StatisticsCPBFunction)
           {
               Evolution.Add(new EvolutionPoint() { Time = time, ValueCPBFractiles = (this as StatisticsCPBFunction).ResultLNVector(), Value = StdDev()});
               foreach (var function in DerivedFunctions.OfType<CustomPercentileCPBFunction>())
                   function.Evolution.Add(new EvolutionPoint() { Time = time, ValueSpectrum = function.ResultCPBSpectrum().Values });
           }
           else
           {
               // Broadband instances record fractiles, and each derived function records its own
               // current Result.
               Evolution?.Add(new EvolutionPoint() { Time = time, ValueFractiles = this.ResultLNVector(), Value = StdDev() });
               foreach (var function in DerivedFunctions)
                   function.Evolution?.Add(new EvolutionPoint() { Time = time, Value = function.Result() });
           }
       }

       /// <summary>
       /// Removes the values from the counters and takes back the time; Evolution is not changed.
       /// </summary>
       internal virtual void Subtract(int[] values, double elapsed)
       {
           Statistics.Subtract(values);
           DoseCount -= elapsed;
       }

       public float StdDev()
       {
           return Statistics.StdDev;
       }
       
       /// <summary>
       /// Copies the statistics vector into a new float array on every call.
       /// </summary>
       public float[] ResultLNVector()
       {
           var vector = Statistics.LNVector;

           var result = new float[vector.Length];
           for (int i = 0; i < vector.Length; i++)
               result[i] = vector[i];

           return result;
       }

       /// <summary>
       /// Matches by prefix LN1, LN2, ... from the highest index down, so names such as LN10
       /// reach index 9 before LN1 is tried.
       /// </summary>
       public float ResultPercentile(string percentileName)
       {
           // Example of prefix matching with 12 fractiles: "LN15" matches none of LN12 down to
           // LN2, then matches "LN1" and returns index 0. A name with no LN prefix gives NaN.
           var result = this.ResultLNVector();
           for (int i = result.Count() - 1; i >= 0; i--)
            {
                string percentileI = $"LN{i + 1}";
                if (percentileName.StartsWith(percentileI))
                    return result[i];
            }

            return float.NaN;
        }

        /// <summary>
        /// Delegates to Statistics; the argument and the result use its short encoding.
        /// </summary>
        public short CustomPercentile(short percentile)
        {
            return Statistics.CustomPercentile(percentile);
        }

        public void AddPercentiles(float[] percentiles, float stdDev)
        {
            this.AddPercentiles(percentiles, stdDev, percentiles, percentiles);
        }

        /// <summary>
        /// Updates only the per-fractile and standard-deviation ranges; the statistics counters are
        /// not changed. Every array passed in must hold at least NoOfFractiles entries, and Reset
        /// must already have allocated the range arrays.
        /// </summary>
        public void AddPercentiles(float[] percentiles, float stdDev, float[] lowerPercentiles, float[] upperPercentiles)
        {
            for (var i = 0; i < NoOfFractiles; i++)
            {
                if (!this.IsUndefined(percentiles[i]))
                {
                    LowerSpectrum[i] = float.IsNaN(LowerSpectrum[i]) ? lowerPercentiles[i] : Math.Min(LowerSpectrum[i], lowerPercentiles[i]);
                    UpperSpectrum[i] = float.IsNaN(UpperSpectrum[i]) ? upperPercentiles[i] : Math.Max(UpperSpectrum[i], upperPercentiles[i]);
                }
            }
            if (!this.IsUndefined(stdDev))
            {
                Lower = float.IsNaN(Lower) ? stdDev : Math.Min(Lower, stdDev);
                Upper = float.IsNaN(Upper) ? stdDev : Math.Max(Upper, stdDev);
            }
        }

        public int[] Counters => Statistics.Counters;
        /// <summary>
        /// Splits LocalName on '|', the separator that CombinePercentileSets writes.
        /// </summary>
        public string[] LNNames => Description.LocalName.Split('|');

        public override void Reset()
        {
            base.Reset();
            Statistics.Reset();
            DoseCount = 0;
            this.BackgroundSound = float.NaN;
            // The range arrays are sized from the fractile count after Statistics.Reset.
            LowerSpectrum = new float[NoOfFractiles];
            UpperSpectrum = new float[NoOfFractiles];
            for (int i = 0; i < NoOfFractiles; i++)
            {
                LowerSpectrum[i] = float.NaN;
                UpperSpectrum[i] = float.NaN;
            }
        }

        /// <summary>
        /// "S" is checked before "F", so a name that contains both gives "S"; a name that contains
        /// neither gives an empty string.
        /// </summary>
        public string Base => Description.LocalName.Contains("S") ? "S" : Description.LocalName.Contains("F") ? "F" : "";

        public int NoOfFractiles => Statistics.LNVector.Length;
        public bool From2250 { get; set; }

        /// <summary>
        /// Gives both functions the union of their percentile sets and rebuilds both LocalNames
        /// from this function's settings. Each name is "L", then "A" if this LocalName contains "A"
        /// (otherwise "B"), then Base, then the percentile divided by 100 with one decimal in the
        /// current culture. Example with Base "F" and percentiles 500 and 9000: "LAF 5.0|LAF90.0".
        /// </summary>
        public void CombinePercentileSets(StatisticsFunction other)
        {
            var percentiles = Statistics.Percentiles;
            var otherPercentiles = other.Statistics.Percentiles;
            // Union keeps this set's order and appends only the values of the other set that are
            // new; it does not sort.
            var unionPercentiles = percentiles.Union(otherPercentiles).ToArray();

            // Nothing changes when both sets already hold the same values.
            if ((percentiles.Length == otherPercentiles.Length) && (percentiles.Length == unionPercentiles.Length)) return;

            other.Statistics.Percentiles = Statistics.Percentiles = unionPercentiles;

            var start = "L" + (Description.LocalName.Contains("A") ? "A" : "B") + Base;
            string ln = "";
            foreach (int p in unionPercentiles)
                ln += (string.IsNullOrEmpty(ln) ? "" : "|") + start + (p / 100 < 10 ? " " : "") + (p / 100f).ToString("f1");

            other.Description.LocalName = Description.LocalName = ln;
        }
   }
}
