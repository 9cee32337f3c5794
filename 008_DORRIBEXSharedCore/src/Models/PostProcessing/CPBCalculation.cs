using System;

namespace DORRIBEX.Shared.Core.Models.PostProcessing;

public class CPBCalculation {
	#region // private variables -------------------------------------------
	/// <summary>
	/// 10^0.3, the base-ten octave ratio, used when isBaseTwo is false.
	/// </summary>
	const double m_baseTenOctaveFrequencyRatio = 1.99526231496888;
	#endregion // private variables




	/// <summary>
	/// Converts dB to linear power, so 3 dB gives about 2.0.
	/// </summary>
	private static double PWR(float db)	{
		return Math.Pow(10, db / 10);
	}

	private static double db(double pwr) {
		return 10 * Math.Log10(pwr);
	}

	/// <summary>
	/// Find the corresponding octave band index in a frequency spectrum
	/// </summary>
	/// <param name="thirdOctIndex"></param> One index in the 1/3 octave spectrum
	/// <returns></returns>
	public static int ThirdOctToOctIndex(int thirdOctIndex) {
		long bandFactor = 3;
		decimal remainder = decimal.Remainder(thirdOctIndex, bandFactor);
		long startInd3 = thirdOctIndex;
		if (remainder == decimal.Zero)
			startInd3 = thirdOctIndex + 2;
		else if (remainder == decimal.One)
			startInd3 = thirdOctIndex + 1;
		return (int)((startInd3 + 1) / bandFactor);
	}

	/// <summary>
	/// Sums each group of three third-octave bands into one octave band. With isPower the values
	/// are combined as root sum of squares, otherwise energetically in dB. Trailing bands that do
	/// not fill a complete octave are dropped.
	/// </summary>
	public static float[] Convert(int srcBW, int targetBW, int startIndex, bool isPower, float[] data, out int newStartIndex) {
		// Because this uses &&, only a call where both srcBW is not 3 and targetBW is not 1 is
		// rejected.
		if (srcBW != 3 && targetBW != 1)
			throw new ArgumentException("CPBConvert only support conversion from 1/3 -> 1/1....");

		if (data == null)
			throw new ArgumentException("Input data must not be null");

		long bandFactor = 3;

		decimal remainder = decimal.Remainder(startIndex, bandFactor);
		long startInd3 = startIndex;
		if (remainder == decimal.Zero)
			startInd3 = startIndex + 2;
		else if (remainder == decimal.One)
			startInd3 = startIndex + 1;

		newStartIndex = (int)((startInd3 + 1) / bandFactor);

		// Returns an empty array when the data does not reach the first complete octave.
		if (!(startInd3 < data.GetLength(0)))
			return new float[0];

			// startInd3 is the last third-octave band of the first octave, so the offset is 0, 1
			// or 2. For example, startIndex 3 gives startInd3 5 and offset 2.
			int offset = ((int)startInd3) - startIndex;// we want the new startIndex to point to Octave Index Nr3. the start of the first octave
			// Dividing by a long promotes the operands to decimal, and the cast truncates. With 10
			// values and offset 2, that gives 8/3 = 2 octaves.
			int count = (int)decimal.Divide((data.GetLength(0) - offset), bandFactor);// get the number of complete octave bands
			float[] result = new float[count];
			for (int i = 0; i < count; i++)
			{
				double sum = 0;
				if (isPower)
				{
					// power
					for (int j = 0; j < bandFactor; j++)
					{
						sum = sum + Math.Pow(data[offset + (i * bandFactor + j)], 2);
					}

					result[i] = (float)Math.Sqrt(sum);
				}
				else
				{
					// dB
					for (int j = 0; j < bandFactor; j++)
					{
						sum = sum + PWR(data[offset + (i * bandFactor + j)]);
					}

					result[i] = (float)db(sum);
				}
			}

			return result;
	}

	#region // additional supporting methods -------------------------------

	#region // db operations -------------------

	public static float AddLog(float operand1, float operand2) {
		return (AddLog(new float[] { operand1 }, new float[] { operand2 }))[0];
	}

	public static float[] AddLog(float[] operand1, float[] operand2) {
		float[] sum = new float[operand1.Length];
		for (int i = 0; i < operand1.Length; i++)
		{
			sum[i] = (float)CPBCalculation.db(CPBCalculation.PWR(operand1[i]) + CPBCalculation.PWR(operand2[i]));
		}
		return sum;
	}

	public static float SubtractLog(float operand1, float operand2) {
		return (SubtractLog(new float[] { operand1 }, new float[] { operand2 }))[0];
	}

	/// <summary>
	/// A result is NaN wherever operand1 is not greater than operand2, since the log of a
	/// non-positive power is undefined.
	/// </summary>
	public static float[] SubtractLog(float[] operand1, float[] operand2) {
		float[] diff = new float[operand1.Length];
		for (int i = 0; i < operand1.Length; i++)
		{
			if (operand1[i] > operand2[i])
				diff[i] = (float)CPBCalculation.db(Math.Pow(10, operand1[i] / 10) - Math.Pow(10, operand2[i] / 10));
			else
				diff[i] = float.NaN;
		}
		return diff;
	}

	#endregion // db operations ----------

	#region // arithmetic operations -------------------

	public static float SubtractArithmetic(float operand1, float operand2)
	{
		return SubtractArithmetic(new float[] { operand1 }, new float[] { operand2 })[0];
	}

	public static float[] SubtractArithmetic(float[] operand1, float[] operand2)
	{
		float[] diff = new float[operand1.Length];
		for (int i = 0; i < operand1.Length; i++)
		{
			if (float.IsNaN(operand1[i]) || float.IsNaN(operand2[i]))
				diff[i] = float.NaN;
			else
				diff[i] = operand1[i] - operand2[i];
		}
		return diff;
	}

	#endregion // arithmetic operations ----------

	/// <summary>
	/// Calculate the Leq Average
	/// </summary>
	/// <param name="operand"></param> Float[nOffset][FrequencyBands]
	/// <param name="stdDev"></param>
	/// <returns></returns>
	public static float[] Average(float[][] operand, out short[] stdDev)
	{
		RoomAverageLeq avg = new RoomAverageLeq();
		// All rows are assumed to have the band count of row 0.
		avg.InitAverageLeq(1, (short)operand[0].GetLength(0));

		System.Collections.Generic.List<int> nanBands = new System.Collections.Generic.List<int>();
		long[] status = new long[(short)operand[0].Length];
		for (int offsetNr = 0; offsetNr < operand.GetLength(0); offsetNr++)
		{
			avg.AverageLeq(0, DbToDb100(operand[offsetNr], ref nanBands), status);
		}

		double[] running_leq = new double[operand.GetLength(0)];
		short[] summed_leq_status;
		stdDev = new short[operand[0].GetLength(0)];
		avg.GetAverageLeq(out summed_leq_status, out running_leq, out status, out stdDev);

		float[] result = new float[operand[0].GetLength(0)];
		for (int i = 0; i < running_leq.Length; i++)
		{
			      if (nanBands.Contains(i)) result[i] = float.NaN;
                else result[i] = System.Convert.ToSingle(running_leq[i]) / 100;
		}
		return result;
	}

	/// <summary>
	/// Averages a single-band series by making each value a one-band row.
	/// </summary>
	public static float AverageSingle(float[] operand, out short[] stdDev) {
		float[][] o = new float[operand.Length][];
		for (int i = 0; i < operand.Length; i++) {
			o[i] = new float[] { operand[i] };
		}
		return Average(o, out stdDev)[0];
	}

	#endregion // additional supporting methods ---------------------------

    #region // private helpers --------------------------------------------

    /// <summary>
    /// Values are scaled to hundredths of a dB in a short. Values above about 327.67 overflow in
    /// Convert.ToInt16 and throw.
    /// </summary>
    public static short DbToDb100(float value)
	{
        if (value < -327 || float.IsNaN(value))   // missing values are passed on as -32768 so they stay marked as missing
            return -32768;    
        else    
		    return System.Convert.ToInt16(value * 100);
	}

    /// <summary>
    /// Checks the incoming 1/3 or 1/1 octave values for NaN before conversion
    /// to Db100, and adds these bands to nanBands for conversion to float.Nan
    /// after Leq averaging
    /// </summary>
    /// <param name="value"></param>
    /// <param name="nanBands"></param>
    /// <returns></returns>
    public static short[] DbToDb100(float[] value, ref System.Collections.Generic.List<int> nanBands)
    {
        short[] result = new short[value.GetLength(0)];
        for (int i = 0; i < value.GetLength(0); i++) {
            if (float.IsNaN(value[i])) {
                if (!nanBands.Contains(i))
                    nanBands.Add(i);
            }
            result[i] = DbToDb100(value[i]);            
        }
        return result;
    }

    #endregion // private helpers -----------------------------------------
    #region INTERNAL OCTAVE SYNTHESIS METHODS

    enum WindowType
    {
        Hanning = 0,
        Rectangular = 1
    }

    /// <summary>
    /// Builds 1/1 or 1/3 octave levels from a dB FFT spectrum. Each band weights every line by a
    /// filter-shaped response and sums energetically. Band indices put 1 kHz at 10 for octaves and
    /// at 30 for thirds.
    /// </summary>
    public static float[] OctaveSynthesis(float[] fftData, double fftFirst, double fftDelta, int fftNumverOfLines, int windowType, CpbBandwidth cpbBandWidth, out int cpbNumberOfBands, out int cpbFirstBand)
    {
        WindowType window = (WindowType)windowType;
        double windowCorrection = 0;
        // Subtracts 1.76 dB for Hanning to account for the window's noise bandwidth. A rectangular
        // window has no correction.
        if (window == WindowType.Hanning)
            windowCorrection = 1.76;

        // A band must be at least (3-1) lines wide in frequency, which excludes low bands that too
        // few lines would resolve.
        int minimumLinesCriteria = 3;
        CreateCpbSynthesisDefinition(fftData, fftFirst, fftDelta, fftNumverOfLines, cpbBandWidth, out cpbNumberOfBands, out cpbFirstBand, minimumLinesCriteria);
        float[] aCpbData = new float[cpbNumberOfBands];

        // perform the synthesis
        for (int band = cpbFirstBand; band < cpbFirstBand + cpbNumberOfBands; band++)
        {
            double nominalBandFrequency = 0;
            if (cpbBandWidth == CpbBandwidth.Octaves)
            {
                nominalBandFrequency = 1000 * Math.Pow(2, (double)(band - 10));
            }
            else
            if (cpbBandWidth == CpbBandwidth.ThirdOctaves)
            {
                // For third octaves the exponent must be floating-point, because integer division
                // would collapse it to whole octaves.
                nominalBandFrequency = 1000 * Math.Pow(2, (double)((band - 30) / 3f));
            }
            else
                break; // not 1/1 or 1/3 octave bandwidth

            double sumLinearPowers = 0;

            // Weight every FFT line by the band filter response and sum the linear powers.
            int intRow;
            for (intRow = 0; intRow < fftNumverOfLines; intRow++)
            {
                // KX must not be zero, or CFT divides by zero. A zero fftFirst makes the first
                // line contribute 0 weight via infinity.
                double KX = fftFirst + fftDelta * intRow;

                // Shift of Nominal Band Frequency:
                double CFT = nominalBandFrequency / KX;

                // DEL is symmetric in log frequency, so the response is the same above and below
                // the band centre.
                double DEL = Math.Abs(CFT - 1 / CFT);

                double sumLinearPower = 0;

                if (cpbBandWidth == CpbBandwidth.Octaves)
                {
                    sumLinearPower = 1 / (1 + Math.Pow(DEL, 6) * 10.5502243465);
                }
                else
                    if (cpbBandWidth == CpbBandwidth.ThirdOctaves)
                {
                    sumLinearPower = 1 / (1 + Math.Pow(DEL, 6.3) * 13033.0495422565);
                }

                sumLinearPowers += sumLinearPower * PWR(fftData[intRow]);
            }

            aCpbData[band - cpbFirstBand] = (float)(db(sumLinearPowers) - windowCorrection);
        }
        return aCpbData;
    }

    private static void CreateCpbSynthesisDefinition(float[] fftData, double fftFirst, double fftDelta, int fftNumverOfLines, CpbBandwidth cpbBandWidth, out int cpbNumberOfBands, out int cpbFirstBand, int minimumLinesCriteria)
    {
        // all computations based on synthesis of 1/n octaves from lowest index with highest resolution of lines,
        int intArrayBound = fftNumverOfLines;

        // Spectrum is in power, not in Pascal or dB units.
        bool toBePowers = true;

        float synthesisStartBin = 2;

        // If performing summation of overlapping bands (Synthesis), then an Upper bound in units of lines of spectrum:
        int intSynthesisEndBin = (int)(2 * (intArrayBound - 1) / synthesisStartBin);

        double firstFrequency = fftFirst;
        double fftFrequencyDelta = fftDelta;
        double synthesisEndFrequency = firstFrequency + intSynthesisEndBin * fftFrequencyDelta;

        int bandwidthIndicator = (cpbBandWidth == CpbBandwidth.Octaves ? 1 : 3);

        int synthesisStartBand = BandwidthToIndex((minimumLinesCriteria - 1) * fftFrequencyDelta,
            bandwidthIndicator, toBePowers);

        int intFractionalBaseBandIndex = RoundButDownFromMidpoint(FrequencyToIndex(firstFrequency, bandwidthIndicator, toBePowers));

        // The first band must be both wide enough to hold enough lines and at or above the first
        // FFT frequency.
        cpbFirstBand = Math.Max(synthesisStartBand, intFractionalBaseBandIndex);

        int synthesisEndBand = UpperBandedgeToIndex(synthesisEndFrequency, bandwidthIndicator, toBePowers);

        cpbNumberOfBands = synthesisEndBand - cpbFirstBand + 1;
    }

    // A general routine that computes the smallest index required to make a band. This is m in f(m). It relies on the criterion of the bandwidth.
    public static int BandwidthToIndex(double bandwidth, int bandwidthDesignator, bool isBaseTwo)
    {
        double baseNumber = m_baseTenOctaveFrequencyRatio;
        if (isBaseTwo)
        {
            baseNumber = 2;
        }
        int m = 0;
        // Dividing the bandwidth by the relative bandwidth gives the centre frequency a band of
        // that width would have.
        double reverseBand = bandwidth / (Math.Pow(baseNumber, 1.0 / (2 * bandwidthDesignator)) - Math.Pow(baseNumber, -1.0 / (2 * bandwidthDesignator)));
        double indexOctave = FrequencyToIndex(reverseBand, bandwidthDesignator, isBaseTwo);
        if (indexOctave < 0)
        {
            m = (int)indexOctave;
        }
        else
        {
            // Take the ceiling.
            m = (int)indexOctave + 1;
        }
        // this formulation does not always end up with the right answer.  Test to see if we are off by integer rounding.
        if (Bandwidth(m - 1, bandwidthDesignator, isBaseTwo) >= bandwidth)
        {
            return m - 1;
        }
        else
            if (Bandwidth(m, bandwidthDesignator, isBaseTwo) < bandwidth)
        {
            return m + 1;
        }
        else return m;
    }

    /// <summary>
    /// FrequencyToIndex returns the fractional index for a band that is centered at exactly
    /// the input frequency. If the desired center frequency falls exactly in between two bands,
    /// the returned index will have a value x.5.
    /// </summary>
    /// <param name="frequency">Frequency to be converted to fractional index.</param>
    /// <param name="bandwidthDesignator">
    /// Bandwidth, given as the quotient 1/bandwidthDesignator. For example, to indicate
    /// half-octave bandwidth, bandwidthDesignator would be 2.
    /// </param>
    /// <param name="isBaseTwo">
    /// Set this to true to enable use of the base two geometric progression for bands.
    /// The default is false to indicate that the base ten geometric progression should
    /// be used. Base two must be used for split bands.
    /// </param>
    /// <returns>
    /// The fractional index to be used in the geometric synthesis formula to obtain the
    /// center frequency closest to the input.
    /// </returns>
    private static double FrequencyToIndex(double frequency, int bandwidthDesignator, bool isBaseTwo)
    {
        double BaseTenOctaveFreqRatio = 0.3;
        if (isBaseTwo)
        {
            BaseTenOctaveFreqRatio = Math.Log10(2);
        }
        double fractionalIndex = 0;
        // Odd designators place band centres on integer indices, while even ones offset them by
        // half a band.
        if (bandwidthDesignator % 2 == 1)
        {
            fractionalIndex = bandwidthDesignator * Math.Log10(frequency) / BaseTenOctaveFreqRatio;
        }
        else
        {
            fractionalIndex = ((2 * bandwidthDesignator * Math.Log10(frequency) / BaseTenOctaveFreqRatio) - 1) / 2;
        }
        return fractionalIndex;
    }

    /// <summary>
    /// Reports the bandwidth for a band that has the input number as its integer index.
    /// </summary>
    /// <param name="bandIndex">Integer index to specify the band.</param>
    /// <param name="bandwidthDesignator">
    /// Bandwidth, given as the quotient 1/bandwidthDesignator. For example, to indicate
    /// half-octave bandwidth, bandwidthDesignator would be 2.
    /// </param>
    /// <param name="isBaseTwo">
    /// Set this to true to enable use of the base two geometric progression for bands.
    /// The default is false to indicate that the base ten geometric progression should
    /// be used. Base two must be used for split bands.
    /// </param>
    /// <returns>The full width (bandwidth) of the indicated band.</returns>
    public static double Bandwidth(int bandIndex, int bandwidthDesignator, bool isBaseTwo)
    {
        double baseNumber = m_baseTenOctaveFrequencyRatio;
        if (isBaseTwo)
        {
            baseNumber = 2;
        }
        return ExactMidbandFrequency(bandIndex, bandwidthDesignator, isBaseTwo) *
            (Math.Pow(baseNumber, 1.0 / (2 * bandwidthDesignator)) - Math.Pow(baseNumber, -1.0 / (2 * bandwidthDesignator)));
    }

    /// <summary>
    /// Reports the exact center frequency for a band that has the input number as its integer index.
    /// </summary>
    /// <param name="bandIndex">Integer index to specify the band.</param>
    /// <param name="bandwidthDesignator">
    /// Bandwidth, given as the quotient 1/bandwidthDesignator. For example, to indicate
    /// half-octave bandwidth, bandwidthDesignator would be 2.
    /// </param>
    /// <param name="isBaseTwo">
    /// Set this to true to enable use of the base two geometric progression for bands.
    /// The default is false to indicate that the base ten geometric progression should
    /// be used. Base two must be used for split bands.
    /// </param>
    /// <returns>The exact center frequency for the indicated band.</returns>
    public static double ExactMidbandFrequency(int bandIndex, int bandwidthDesignator, bool isBaseTwo)
    {
        double baseNumber = m_baseTenOctaveFrequencyRatio;
        if (isBaseTwo)
        {
            baseNumber = 2;
        }

        double centerFrequency = 0;

        if (bandwidthDesignator % 2 == 1)
        {
            centerFrequency = 1000 * Math.Pow(baseNumber, (double)bandIndex / bandwidthDesignator);
        }
        else
        {
            centerFrequency = 1000 * Math.Pow(baseNumber, (double)(2 * bandIndex + 1) / (2 * bandwidthDesignator));
        }
        return centerFrequency;
    }

    /// <summary>
    /// Determines which band fits best for the input exact nominal passband frequency.
    /// </summary>
    /// <param name="frequency">Upper band edge frequency.</param>
    /// <param name="bandwidthDesignator">
    /// Bandwidth, given as the quotient 1/bandwidthDesignator. For example, to indicate
    /// half-octave bandwidth, bandwidthDesignator would be 2.
    /// </param>
    /// <param name="isBaseTwo">
    /// Set this to true to enable use of the base two geometric progression for bands.
    /// The default is false to indicate that the base ten geometric progression should
    /// be used. Base two must be used for split bands.
    /// </param>
    /// <returns>
    /// The fractional band index for a frequency that is centered at exactly
    /// the input frequency.
    /// </returns>
    public static int UpperBandedgeToIndex(double frequency, int bandwidthDesignator, bool isBaseTwo)
    {

        double bandIndex = FrequencyToIndex(frequency, bandwidthDesignator, isBaseTwo);
        // Subtracting one band maps the upper edge frequency to the highest band whose centre lies
        // below it. The rounding below then goes away from zero.
        bandIndex = bandIndex - 1;
        if (bandIndex < 0)
        {
            bandIndex = (int)(bandIndex - .5);
        }
        else
        {
            bandIndex = (int)(bandIndex + .5);
        }
        return (int)bandIndex;
    }

    /// <summary>
    /// Rounds to the nearest integer, but an exact .5 rounds toward zero, and -x.5 rounds down.
    /// </summary>
    public static int RoundButDownFromMidpoint(double value)
    {
        double frac = value - (int)value;
        int intvalue = 0;
        if (frac < .50000001 && frac > 0.49999999)
            intvalue = (int)value;
        else if (frac < -.49999999 && frac > -0.50000001)
            intvalue = ((int)value) - 1;
        else
            intvalue = (int)Math.Round(value);

        return intvalue;
    }

    #endregion // INTERNAL OCTAVE SYNTHESIS METHODS
}
