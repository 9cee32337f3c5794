/*
 * Turns one reverberation decay result into per-band T20 and T30 spectra, a drawable decay line
 * for the current band, and user edits of that line. Setting Index rebuilds three things for band
 * IndexDisplay, in this order: the edited line from EditedRegressionPoints, then the calculated
 * line from the T20 or T30 regression table, then the raw level profile. The constructor triggers
 * this by setting Index to 0. EditRegression moves one end of the edited line and recomputes only
 * that line, while the Reset methods clear edits and recompute the calculated line.
 * ResultCPBSpectrum merges the selected T20 or T30 spectrum with the edited band values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models.PostProcessing;

namespace DORRIBEX.Shared.Core.Models
{
    public class DecayFunction : RangeFunction
    {
        /// <summary>
        /// Whichever of T20Spectrum and T30Spectrum UseT30 selects; ResultCPBSpectrum copies names,
        /// values and statuses from it.
        /// </summary>
        private CPBSpectrum _spectrum;
        private int _index;
        /// <summary>
        /// Reference instant: regression times are kept as milliseconds after it and turned back
        /// into DateTime by adding them to it.
        /// </summary>
        private DateTime _startTime;
        private bool _useT30;
        private int _offsetDisplay;

        /// <summary>
        /// Every per-band lookup uses this sum rather than Index, so with an offset of 3, an Index
        /// of 0 reads band 3 of every array.
        /// </summary>
        public int IndexDisplay => _index + _offsetDisplay;


        /// <summary>
        /// Two (milliseconds after start, level) pairs per band, in slots 2*band and 2*band+1; a
        /// NaN time in the first slot means the band has no manual edit.
        /// </summary>
        public (double,double)[] EditedRegressionPoints { get; private set; }
        public float StartLevel { get; private set; }
        public float MinLevel { get; private set; }
        public TimeSpan OffsetTime { get; private set; }
        /// <summary>
        /// True when the band has an edited line or a calculated one; EditRegression overwrites it
        /// with the edited result alone.
        /// </summary>
        public bool ValidData { get; private set; }
        public bool ValidCalculatedData { get; private set; }
        /// <summary>
        /// The current band's slice of Decay.DecayOutput, converted with FromdB100, including
        /// entries equal to short.MinValue.
        /// </summary>
        public float[] RawProfile { get; private set; }

        /// <summary>
        /// The Output object for the DECAY Process
        /// </summary>
        public ReverberationDecay Decay { get; }

        /// <summary>
        /// The juggled (adjusted) index of the current Partition being worked on.
        /// </summary>
        public int Index
        {
            get => _index;
            set
            {
                _index = value;
                // Order matters: the edited pass may set StartLevel and OffsetTime, and the
                // calculated pass that follows overwrites both when regression data exists.
                var y = SetEvolutionFromEditedPoints(EditedRegressionPoints);
                ValidCalculatedData = SetEvolutionFromCalculated();
                ValidData = y || ValidCalculatedData;
                SetRawProfile();
            }
        }

        /// <summary>
        /// The T20 CPB spectrum for the Result of the Decay Calculation
        /// </summary>
        public CPBSpectrum T20Spectrum { get; private set; }

        /// <summary>
        /// The T30 CPB spectrum for the Result of the Decay Calculation
        /// </summary>
        public CPBSpectrum T30Spectrum { get; private set; }
        public CPBSpectrum EditedSpectrum { get; private set; }
        /// <summary>
        /// Empty when the band has no edit; otherwise the two edit points plus a third where the
        /// line reaches -60 dB, or a -1000 point for a vertical line.
        /// </summary>
        public List<EvolutionPoint> EditedEvolution = new List<EvolutionPoint>();
        /// <summary>
        /// The two unmoved regression points from the table, shifted by OffsetTime; empty when no
        /// calculated data exists.
        /// </summary>
        public List<EvolutionPoint> RegressionPointsActual { get; private set; } = new List<EvolutionPoint>();

        /// <summary>
        /// Create a new DecayFunction
        /// </summary>
        /// <param name="description">the Description Parameter for the Decay Function.</param>
        /// <param name="name">the Parameter Name for the Decay Function.</param>
        /// <param name="decay">the Post Processing Output for the Decay Calculation</param>
        /// <param name="startTime">the Time Recorded when the Generator Recording for this Decay was started.</param>
        public DecayFunction(ParameterConfiguration description, string name, ReverberationDecay decay, DateTime startTime, bool useT30, int offsetDisplay)
            : base(description, name)
        {
            _startTime = startTime;
            _offsetDisplay = offsetDisplay;
            Decay = decay;

            // Values come from Decay.T20Output converted element by element with FromSecond100;
            // the status array is taken from the decay output as is.
            T20Spectrum = new CPBSpectrum
            {
                AxisDescriptor = Description.AxisConfiguration.AxisDescriptor,
                ParameterName = Name,
                BBParameters = new List<BroadbandValue>(),
                LocalName = Description.LocalName,
                Values = new float[Decay.T20Output.Length],
                Status = Decay.T20Status
            };
            for (var i = 0; i < Decay.T20Output.Length; i++)
                T20Spectrum.Values[i] = Decay.T20Output[i].FromSecond100();

            T30Spectrum = new CPBSpectrum
            {
                AxisDescriptor = Description.AxisConfiguration.AxisDescriptor,
                ParameterName = Name,
                BBParameters = new List<BroadbandValue>(),
                LocalName = Description.LocalName.Replace("T20", "T30"),
                Values = new float[Decay.T30Output.Length],
                Status = Decay.T30Status
            };
            for (var i = 0; i < Decay.T30Output.Length; i++)
                T30Spectrum.Values[i] = Decay.T30Output[i].FromSecond100();


            // Sized like the T30 output, with every value NaN to mark that no band is edited; no
            // status array is set.
            EditedSpectrum = new CPBSpectrum
            {
                AxisDescriptor = Description.AxisConfiguration.AxisDescriptor,
                ParameterName = Name,
                BBParameters = new List<BroadbandValue>(),
                LocalName = Description.LocalName.Replace("T20", "Edited"),
                Values = new float[Decay.T30Output.Length],
            };
            for (int i = 0; i < EditedSpectrum.Values.Length; i++)
                EditedSpectrum.Values[i] = float.NaN;
            EditedRegressionPoints = new (double, double)[Decay.T30Output.Length*2];
            for (int i = 0; i < EditedRegressionPoints.Length; i++)
                EditedRegressionPoints[i]=(double.NaN, double.NaN);


            // UseT30 must be set before Index, because the Index setter reads the regression table
            // that UseT30 chooses.
            UseT30 = useT30;
            Index = 0;
        }


        /// <summary>
        /// Switching only changes _spectrum; the drawn lines keep the old choice until Index is set
        /// again or a Reset method runs.
        /// </summary>
        public bool UseT30
        {
            get => _useT30;
            set
            {
                _useT30 = value;
                _spectrum = UseT30 ? T30Spectrum : T20Spectrum;
            }
        }

        /// <inheritdoc />
        public override CPBSpectrum ResultCPBSpectrum()
        {
            var result = new CPBSpectrum
            {
                AxisDescriptor = _spectrum.AxisDescriptor,
                ParameterName = _spectrum.ParameterName,
                LocalName = _spectrum.LocalName,
                Values = new float[_spectrum.Values.Length],
                Status = new long[_spectrum.Status.Length],
                BBParameters = new List<BroadbandValue>()
            };

            for (int i = 0; i < result.Values.Length; i++)
            {
                // A band counts as edited only when both its edited value and its first regression
                // point are set; otherwise the selected spectrum's value and status pass through.
                if (float.IsNaN(EditedSpectrum.Values[i]) || double.IsNaN(EditedRegressionPoints[i*2].Item1))
                {
                    result.Values[i] = _spectrum.Values[i];
                    result.Status[i] = _spectrum.Status[i];
                }
                else
                {
                    result.Values[i] = EditedSpectrum.Values[i];
                    result.Status[i] = CalculationSupport.MANUAL | CalculationSupport.DATAPRESENT;
                }
            }

            return result;
        }

        /// <summary>
        /// Moves one end of the current band's edited line to the given time; both levels are kept
        /// from the line in use, so only times change.
        /// </summary>
        public void EditRegression(DecayEditLineEnum edittedPoint, DateTime time)
        {
            // The edited line is used once it exists, so successive drags build on the last edit
            // instead of the calculated line.
            var evolutionInUse = EditedEvolution.Any() ? EditedEvolution : Evolution;
            if (edittedPoint == DecayEditLineEnum.First)
            {
                EditedRegressionPoints[IndexDisplay * 2] = ((time - _startTime).TotalMilliseconds, evolutionInUse[0].Value);
                // The other end only moves if it would fall before the dragged end: dragging First
                // past the second point gives both the same time, which leads to the vertical-line
                // case below.
                var timeTwo = time > evolutionInUse[1].Time ? time : evolutionInUse[1].Time;
                EditedRegressionPoints[IndexDisplay * 2 + 1] = ((timeTwo - _startTime).TotalMilliseconds, evolutionInUse[1].Value);
            }
            else
            {
                // Mirror of the First case: the first end moves back when the second is dragged
                // before it.
                var timeOne = time < evolutionInUse[0].Time ? time : evolutionInUse[0].Time;
                EditedRegressionPoints[IndexDisplay * 2] = ((timeOne - _startTime).TotalMilliseconds, evolutionInUse[0].Value);
                EditedRegressionPoints[IndexDisplay * 2 + 1] = ((time - _startTime).TotalMilliseconds, evolutionInUse[1].Value);
            }
            
            ValidData = SetEvolutionFromEditedPoints(EditedRegressionPoints);
        }
        /// <summary>
        /// Rebuilds EditedEvolution for the current band and returns false, leaving it empty, when
        /// the band has no edit.
        /// </summary>
        private bool SetEvolutionFromEditedPoints(IEnumerable<(double, double)> points)
        {
            EditedEvolution.Clear();
            if (double.IsNaN(EditedRegressionPoints[IndexDisplay * 2].Item1))
                return false;
            EditedEvolution.Add(new EvolutionPoint
            {
                Time = _startTime.AddMilliseconds(points.ElementAt(IndexDisplay * 2).Item1),
                Value = points.ElementAt(IndexDisplay * 2).Item2
            });

            EditedEvolution.Add(new EvolutionPoint
            {
                Time = _startTime.AddMilliseconds(points.ElementAt(IndexDisplay * 2 + 1).Item1),
                Value = points.ElementAt(IndexDisplay * 2 + 1).Item2
            });

            var x1 = (EditedEvolution[0].Time - _startTime).TotalMilliseconds;
            var x2 = (EditedEvolution[1].Time - _startTime).TotalMilliseconds;
            var y1 = EditedEvolution[0].Value;
            var y2 = EditedEvolution[1].Value;
            var grad = (y2 - y1) / (x2 - x1);
            
            // Equal times with different levels give an infinite slope; the line is then drawn
            // straight down and the band value is set to 0.
            if (double.IsInfinity(grad)||double.IsNegativeInfinity(grad))
            {
                EditedEvolution.Add(new EvolutionPoint
                {
                    Time = EditedEvolution[1].Time,
                    Value = -1000
                });
                EditedSpectrum.Values[IndexDisplay] = 0;
                return true;
            }
            var yIntercept = y2 - grad * x2;
            var yDecay = -60;
            // Time where the line reaches -60 dB, where the drawn line ends. The band value is the
            // time the line takes to fall 60 dB. Example: points (100 ms, -5) and (300 ms, -25)
            // give slope -0.1 dB/ms, so xDecay = 650 ms and the band value 60 / 0.1 ms = 0.6 s.
            var xDecay = (yDecay - yIntercept) / grad;
            EditedEvolution.Add(new EvolutionPoint
            {
                Time = _startTime.AddMilliseconds(xDecay),
                Value = yDecay
            });
            EditedSpectrum.Values[IndexDisplay] = Convert.ToSingle(yDecay / grad / 1000);
            // StartLevel and OffsetTime are taken from the generator level and the calculated
            // regression, so edited and calculated lines share one time offset.
            StartLevel = Decay.GeneratorLevel[IndexDisplay].FromdB100();
            OffsetTime = CalculateOffsetTime();
            return true;

        }
        public void SetEditedData(float[] spectrumValues, (double, double)[] regressionPoints)
        {
            EditedSpectrum.Values = spectrumValues;
            EditedRegressionPoints = regressionPoints;
        }


        private void SetRawProfile()
        {
            // Element 6 of DecayOutput holds the profile length per band, and the profiles sit
            // back to back after the first 15 elements; with length 100, band 2 starts at element
            // 215.
            var length = Decay.DecayOutput[6];
            var start = 15 + IndexDisplay * length;
            var temp = Decay.DecayOutput
                .Skip(start)
                .Take((int)length)
                .Where(m => m != short.MinValue);

            // Entries equal to short.MinValue are left out of the minimum; if every entry is that
            // value, MinLevel is that value converted.
            MinLevel = temp.Any() ? temp.Min().FromdB100() : ((short)-32768).FromdB100();
            RawProfile = Decay.DecayOutput
                .Skip(start)
                .Take((int)length)       
                .Select(x => x.FromdB100())
                .ToArray();
        }

        /// <summary>
        /// Fits a line through the band's two regression points and returns false when the table
        /// marks the band as empty or no data is available.
        /// </summary>
        private bool SetEvolutionFromCalculated()
        {
            var key = UseT30 ? Decay.T30Regression : Decay.T20Regression;
            if (key[IndexDisplay*6] == short.MinValue || !Decay.DataAvailableOutput[0])
            {
                    // Placeholder line: three points at midnight today with the fixed levels -5,
                    // -25 or -35, and -60, and no actual regression points.
                    Evolution = new List<EvolutionPoint>
                    {
                            new EvolutionPoint
                            {
                                    Time = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day),
                                    Value = -5
                            },
                            new EvolutionPoint
                            {
                                    Time = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day),
                                    Value = UseT30 ? -35 : -25
                            },
                            new EvolutionPoint
                            {
                                    Time = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day),
                                    Value = -60
                            }
                    };

                    RegressionPointsActual = new List<EvolutionPoint>();
                    return false;
            }

            StartLevel = Decay.GeneratorLevel[IndexDisplay].FromdB100();

            Evolution = new List<EvolutionPoint>();
            // Table entries 1 and 2 scaled by Decay.SamplingInterval give milliseconds after
            // start; entries 3 and 4 give levels made relative to StartLevel.
            Evolution.Add(new EvolutionPoint
                          {
                                  Time = _startTime.AddMilliseconds(key[1 + IndexDisplay * 6] * Decay.SamplingInterval),
                                  Value = key[3 + IndexDisplay * 6].FromdB100() - StartLevel
                          });
            Evolution.Add(new EvolutionPoint
                          {
                                  Time = _startTime.AddMilliseconds(key[2 + IndexDisplay * 6] * Decay.SamplingInterval),
                                  Value = key[4 + IndexDisplay * 6].FromdB100() - StartLevel
                          });

            RegressionPointsActual = new List<EvolutionPoint>();
            RegressionPointsActual.Add(new EvolutionPoint
            {
                Time = _startTime.AddMilliseconds(key[1 + IndexDisplay * 6] * Decay.SamplingInterval),
                Value = key[3 + IndexDisplay * 6].FromdB100() - StartLevel
            });
            RegressionPointsActual.Add(new EvolutionPoint
            {
                Time = _startTime.AddMilliseconds(key[2 + IndexDisplay * 6] * Decay.SamplingInterval),
                Value = key[4 + IndexDisplay * 6].FromdB100() - StartLevel
            });

            var x1 = (Evolution[0].Time - _startTime).TotalMilliseconds;
            var x2 = (Evolution[1].Time - _startTime).TotalMilliseconds;
            var y1 = Evolution[0].Value;
            var y2 = Evolution[1].Value;
            var grad = (y2 - y1) / (x2 - x1);
            var yIntercept = y2 - grad * x2;
            var yDecay = -60d;
            var xDecay = (yDecay - yIntercept) / grad;

            Evolution.Add(new EvolutionPoint
            {
                Time = _startTime.AddMilliseconds(xDecay),
                Value = yDecay
            });

            // The first two points are moved along the fitted line to the fixed levels -5 and -25
            // (T20) or -35 (T30), in place of the table's own end points.
            Evolution[0] = new EvolutionPoint
            {
                    Time = _startTime.AddMilliseconds((-5 - yIntercept) / grad),
                    Value = -5
            };
            Evolution[1] = new EvolutionPoint
            {
                    Time = _startTime.AddMilliseconds(((UseT30 ? -35 : -25) - yIntercept) / grad),
                    Value = UseT30 ? -35 : -25
            };

            // This is the time where the line crosses 0 dB. For points (200 ms, -10) and (400 ms,
            // -30), the slope is -0.1 and the intercept 10, so OffsetTime is 100 ms. Shifting by
            // it moves -60 dB from 700 ms to 600 ms.
            OffsetTime = TimeSpan.FromMilliseconds(-yIntercept / grad);
            for (int i = 0; i < Evolution.Count; i++)
                Evolution[i] = new EvolutionPoint { Time = Evolution[i].Time - OffsetTime, Value = Evolution[i].Value };
            for (int i = 0; i < RegressionPointsActual.Count; i++)
                RegressionPointsActual[i] = new EvolutionPoint { Time = RegressionPointsActual[i].Time - OffsetTime, Value = RegressionPointsActual[i].Value };
            return true;
        }
        /// <summary>
        /// Repeats the calculated 0 dB crossing without touching Evolution; with no regression data
        /// it keeps the current OffsetTime.
        /// </summary>
        private TimeSpan CalculateOffsetTime()
        {
            var key = UseT30 ? Decay.T30Regression : Decay.T20Regression;
            if (key[IndexDisplay * 6] == short.MinValue || !Decay.DataAvailableOutput[0])
            {
                return OffsetTime;
            }

            var x1 = key[1 + IndexDisplay * 6] * Decay.SamplingInterval;
            var x2 = key[2 + IndexDisplay * 6] * Decay.SamplingInterval;
            var y1 = key[3 + IndexDisplay * 6].FromdB100() - StartLevel;
            var y2 = key[4 + IndexDisplay * 6].FromdB100() - StartLevel;
            var grad = (y2 - y1) / (x2 - x1);
            var yIntercept = y2 - grad * x2;
            return TimeSpan.FromMilliseconds(-yIntercept / grad);
        }
        /// <summary>
        /// Clears only the current band's edit, so ResultCPBSpectrum falls back to the selected
        /// spectrum for it.
        /// </summary>
        public void ResetCurrentBand()
        {
            EditedRegressionPoints[IndexDisplay * 2] = (double.NaN, double.NaN);
            EditedRegressionPoints[IndexDisplay * 2 + 1] = (double.NaN, double.NaN);
            EditedSpectrum.Values[IndexDisplay] = float.NaN;
            EditedEvolution.Clear();
            ValidCalculatedData = ValidData = SetEvolutionFromCalculated();
        }
        public void ResetSpectrum()
        {
            for (int i = 0; i < EditedSpectrum.Values.Length; i++)
                EditedSpectrum.Values[i] = float.NaN;
            for (int i = 0; i < EditedRegressionPoints.Length; i++)
                EditedRegressionPoints[i] = (double.NaN, double.NaN);

            EditedEvolution.Clear();
            ValidCalculatedData = ValidData = SetEvolutionFromCalculated();
        }
        /// <summary>
        /// Clears the three bands just below IndexOf100Hz using absolute positions, not
        /// IndexDisplay. With IndexOf100Hz 10, this clears bands 7 to 9 and regression slots 14 to
        /// 19; it needs IndexOf100Hz of at least 3.
        /// </summary>
        public void ResetLFSpectrum(Partition partition)
        {
            for (int i = partition.FrequencyRange.IndexOf100Hz - 3; i < partition.FrequencyRange.IndexOf100Hz; i++)
                EditedSpectrum.Values[i] = float.NaN;
            for (int i = 2*(partition.FrequencyRange.IndexOf100Hz) - 6; i < 2 * partition.FrequencyRange.IndexOf100Hz; i++)
                EditedRegressionPoints[i] = (double.NaN, double.NaN);
            EditedEvolution.Clear();
            ValidCalculatedData = ValidData = SetEvolutionFromCalculated();
        }

        /// <summary>
        /// Percentage by which T30 exceeds T20, using the raw output values: a T20 of 50 and a T30
        /// of 60 give 20. A zero T20 gives a non-finite double, not an exception.
        /// </summary>
        public double Curvature(int index)
        {
            if (index >= Decay.T20Output.Length || index >= Decay.T30Output.Length)
                return double.NaN;
            var T20 = Decay.T20Output[index];
            var T30 = Decay.T30Output[index];
            return (T30 - T20) * 100.0 / T20;
        }

        public double CorrelationCorrection(int index, bool useT30)
        {
            // Each band takes six entries, and entry 0 is the same one compared with
            // short.MinValue elsewhere; the index here is used without the display offset.
            int key = index * 6;
            if (key >= (useT30 ? Decay.T30Regression.Length : Decay.T20Regression.Length))
                return double.NaN;
            var number = useT30 ? Decay.T30Regression[key] : Decay.T20Regression[key];
            // An entry of 9900 gives sqrt(0.01), which is 0.1. The marker value gives 0, and
            // entries above 10000 give NaN.
            return number != short.MinValue ? Math.Sqrt(1.0 - number / 10000.0) : 0.0;
        }
    }
}
