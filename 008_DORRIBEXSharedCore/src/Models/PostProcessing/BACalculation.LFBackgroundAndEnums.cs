/*
 * Corrects the L2 band levels against the B2 levels and defines the enums for tasks, standards,
 * functions, formulas and single-number ratings. The correction visits each position and band and
 * merges the status bitmasks of both measurements. It then does one of three things to the level,
 * chosen by the L2 minus B2 difference: leaves it alone, subtracts the B2 energy, or subtracts the
 * fixed MaxCorr. Levels in L2_AvgExact change in place, while the status arrays are rebuilt and
 * returned through the ref parameters. Several enums end their main list with a NoOf… count
 * member, and names placed after the count take values above it, so the counted range keeps its
 * numbering.
 */
using System;

namespace DORRIBEX.Shared.Core.Models.PostProcessing;

public partial class BACalculation {
	public partial class Background_Correction_calc {
		/// <summary>
		/// Every array is indexed [position][band]. The band count comes from L2_AvgExact[0], so at
		/// least one position must exist and every row is expected to have that length. L2_B2_Max
		/// and L2_B2_Min are compared with L2 minus B2 in the levels' own units. Because the status
		/// arrays are replaced rather than edited, a caller that keeps another reference to the old
		/// arrays will not see the new flags.
		/// </summary>
		public void ISO16283LFBackground_Correction(double L2_B2_Max, double L2_B2_Min, short MaxCorr, ref long[][] L2_Status, ref long[] L2_PosStatus, double[][] B2_AvgExact, long[][] B2_Status, long[] B2_PosStatus, ref double[][] L2_AvgExact, bool roundTo01) {
			int positionCount = L2_AvgExact.Length;
			int bandCount = L2_AvgExact[0].Length;

			// Without B2 levels or band statuses, only position 0 is examined, and only when
			// B2_PosStatus[0] has no data. Levels stay untouched, and MISSINGB2 is added only to
			// flags that already carry DATAPRESENT.
			if (B2_AvgExact == null || B2_Status == null) {
				// No background data: mark the present L2 data as missing B2
				int position = 0;
				if (CalculationSupport.Get(B2_PosStatus[position], CalculationSupport.DATAPRESENT) == 0L) {
					if (CalculationSupport.Get(L2_PosStatus[position], CalculationSupport.DATAPRESENT) != 0L)
						L2_PosStatus[position] |= CalculationSupport.MISSINGB2;
					for (int band = 0; band < bandCount; band++) {
						if (CalculationSupport.Get(L2_Status[position][band], CalculationSupport.DATAPRESENT) != 0L)
							L2_Status[position][band] |= CalculationSupport.MISSINGB2;
					}
				}
			}
			else {
				// A flag in this mask set on either L2 or B2 is copied into the result by OR-ing
				// both statuses and masking. DATAPRESENT, EXCLUDED, MANUAL and COPIED are not in
				// the mask; MANUAL and COPIED are turned into MANUALAFF and COPIEDAFF below.
				long inheritedFlags = CalculationSupport.MANUALAFF | CalculationSupport.BACKGRUNACC | CalculationSupport.BACKGRCORR | CalculationSupport.UNDERRANGE | CalculationSupport.OVERLOADED | CalculationSupport.COPIEDAFF | CalculationSupport.ALLUNDER | CalculationSupport.NONOISEFL | CalculationSupport.Y1LTNOISEFL | CalculationSupport.LEVELY1TL | CalculationSupport.Y2LTNOISEFL | CalculationSupport.LEVELY2TL | CalculationSupport.Y2LTMIN | CalculationSupport.SLOPEPOINTS | CalculationSupport.POSSLOPE | CalculationSupport.REGRESPOINTS | CalculationSupport.BTLT16 | CalculationSupport.DIFFGT10PCT | CalculationSupport.CORRCOEFTS | CalculationSupport.T30REPBYT20 | CalculationSupport.STANDARDDEVIATIONEXCEEDED | CalculationSupport.TASKDIFFSER | CalculationSupport.L1L2DIFFSER | CalculationSupport.SERIALMEAS | CalculationSupport.NOLFCORRECTION;
				// New arrays collect the results, so the loops always read the original L2 flags;
				// they replace the ref arguments only at the end.
				long[][] newStatus = new long[positionCount][];
				long[] newPosStatus = new long[positionCount];

				for (int position = 0; position < positionCount; position++) {
					newStatus[position] = new long[bandCount];

					// A position is corrected only when both position statuses have data and
					// neither is excluded; otherwise its levels and statuses pass through
					// unchanged.
					bool positionValid = CalculationSupport.Get(L2_PosStatus[position], CalculationSupport.DATAPRESENT) != 0L
						&& CalculationSupport.Get(L2_PosStatus[position], CalculationSupport.EXCLUDED) == 0L
						&& CalculationSupport.Get(B2_PosStatus[position], CalculationSupport.DATAPRESENT) != 0L
						&& CalculationSupport.Get(B2_PosStatus[position], CalculationSupport.EXCLUDED) == 0L;

					if (positionValid) {
						for (int band = 0; band < bandCount; band++) {
							long l2Status = L2_Status[position][band];
							long b2Status = B2_Status[position][band];

							// A band without B2 data gets MISSINGB2 alone, with no DATAPRESENT and
							// no inherited flags, and its level is not touched.
							if (CalculationSupport.Get(b2Status, CalculationSupport.DATAPRESENT) == 0L) {
								newStatus[position][band] |= CalculationSupport.MISSINGB2;
								continue;
							}

							newStatus[position][band] |= (l2Status | b2Status) & inheritedFlags;
							if (CalculationSupport.Get(l2Status, CalculationSupport.MANUAL) != 0L || CalculationSupport.Get(b2Status, CalculationSupport.MANUAL) != 0L)
								CalculationSupport.Set(ref newStatus[position][band], CalculationSupport.MANUALAFF);
							if (CalculationSupport.Get(l2Status, CalculationSupport.COPIED) != 0L || CalculationSupport.Get(b2Status, CalculationSupport.COPIED) != 0L)
								CalculationSupport.Set(ref newStatus[position][band], CalculationSupport.COPIEDAFF);

							// B2 data is already known to be present here, so this reduces to L2
							// having data and being neither excluded nor under range.
							bool canCorrect = CalculationSupport.Get(l2Status, CalculationSupport.DATAPRESENT) != 0L
								&& CalculationSupport.Get(l2Status, CalculationSupport.EXCLUDED | CalculationSupport.UNDERRANGE) == 0L
								&& CalculationSupport.Get(b2Status, CalculationSupport.DATAPRESENT) != 0L;

							// An uncorrectable L2 band still gets DATAPRESENT, even if L2 had
							// none, and keeps any UNDERRANGE copied through the mask; its level is
							// unchanged.
							if (!canCorrect) {
								CalculationSupport.Set(ref newStatus[position][band], CalculationSupport.DATAPRESENT);
							}
							else if (CalculationSupport.Get(b2Status, CalculationSupport.UNDERRANGE | CalculationSupport.EXCLUDED) != 0L) {
								// B2 is under range or excluded, so the L2 level is kept
								// uncorrected. The UNDERRANGE that the mask may have copied from
								// B2 is cleared here.
								CalculationSupport.Set(ref newStatus[position][band], CalculationSupport.DATAPRESENT);
								CalculationSupport.Clr(ref newStatus[position][band], CalculationSupport.UNDERRANGE);
								CalculationSupport.Clr(ref newStatus[position][band], CalculationSupport.EXCLUDED);
							}
							else {
								// Example with L2_B2_Max 1000 and L2_B2_Min 600: a difference of
								// 1000 or more leaves the level alone. Anything above 600 and
								// below 1000 gets the energy subtraction, and 600 or less gets
								// MaxCorr subtracted.
								double difference = L2_AvgExact[position][band] - B2_AvgExact[position][band];
								if (difference >= L2_B2_Max) {
									CalculationSupport.Set(ref newStatus[position][band], CalculationSupport.DATAPRESENT);
								}
								else if (difference > L2_B2_Min) {
									// Each level becomes linear power as 10^(level/1000), and the
									// B2 power is subtracted from the L2 power. The result from
									// BACalculation.Log10 overwrites the L2 level. With roundTo01,
									// both levels are first cast to short and passed through
									// RoundNearest0_1dB.
									if (roundTo01)
										L2_AvgExact[position][band] = BACalculation.Log10(Math.Pow(10d, BACalculation.RoundNearest0_1dB((short)L2_AvgExact[position][band]) / 1000d) - Math.Pow(10d, BACalculation.RoundNearest0_1dB((short)B2_AvgExact[position][band]) / 1000d));
									else
										L2_AvgExact[position][band] = BACalculation.Log10(Math.Pow(10d, L2_AvgExact[position][band] / 1000d) - Math.Pow(10d, B2_AvgExact[position][band] / 1000d));
									CalculationSupport.Set(ref newStatus[position][band], CalculationSupport.BACKGRCORR);
									CalculationSupport.Set(ref newStatus[position][band], CalculationSupport.DATAPRESENT);
								}
								else {
									// When the difference is at or below L2_B2_Min, the level is
									// lowered by the fixed MaxCorr and flagged BACKGRUNACC instead
									// of BACKGRCORR.
									L2_AvgExact[position][band] -= MaxCorr;
									CalculationSupport.Set(ref newStatus[position][band], CalculationSupport.BACKGRUNACC);
									CalculationSupport.Set(ref newStatus[position][band], CalculationSupport.DATAPRESENT);
								}
							}
						}

						if (CalculationSupport.Get(B2_PosStatus[position], CalculationSupport.DATAPRESENT) == 0L) {
							newPosStatus[position] = L2_PosStatus[position] | CalculationSupport.MISSINGB2;
						}
						else {
							// The position status is rebuilt from the new band statuses.
							// DATAPRESENT, BACKGRCORR and BACKGRUNACC are set if any band has
							// them, so one corrected band marks the whole position. MISSINGB2 on a
							// band is not lifted to the position.
							newPosStatus[position] = 0L;
							for (int band = 0; band < bandCount; band++) {
								if (CalculationSupport.Get(newStatus[position][band], CalculationSupport.DATAPRESENT) != 0L)
									CalculationSupport.Set(ref newPosStatus[position], CalculationSupport.DATAPRESENT);
								if (CalculationSupport.Get(newStatus[position][band], CalculationSupport.BACKGRCORR) != 0L)
									CalculationSupport.Set(ref newPosStatus[position], CalculationSupport.BACKGRCORR);
								if (CalculationSupport.Get(newStatus[position][band], CalculationSupport.BACKGRUNACC) != 0L)
									CalculationSupport.Set(ref newPosStatus[position], CalculationSupport.BACKGRUNACC);
							}
							// The position's inherited flags and the MANUALAFF and COPIEDAFF
							// mapping follow the same rules as for bands, using both position
							// statuses.
							newPosStatus[position] |= (L2_PosStatus[position] | B2_PosStatus[position]) & inheritedFlags;
							if (CalculationSupport.Get(L2_PosStatus[position], CalculationSupport.MANUAL) != 0L || CalculationSupport.Get(B2_PosStatus[position], CalculationSupport.MANUAL) != 0L)
								CalculationSupport.Set(ref newPosStatus[position], CalculationSupport.MANUALAFF);
							if (CalculationSupport.Get(L2_PosStatus[position], CalculationSupport.COPIED) != 0L || CalculationSupport.Get(B2_PosStatus[position], CalculationSupport.COPIED) != 0L)
								CalculationSupport.Set(ref newPosStatus[position], CalculationSupport.COPIEDAFF);
						}
					}
					else {
						// Invalid positions copy every band status value and the position status
						// as they were.
						for (int band = 0; band < bandCount; band++) {
							newStatus[position][band] = L2_Status[position][band];
						}
						newPosStatus[position] = L2_PosStatus[position];
					}
				}

				// Assigning the ref parameters swaps the caller's arrays for the new ones, which
				// happens only when B2 data was supplied.
				L2_Status = newStatus;
				L2_PosStatus = newPosStatus;
			}
		}
	}

	/// <summary>
	/// A value type, so assignment copies every field, and changing a copy does not reach the array
	/// element or variable it came from.
	/// </summary>
	public struct POSSTAT {
		public long PosStatus;
		public int AvgTime;
		public short NoOfAvg;
		public short MaxRange;
		public short MinRange;
		public short AutoRangeOutcome;
		public short AutoBuildUpOutcome;
		public int StartDateTime;
		public int OverloadUpdates;
		public double OverloadSum;
		public short CalSens;
		public int CalDate;
		public short CalLevel;
		public short CalChannel;
	}

	/// <summary>
	/// Members number from 0 in declaration order, so NoOfTasks is 3, the count of Airborne, Impact
	/// and Facade. Inserting a member before the end shifts every later value.
	/// </summary>
	public enum SuppTask {
		Airborne,
		Impact,
		Facade,
		NoOfTasks,
		/// <summary>
		/// Speech privacy class and room background measurements: partitions with no insulation
		/// result. Placed after NoOfTasks so the three insulation tasks keep their values.
		/// </summary>
		SPC,
		RoomBckMeasurement,
		// Names the WPF settings and views use.
		Absorption,
		AcousticTest,
		AcousticTestNa,
		BPopulated,
		Classification,
		FRF,
		FacadeAttenuation,
		FacadeDneA,
		FacadeRw,
		Fan,
		ImpactBallDrop,
		ImpactK1,
		ImpactK2,
		ImpactNw,
		ImpactSoundCalc,
		ImpactTest,
		L1L2,
		LipAndPower,
		NOISE,
		NoiseFrom,
		NormalizedImpactSoundPressureLevel,
		NumberOfPeople,
		Receiver,
		ReverberationTime,
		RoomBackgroundNoiseLeq,
		RoomBackgroundNoiseRasti,
		SWITCHOVER,
		SettlingTimeCalc,
		SoundInsulation,
		SoundInsulationFacade,
		Source,
		SourceAbsorption,
		Standard,
		TestPlanPD,
		Transmission,
		TransmissionLoss,
		Undefined,
		// Names the building acoustics app uses.
		ContinuousMeasurement,
		ContinuousMeasurementInProgress,
		DIRECT_FIELD,
		FacadeLongitudinalTransmission,
		FacadeSourceInfrontOfPartition,
		FlankingTransmission,
		ImpactMobile,
		MTA_Default,
		MTA_ReverberationTime,
		MaximumLevelSourceSpectrum,
		Reverberation,
		SmoothingFilter,
		SrbA,
		SrbB,
		TaskFlankingSlab,
		TaskImpactSlab
	};

	/// <summary>
	/// NoOfStds is 18, the count of None through ISO16283LF. CTEISO16283, NEN2019 and ISO10140 come
	/// after it, so a range bounded by NoOfStds leaves them out.
	/// </summary>
	public enum SuppStd {
		None,
		ISO,
		SS,
		DIN,
		OeNORM,
		BS,
		Sia,
		UNI,
		NF,
		NBE,
		BREW,
		NEN,
		NEN2006,
		ASTM,
		CNS,
		CTE,
		ISO16283,
		ISO16283LF,
		NoOfStds,
		CTEISO16283,
		NEN2019,
		ISO10140,
		/// <summary>
		/// Standards the Word report (WordExport) tests for that no calculation
		/// offers (not in ResultCalculations.StandardList); after the others so their values stay.
		/// </summary>
		SS_ISO,
		NBN,
		ISOEN_717_1,
		Acoustics,
		STD_SP_2018,
		STD_SP_2025,
		STD_1996_2014_NORDTEST_TA,
		// Names the WPF settings and views use.
		ASTM89,
		ASTM_E2179,
		ASTM_E2235,
		ASTM_E3197,
		ASTM_E492,
		ASTM_E596,
		AirborneASTM,
		AirborneIso,
		Airborne_WD,
		AstmE1007,
		BNR_EN16772_EqualLoudness_2min,
		DIN52210,
		EN14065Method2,
		EN14145_2,
		EN14145_3,
		EN717v3,
		EN717v4,
		ENISO717_1,
		ENISO717_2,
		EN_12354_3_2024,
		I17025,
		ISO10140v4,
		ISO16283_1,
		ISO16283_2,
		ISO19308,
		ISO717_2020,
		ISO717v2,
		ISOISI16283_3_2016,
		ISOISI16283_3_2022,
		ISONRISO4872017_1a1,
		ISONRISO4872020_0,
		ISONRISO4872020_1a1,
		ISONRISO4872022,
		ISONRISO4872023,
		ISONRISO4872024,
		ISONRISO4872025,
		LeqT_ISO16283_2_2020_EqualLoudness_2min,
		NEN2718,
		NEN5077,
		NS8175,
		OneToOneThirdOctave_FS2000_2011,
		RASTI,
		// Names the building acoustics app uses.
		DIN_UNI
	};

	/// <summary>
	/// NoOfFuncs is 5, covering L1, L2, B2, T2 and L1andL2; every member from Ls onward lies above
	/// that count.
	/// </summary>
	public enum SuppFunc {
		L1,
		L2,
		B2,
		T2,
		L1andL2,
		NoOfFuncs,
		/// <summary>
		/// Values 0-15 are the functions a measurement can be assigned in the metadata editor,
		/// then RoomBackground, then 20-22 the result functions that also take measurements.
		/// </summary>
		Ls,
		Lr,
		Lb,
		LF_l1,
		LF_l2,
		LF_b2,
		LF_t2,
		L1orL2,
		LEV_DynRange,
		B1,
		RoomBackground,
		Result,
		OverView,
		Decay,
		SPCResult,
		RoomBackgroundResult,
		SingleValueBck,
		SingleValue1,
		SingleValue2,
		SingleValue3,
		SingleValue4,
		// Names the WPF settings and views use.
		AVGBench,
		AVGResult,
		AirPartition,
		Airborne,
		Ambient,
		ApDm,
		ApM,
		AverageBackgroundLevel,
		AverageDn,
		AverageDnT,
		AverageLimit,
		AverageLossIndex,
		AverageReceiverLevel,
		AverageReverb,
		AverageSourceLevel,
		AveragedDnLogarithmic,
		B2LF,
		B2TransferSum,
		BackgroundNoise,
		BeamsColumns,
		CeilFloor,
		CvrImpact,
		DecayCurveDisplay,
		DecayCurveDisplayFront,
		Deviations,
		DoorRT,
		DynRange,
		DynRangeRs,
		Epsilon,
		Extended,
		FinalOctaveBandCriteria,
		FlankPartition,
		FlankingTransmissionLoss,
		HISpectrum,
		IIANormalized,
		INSUL,
		ISO717ByCenter,
		ISO717Spectrum,
		ITT,
		ImpDynRange,
		ImpDynRangeRs,
		ImpactSoundLevel,
		ImpactSoundLevelRs,
		K,
		L1LF,
		L1TransferSum,
		L2LF,
		L2TransferSum,
		LF,
		LFT2,
		LVL_D_2m,
		LVL_D_4m,
		LVL_NT_2m,
		LVL_NT_4m,
		LimitsM,
		LowFrequency,
		Ltr,
		Ltt,
		Lw,
		MAXITT,
		MaxLevelTapping,
		MeasuredDnt,
		MinLevels,
		N,
		NoisePattern,
		None,
		OneThird,
		PA11,
		PART_ROOM_S,
		Pdrmax,
		Position,
		Query,
		R,
		REVERBERATIONDECAY,
		REVERBERATIONLFTIME,
		REVERBERATIONTIME,
		RT,
		RT60,
		RUNNING,
		RefCurve,
		Reverberation,
		ReverberationTime,
		RoomBackgroundParameter,
		SPC,
		STDEV,
		ShiftedRefCurve,
		SignalDuration,
		Signals,
		SingleRatings,
		SoundLevel,
		SoundLevelRs,
		Spectrum,
		StdDev,
		StdT5,
		T1,
		T1NR,
		T2TransferSum,
		T5,
		Tapping,
		TappingTransferSum,
		TestSXbox,
		Total,
		TrafficSoundEnergy,
		UserBackgroundRating,
		VelocityDifferenceLevel,
		WeightedSoundReductionIndex,
		WeightedSoundReductionIndexAll,
		tauT,
		// Names the building acoustics app uses.
		AddReceiver,
		AddReceiverRT,
		AddSource,
		AddSourceRT,
		Calibration,
		Channel0,
		EndSource,
		EndSourceRT,
		Included,
		mtaAmbientNoise,
		mtaBackgroundNoise,
		mtaImpulseResponse,
		mtaSourceNoise
	};

	public enum TrafficType {
		road,
		rail,
		air,
		other
	}

	public enum FloorType {
		wood,
		stone
	}

	public enum LabOrField {
		Lab,
		Field
	}

	/// <summary>
	/// onedB is set to 1 and tenthdB follows as 2, so NoOfPrecision is 3 and the value 0 has no
	/// name.
	/// </summary>
	public enum Precision {
		onedB = 1,
		tenthdB,
		NoOfPrecision
	}

	/// <summary>
	/// The 24 third-octave bands are three for each of the 8 octave bands.
	/// </summary>
	private enum NoOfOctaves {
		NoOfOctaveBands = 8,
		NoOfThirdOctaveBands = 24
	}

	/// <summary>
	/// NoOfAirb_Formulas is 9; Rw_Rn and Dne follow it as 10 and 11.
	/// </summary>
	public enum Airb_Formula {
		D,
		Dn,
		DnT,
		R_,
		R,
		NR,
		NNR,
		FTL,
		TL,
		NoOfAirb_Formulas,
		/// <summary>Named by the Word report only (reported as Dne under ISO 10140); after the count.</summary>
		Rw_Rn,
		// Names the WPF settings and views use.
		Dne
	}

	/// <summary>
	/// NoOfAirb_SingleVals is last, so it equals the number of members before it; a rating added
	/// just before it raises the count and keeps all earlier values.
	/// </summary>
	public enum Airb_SingleVal {
		Dw,
		Dnw,
		DnTw,
		DnTwC,
		DnTwCtr,
		DnATrose,
		DnATroute,
		DnAT,
		Ilu,
		DnTA,
		DnTAk,
		Rw,
		RwC,
		RwCtr,
		RwC50_5000,
		RwC100_5000,
		RwCtr100_5000,
		RwCtr50_5000,
		Rw8,
		Rrose,
		Rroute,
		RA,
		R_w,
		R_wC,
		R_wCtr,
		R_wC50_5000,
		R_wC100_5000,
		R_wCtr100_5000,
		R_wCtr50_5000,
		R_w8,
		Dw8,
		DnTw8,
		Iluk,
		NIC,
		NNIC,
		FSTC,
		RwC50_3150,
		RwCtr50_3150,
		R_wC50_3150,
		R_wCtr50_3150,
		DA,
		R_A,
		DnTwC50_3150,
		DnTwC50_5000,
		DnTwC100_5000,
		DnTwCtr50_3150,
		DnTwCtr100_5000,
		DnTwCtr50_5000,
		DwC,
		DwCtr,
		DnwC,
		DnwCtr,
		DnTwCCv,
		D_Classification,
		D_Grade,
		D_Window_Grade,
		D_Door_Grade,
		TL_Classification,
		TL_Grade,
		TL_Window_Grade,
		TL_Door_Grade,
		SumUnfDev,
		Off,
		DnA,
		NoOfAirb_SingleVals
	}

	/// <summary>
	/// NoOfImpact_Formulas is 7, so Ln_R, Ln_R_Lab and Ln_R_T are 8, 9 and 10.
	/// </summary>
	public enum Impact_Formula {
		L_nT,
		L_n,
		LnT,
		Ln,
		Ll,
		Lh,
		L,
		NoOfImpact_Formulas,
		/// <summary>Named by the Word report only; after the count.</summary>
		Ln_R,
		Ln_R_Lab,
		Ln_R_T
	}

	public enum Impact_SingleVal {
		L_nTw,
		L_nTwCi,
		L_nTwCi50_2500,
		L_nw,
		L_nwCi,
		L_nwCi50_2500,
		Lnw,
		LnwCi,
		LnwCi50_2500,
		L_nw8,
		Lnw8,
		L_nTw8,
		LnAT,
		LnA,
		LnTA,
		Ico,
		IIC,
		Ll_Classification,
		Ll_Grade,
		Lh_Classification,
		Lh_Grade,
		SumUnfDev,
		Off,
		NISR,
		ISR,
		NoOfImpact_SingleVals
	}

	/// <summary>
	/// NoOfFacade_Formulas is 14, and the names after it start at 15. DnT and R_ here are separate
	/// from the members of the same name in Airb_Formula and convert to other integers: DnT is 15
	/// here and 2 there.
	/// </summary>
	public enum Facade_Formula {
                Gi,
                R_45,
                R_trs,
                Dls2mnT,
                Dls2mn,
                Dls2m,
                Dtr2mnT,
                Dtr2mn,
                Dtr2m,
                DnT45,
                D45nT,
                DnTtr,
		OITL,
		OILR,
                NoOfFacade_Formulas,
		/// <summary>Named by the Word report only; after the count.</summary>
		DnT, DnT_R, DnTA, DnTA_R, DnTAtr, DnTAtr_R, R_, R_R
	}

	/// <summary>
	/// NoOfFacade_SingleVals is last, so it counts every rating above it, including the av and ef
	/// variants declared several to a line.
	/// </summary>
	public enum Facade_SingleVal {
                GA,
                GAk,
                GA2006,
                GAk2006,
                R_45w,
                R_45wC,
                R_45wCtr,
                R_A45,
                R_45wC50_3150,
                R_45wC50_5000,
                R_45wC100_5000,
                R_45wCtr50_3150,
                R_45wCtr100_5000,
                R_45wCtr50_5000,
                R_trsw,
                R_trswC,
                R_trswCtr,
                R_trswC50_3150,
                R_trswC50_5000,
                R_trswC100_5000,
                R_trswCtr50_3150,
                R_trswCtr100_5000,
                R_trswCtr50_5000,
                Dls2mnTw,
                Dls2mnTwC,
                Dls2mnTwCtr,
                Dls2mnAT,
                Dls2mnw,
                Dls2mw,
                Dls2mA,
                Dtr2mnTw,
                Dtr2mnTwC,
                Dtr2mnTwCtrCv,
                Dtr2mnTwCtr,
                Dtr2mnAT,
                Dtr2mnw,
                Dtr2mw,
                Dtr2mA,
                DnATroute45,
                DnATroute_f,
                D45nTCtrCv,
		OITC,
                Dls2mnwC,
                Dls2mnwCtr,
                Dls2mnTwCtrCv,
                SumUnfDev,
		Off,
		R_A,
                R_Atr,
                R_45A,
                R_45Atr,
		D2mA,
                D2mAtr,
                D2mnA,
                D2mnAtr,
		D2mnTA,
                D2mnTAtr,
		R_45Aav,D2mAav,D2mnAav,D2mnTAav,
		R_45Aef,D2mAef,D2mnAef,D2mnTAef,
            NoOfFacade_SingleVals
	}
}
