
/*
 * Removes frequency weighting from integer band levels and, when the bands are third octaves,
 * folds them into octave bands. GetUnWeightedAndOctaveLZeqData copies the caller's array and adds
 * fixed offsets itself to any extra low-frequency bands at the front. It then hands the copy, from
 * a start index, to UnWeightSpectrumForThirdOctaves or UnWeightSpectrumForOctaves, which edit it
 * in place with one offset per band for A, B or C weighting. For third octaves each run of three
 * adjusted bands is combined through DB100 into one octave value; for octaves the adjusted copy is
 * returned in its own bands. No state is kept between calls.
 */
namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
     //
     // All frequency weightings Class:
     public class NoiseAnalysisWeighting
     {

          //
          // Unweights the leq to get rid of A and C weighting from leq computing.
          // Only I one case a modification is needed for the unweighting.
          public virtual void UnWeightSpectrumForOctaves(short[] sp, FreqWeight frequencyWeight, int index, string instrumentName)
          {
               // Each branch adds a fixed offset to the ten bands starting at index, so the array
               // needs at least index + 10 entries or an IndexOutOfRangeException is thrown. A
               // weighting other than A, B or C matches no branch and leaves the array unchanged.
               // The offsets are in the same integer units as the spectrum values. In an unchecked
               // context the cast back to short wraps if a sum leaves the short range.
               if (frequencyWeight == FreqWeight.A)
               {
                    sp[index + 0] = (short)(sp[index + 0] + 5709);   // 31.5 Hz
                    sp[index + 1] = (short)(sp[index + 1] + 3970);   // 63 Hz
                    sp[index + 2] = (short)(sp[index + 2] + 2636);   // 125 Hz
                    sp[index + 3] = (short)(sp[index + 3] + 1619);   // 250 Hz
                    sp[index + 4] = (short)(sp[index + 4] + 867);    // 500 Hz
                    sp[index + 5] = (short)(sp[index + 5] + 325);    // 1k Hz
                    sp[index + 6] = (short)(sp[index + 6] + 0);      // 2k Hz
                    sp[index + 7] = (short)(sp[index + 7] - 120);    // 4k Hz
                    sp[index + 8] = (short)(sp[index + 8] - 96);     // 8k Hz
                    sp[index + 9] = (short)(sp[index + 9] + 114);    // 16k Hz
                    // The eleventh band is adjusted only when instrumentName equals one of the
                    // three listed names and the array really has an entry at index + 10. For any
                    // other name, including null, that entry is left as it is, so a ten-band
                    // spectrum is accepted without error.
                    if (((instrumentName == "Type2250") | (instrumentName == "Type2270") | (instrumentName == "Type2272")) && (sp.Length > index + 10)) sp[index + 10] = (short)(sp[index + 10] + 674);    // 31.5k Hz

               }
               else if (frequencyWeight == FreqWeight.B)
               {
                    // The B and C branches use the same band layout as the A branch, each with its
                    // own offsets; the 2k Hz band gets zero in all three.
                    sp[index + 0] = (short)(sp[index + 0] + 2876);   // 31.5 Hz
                    sp[index + 1] = (short)(sp[index + 1] + 1724);   // 63 Hz
                    sp[index + 2] = (short)(sp[index + 2] + 944);    // 125 Hz
                    sp[index + 3] = (short)(sp[index + 3] + 423);    // 250 Hz
                    sp[index + 4] = (short)(sp[index + 4] + 136);    // 500 Hz
                    sp[index + 5] = (short)(sp[index + 5] + 28);     // 1k Hz
                    sp[index + 6] = (short)(sp[index + 6] + 0);      // 2k Hz
                    sp[index + 7] = (short)(sp[index + 7] + 9);      // 4k Hz
                    sp[index + 8] = (short)(sp[index + 8] + 73);     // 8k Hz
                    sp[index + 9] = (short)(sp[index + 9] + 293);    // 16k Hz
                    if (((instrumentName == "Type2250") || (instrumentName == "Type2270") || (instrumentName == "Type2272")) && (sp.Length > index + 10)) sp[index + 10] = (short)(sp[index + 10] + 856);   // 31.5k Hz
               }
               else if (frequencyWeight == FreqWeight.C)
               {

                    sp[index + 0] = (short)(sp[index + 0] + 869);    // 31.5 Hz
                    sp[index + 1] = (short)(sp[index + 1] + 307);    // 63 Hz
                    sp[index + 2] = (short)(sp[index + 2] + 83);     // 125 Hz
                    sp[index + 3] = (short)(sp[index + 3] + 17);     // 250 Hz
                    sp[index + 4] = (short)(sp[index + 4] + 0);      // 500 Hz
                    sp[index + 5] = (short)(sp[index + 5] - 3);      // 1k Hz
                    sp[index + 6] = (short)(sp[index + 6] + 0);      // 2k Hz
                    sp[index + 7] = (short)(sp[index + 7] + 17);     // 4k Hz
                    sp[index + 8] = (short)(sp[index + 8] + 83);     // 8k Hz
                    sp[index + 9] = (short)(sp[index + 9] + 304);    // 16k Hz
                    if (((instrumentName == "Type2250") || (instrumentName == "Type2270") || (instrumentName == "Type2272")) && (sp.Length > index + 10)) sp[index + 10] = (short)(sp[index + 10] + 866);   // 31.5k Hz
               }
          }

          /// <summary>
          /// Third-octave counterpart of UnWeightSpectrumForOctaves: it adds one offset to each of
          /// 32 bands starting at index, plus a 33rd band under the same instrument and length
          /// test, so the array needs at least index + 32 entries. At octave centre frequencies the
          /// offsets equal those of the octave method, e.g. 5709 at 31.5 Hz and 3970 at 63 Hz for
          /// A. Because the method is virtual, an override changes what
          /// GetUnWeightedAndOctaveLZeqData applies.
          /// </summary>
          public virtual void UnWeightSpectrumForThirdOctaves(short[] sp, FreqWeight frequencyWeight, int index, string instrumentName)
          {
               if (frequencyWeight == FreqWeight.A)
               {
                    // Position 0 of the block is the 25 Hz band, so the spectrum must have its 25
                    // Hz band at index for each offset to land on the intended band.
                    sp[index + 0] = (short)(sp[index + 0] + 6383);   // 25 Hz
                    sp[index + 1] = (short)(sp[index + 1] + 5709);   // 31.5 Hz
                    sp[index + 2] = (short)(sp[index + 2] + 5081);   // 40 Hz
                    sp[index + 3] = (short)(sp[index + 3] + 4501);   // 50 Hz
                    sp[index + 4] = (short)(sp[index + 4] + 3970);   // 63 Hz
                    sp[index + 5] = (short)(sp[index + 5] + 3486);   // 80 Hz
                    sp[index + 6] = (short)(sp[index + 6] + 3042);   // 100 Hz
                    sp[index + 7] = (short)(sp[index + 7] + 2636);   // 125 Hz
                    sp[index + 8] = (short)(sp[index + 8] + 2264);   // 160 Hz
                    sp[index + 9] = (short)(sp[index + 9] + 1925);   // 200 Hz
                    sp[index + 10] = (short)(sp[index + 10] + 1619);  // 250 Hz
                    sp[index + 11] = (short)(sp[index + 11] + 1342);  // 315 Hz
                    sp[index + 12] = (short)(sp[index + 12] + 1093);  // 400 Hz
                    sp[index + 13] = (short)(sp[index + 13] + 867);   // 500 Hz
                    sp[index + 14] = (short)(sp[index + 14] + 664);   // 630 Hz
                    sp[index + 15] = (short)(sp[index + 15] + 483);   // 800 Hz
                    sp[index + 16] = (short)(sp[index + 16] + 325);   // 1k Hz
                    sp[index + 17] = (short)(sp[index + 17] + 191);   // 1.25k Hz
                    sp[index + 18] = (short)(sp[index + 18] + 83);    // 1.6k Hz
                    sp[index + 19] = (short)(sp[index + 19] + 0);     // 2k Hz
                    sp[index + 20] = (short)(sp[index + 20] - 59);    // 2.5k Hz
                    sp[index + 21] = (short)(sp[index + 21] - 98);    // 3.15k Hz
                    sp[index + 22] = (short)(sp[index + 22] - 120);   // 4k Hz
                    sp[index + 23] = (short)(sp[index + 23] - 127);   // 5k Hz
                    sp[index + 24] = (short)(sp[index + 24] - 119);   // 6.3k Hz
                    sp[index + 25] = (short)(sp[index + 25] - 96);    // 8k Hz
                    sp[index + 26] = (short)(sp[index + 26] - 53);    // 10k Hz
                    sp[index + 27] = (short)(sp[index + 27] + 14);    // 12.5k Hz
                    sp[index + 28] = (short)(sp[index + 28] + 114);   // 16k Hz
                    sp[index + 29] = (short)(sp[index + 29] + 253);   // 20k Hz
                    sp[index + 30] = (short)(sp[index + 30] + 439);   // 25k Hz
                    sp[index + 31] = (short)(sp[index + 31] + 674);   // 31.5k Hz
                    // Example: with index 12, as in the VeryLow case, this writes entry 44. The
                    // test sp.Length > 44 lets a 45-entry spectrum have its top band adjusted,
                    // while a 44-entry spectrum is left as it is without error.
                    if (((instrumentName == "Type2250") | (instrumentName == "Type2270") | (instrumentName == "Type2272")) && (sp.Length > index + 32)) sp[index + 32] = (short)(sp[index + 32] + 927);   // 40k Hz

               }
               else if (frequencyWeight == FreqWeight.B)
               {
                    // Same layout as the A branch; only the offsets differ, and here 2.5k Hz is
                    // the one band that gets a small negative offset.
                    sp[index + 0] = (short)(sp[index + 0] + 3351);   // 25 Hz
                    sp[index + 1] = (short)(sp[index + 1] + 2876);   // 31.5 Hz
                    sp[index + 2] = (short)(sp[index + 2] + 2444);   // 40 Hz
                    sp[index + 3] = (short)(sp[index + 3] + 2061);   // 50 Hz
                    sp[index + 4] = (short)(sp[index + 4] + 1724);   // 63 Hz
                    sp[index + 5] = (short)(sp[index + 5] + 1429);   // 80 Hz
                    sp[index + 6] = (short)(sp[index + 6] + 1171);   // 100 Hz
                    sp[index + 7] = (short)(sp[index + 7] + 944);    // 125 Hz
                    sp[index + 8] = (short)(sp[index + 8] + 744);    // 160 Hz
                    sp[index + 9] = (short)(sp[index + 9] + 570);    // 200 Hz
                    sp[index + 10] = (short)(sp[index + 10] + 423);   // 250 Hz
                    sp[index + 11] = (short)(sp[index + 11] + 302);   // 315 Hz
                    sp[index + 12] = (short)(sp[index + 12] + 207);   // 400 Hz
                    sp[index + 13] = (short)(sp[index + 13] + 136);   // 500 Hz
                    sp[index + 14] = (short)(sp[index + 14] + 85);    // 630 Hz
                    sp[index + 15] = (short)(sp[index + 15] + 51);    // 800 Hz
                    sp[index + 16] = (short)(sp[index + 16] + 28);    // 1k Hz
                    sp[index + 17] = (short)(sp[index + 17] + 13);    // 1.25k Hz
                    sp[index + 18] = (short)(sp[index + 18] + 4);     // 1.6k Hz
                    sp[index + 19] = (short)(sp[index + 19] + 0);     // 2k Hz
                    sp[index + 20] = (short)(sp[index + 20] - 1);     // 2.5k Hz
                    sp[index + 21] = (short)(sp[index + 21] + 2);     // 3.15k Hz
                    sp[index + 22] = (short)(sp[index + 22] + 9);     // 4k Hz
                    sp[index + 23] = (short)(sp[index + 23] + 21);    // 5k Hz
                    sp[index + 24] = (short)(sp[index + 24] + 41);    // 6.3k Hz
                    sp[index + 25] = (short)(sp[index + 25] + 73);    // 8k Hz
                    sp[index + 26] = (short)(sp[index + 26] + 121);   // 10k Hz
                    sp[index + 27] = (short)(sp[index + 27] + 191);   // 12.5k Hz
                    sp[index + 28] = (short)(sp[index + 28] + 293);   // 16k Hz
                    sp[index + 29] = (short)(sp[index + 29] + 434);   // 20k Hz
                    sp[index + 30] = (short)(sp[index + 30] + 621);   // 25k Hz
                    sp[index + 31] = (short)(sp[index + 31] + 856);   // 31.5k Hz
                    if (((instrumentName == "Type2250") || (instrumentName == "Type2270") || (instrumentName == "Type2272")) && (sp.Length > index + 32)) sp[index + 32] = (short)(sp[index + 32] + 1109);   // 40k Hz
               }
               else if (frequencyWeight == FreqWeight.C)
               {

                    // In the C set the offsets go slightly negative from 630 Hz to 1.6k Hz and are
                    // zero at 500 Hz and 2k Hz.
                    sp[index + 0] = (short)(sp[index + 0] + 1144);   // 25 Hz
                    sp[index + 1] = (short)(sp[index + 1] + 869);    // 31.5 Hz
                    sp[index + 2] = (short)(sp[index + 2] + 636);    // 40 Hz
                    sp[index + 3] = (short)(sp[index + 3] + 449);    // 50 Hz
                    sp[index + 4] = (short)(sp[index + 4] + 307);    // 63 Hz
                    sp[index + 5] = (short)(sp[index + 5] + 204);    // 80 Hz
                    sp[index + 6] = (short)(sp[index + 6] + 132);    // 100 Hz
                    sp[index + 7] = (short)(sp[index + 7] + 83);     // 125 Hz
                    sp[index + 8] = (short)(sp[index + 8] + 51);     // 160 Hz
                    sp[index + 9] = (short)(sp[index + 9] + 30);     // 200 Hz
                    sp[index + 10] = (short)(sp[index + 10] + 17);    // 250 Hz
                    sp[index + 11] = (short)(sp[index + 11] + 9);     // 315 Hz
                    sp[index + 12] = (short)(sp[index + 12] + 3);     // 400 Hz
                    sp[index + 13] = (short)(sp[index + 13] + 0);     // 500 Hz
                    sp[index + 14] = (short)(sp[index + 14] - 2);     // 630 Hz
                    sp[index + 15] = (short)(sp[index + 15] - 3);     // 800 Hz
                    sp[index + 16] = (short)(sp[index + 16] - 3);     // 1k Hz
                    sp[index + 17] = (short)(sp[index + 17] - 3);     // 1.25k Hz
                    sp[index + 18] = (short)(sp[index + 18] - 2);     // 1.6k Hz
                    sp[index + 19] = (short)(sp[index + 19] + 0);     // 2k Hz
                    sp[index + 20] = (short)(sp[index + 20] + 3);     // 2.5k Hz
                    sp[index + 21] = (short)(sp[index + 21] + 9);     // 3.15k Hz
                    sp[index + 22] = (short)(sp[index + 22] + 17);    // 4k Hz
                    sp[index + 23] = (short)(sp[index + 23] + 30);    // 5k Hz
                    sp[index + 24] = (short)(sp[index + 24] + 51);    // 6.3k Hz
                    sp[index + 25] = (short)(sp[index + 25] + 83);    // 8k Hz
                    sp[index + 26] = (short)(sp[index + 26] + 131);   // 10k Hz
                    sp[index + 27] = (short)(sp[index + 27] + 202);   // 12.5k Hz
                    sp[index + 28] = (short)(sp[index + 28] + 304);   // 16k Hz
                    sp[index + 29] = (short)(sp[index + 29] + 445);   // 20k Hz
                    sp[index + 30] = (short)(sp[index + 30] + 632);   // 25k Hz
                    sp[index + 31] = (short)(sp[index + 31] + 866);   // 31.5k Hz
                    if (((instrumentName == "Type2250") || (instrumentName == "Type2270") || (instrumentName == "Type2272")) && (sp.Length > index + 32)) sp[index + 32] = (short)(sp[index + 32] + 1120);   // 40k Hz
               }
          }

          /// <summary>
          /// Returns, through leqInput, an unweighted copy of leqInputForNoiseCalculation. The copy
          /// is regrouped into octaves when bandwidth is ThirdOctaves and kept in its own bands
          /// otherwise; the input array is only read. extendedLowFreqquency sets how many extra
          /// bands come before the standard table: none for Normal, three third octaves or one
          /// octave for Extended, and twelve third octaves or four octaves for VeryLow. Those
          /// leading bands get their offsets here, and the standard table is applied from the first
          /// band after them.
          /// </summary>
          public void GetUnWeightedAndOctaveLZeqData(short[] leqInputForNoiseCalculation, LowFrequency extendedLowFreqquency, CpbBandwidth bandwidth, FreqWeight frequencyWeight, string instrumentName, ref short[] leqInput)
          {
               leqInput = null;  // Make sure we have a fresh spectrum. needed because of an overwrite taking place within the UnWeightSpectrumFroThirdOctaves()
               // The unweighting methods edit this element-wise copy in place. The caller's
               // spectrum therefore keeps its weighted values and can be passed again, for
               // instance with another weighting.
               short[] current_leqInputForNoiseCalculation = new short[leqInputForNoiseCalculation.Length];
               for (int i = 0; i < leqInputForNoiseCalculation.Length; i++)
               {
                    current_leqInputForNoiseCalculation[i] = leqInputForNoiseCalculation[i];
               }


               // Any bandwidth value other than ThirdOctaves takes the octave branch below.
               if (bandwidth == CpbBandwidth.ThirdOctaves)
               {
                    int index = 0;

                    // An extendedLowFreqquency value that no case handles leaves the copy
                    // unweighted, but it is still regrouped or copied out below.
                    switch (extendedLowFreqquency)
                    {
                         case LowFrequency.Normal:
                              // A Normal spectrum starts at the first entry of the standard
                              // third-octave table, so index stays 0 and at least 32 entries are
                              // needed.
                              UnWeightSpectrumForThirdOctaves(current_leqInputForNoiseCalculation, frequencyWeight, index, instrumentName);
                              break;

                         case LowFrequency.Extended:
                              // Three leading bands come before the table, so they get their
                              // offsets here and the table starts at index 3; the spectrum then
                              // needs at least 35 entries. These three offsets equal the last
                              // three of the VeryLow set below, e.g. 8593, 7833, 7093 for A.
                              if (frequencyWeight == FreqWeight.A)
                              {
                                   current_leqInputForNoiseCalculation[0] += 8593;
                                   current_leqInputForNoiseCalculation[1] += 7833;
                                   current_leqInputForNoiseCalculation[2] += 7093;
                              }
                              else if (frequencyWeight == FreqWeight.B)
                              {
                                   current_leqInputForNoiseCalculation[0] += 4966; //(-4.966);
                                   current_leqInputForNoiseCalculation[1] += 4404; //(-4.404);
                                   current_leqInputForNoiseCalculation[2] += 3863; //(-3.863);
                              }
                              else if (frequencyWeight == FreqWeight.C)
                              {
                                   current_leqInputForNoiseCalculation[0] += 2155; //(-2.155);
                                   current_leqInputForNoiseCalculation[1] += 1795; ;//(-1.795);
                                   current_leqInputForNoiseCalculation[2] += 1455; ;//(-1.455);

                              };
                              index = 3;
                              UnWeightSpectrumForThirdOctaves(current_leqInputForNoiseCalculation, frequencyWeight, index, instrumentName);
                              break;

                         case LowFrequency.VeryLow:
                              // VeryLow adds twelve leading bands with their own offsets, so the
                              // table starts at index 12. The spectrum then needs at least 44
                              // entries, or 45 for the extra top band of the listed instruments.
                              if (frequencyWeight == FreqWeight.A)
                              {
                                   current_leqInputForNoiseCalculation[0] += 15742;
                                   current_leqInputForNoiseCalculation[1] += 14940;
                                   current_leqInputForNoiseCalculation[2] += 14137;
                                   current_leqInputForNoiseCalculation[3] += 13338;
                                   current_leqInputForNoiseCalculation[4] += 12538;
                                   current_leqInputForNoiseCalculation[5] += 11738;
                                   current_leqInputForNoiseCalculation[6] += 10944;
                                   current_leqInputForNoiseCalculation[7] += 10153;
                                   current_leqInputForNoiseCalculation[8] += 9366;
                                   current_leqInputForNoiseCalculation[9] += 8593;
                                   current_leqInputForNoiseCalculation[10] += 7833;
                                   current_leqInputForNoiseCalculation[11] += 7093;
                              }
                              else if (frequencyWeight == FreqWeight.B)
                              {
                                   current_leqInputForNoiseCalculation[0] += 10306;
                                   current_leqInputForNoiseCalculation[1] += 9704;
                                   current_leqInputForNoiseCalculation[2] += 9102;
                                   current_leqInputForNoiseCalculation[3] += 8503;
                                   current_leqInputForNoiseCalculation[4] += 7904;
                                   current_leqInputForNoiseCalculation[5] += 7305;
                                   current_leqInputForNoiseCalculation[6] += 6712;
                                   current_leqInputForNoiseCalculation[7] += 6121;
                                   current_leqInputForNoiseCalculation[8] += 5535;
                                   current_leqInputForNoiseCalculation[9] += 4966;
                                   current_leqInputForNoiseCalculation[10] += 4404;
                                   current_leqInputForNoiseCalculation[11] += 3863;
                              }
                              else if (frequencyWeight == FreqWeight.C)
                              {
                                   current_leqInputForNoiseCalculation[0] += 5693;
                                   current_leqInputForNoiseCalculation[1] += 5293;
                                   current_leqInputForNoiseCalculation[2] += 4891;
                                   current_leqInputForNoiseCalculation[3] += 4493;
                                   current_leqInputForNoiseCalculation[4] += 4094;
                                   current_leqInputForNoiseCalculation[5] += 3697;
                                   current_leqInputForNoiseCalculation[6] += 3303;
                                   current_leqInputForNoiseCalculation[7] += 2913;
                                   current_leqInputForNoiseCalculation[8] += 2528;
                                   current_leqInputForNoiseCalculation[9] += 2155;
                                   current_leqInputForNoiseCalculation[10] += 1795;
                                   current_leqInputForNoiseCalculation[11] += 1455;
                              };
                              index = 12;
                              UnWeightSpectrumForThirdOctaves(current_leqInputForNoiseCalculation, frequencyWeight, index, instrumentName);
                              break;

                    }

                    // Output band i combines third-octave entries 3i, 3i+1 and 3i+2, so the
                    // leading extra bands are grouped in threes as well. Integer division drops a
                    // trailing remainder: 34 entries give 11 octaves and the last entry is
                    // ignored.
                    leqInput = new short[leqInputForNoiseCalculation.Length / 3];
                    for (int i = 0; i < leqInputForNoiseCalculation.Length / 3; i++)
                    {
                         int
                             octBegin = 3 * i;
                         double tmp = 0;
                         for (int j = octBegin; j < octBegin + 3; j++)
                         {
                              // Each level is passed through DB100.FromdB100 and the three results
                              // are summed as a double, not as shorts.
                              tmp += DB100.FromdB100(current_leqInputForNoiseCalculation[j]);
                         }

                         // DB100.TodB100 turns the double sum back into one short per octave; for
                         // example, 36 third-octave entries give 12 octave values.
                         leqInput[i] = DB100.TodB100(tmp);
                    }
               }
               else
               {
                    // Octave spectra follow the same scheme, with one leading band for Extended
                    // and four for VeryLow, so the standard octave table starts at index 1 or 4.
                    int index = 0;

                    switch (extendedLowFreqquency)
                    {
                         case LowFrequency.Normal:
                              // A Normal octave spectrum starts the table at index 0 and needs at
                              // least 10 entries.
                              UnWeightSpectrumForOctaves(current_leqInputForNoiseCalculation, frequencyWeight, index, instrumentName);
                              break;

                         case LowFrequency.Extended:
                              // The single leading octave offset equals the middle one of the
                              // three third-octave Extended offsets (7833, 4404 or 1795). Only
                              // that entry is adjusted here, and the spectrum then needs at least
                              // 11 entries.
                              if (frequencyWeight == FreqWeight.A)
                              {
                                   current_leqInputForNoiseCalculation[0] += 7833;
                              }
                              else if (frequencyWeight == FreqWeight.B)
                              {
                                   current_leqInputForNoiseCalculation[0] += 4404;
                              }
                              else if (frequencyWeight == FreqWeight.C)
                              {
                                   current_leqInputForNoiseCalculation[0] += 1795;
                              };
                              index = 1;
                              UnWeightSpectrumForOctaves(current_leqInputForNoiseCalculation, frequencyWeight, index, instrumentName);
                              break;

                         case LowFrequency.VeryLow:
                              // The four VeryLow octave offsets equal every third third-octave
                              // VeryLow offset starting from the second, e.g. 14940, 12538, 10153,
                              // 7833 for A. With index 4 the spectrum needs at least 14 entries.
                              if (frequencyWeight == FreqWeight.A)
                              {
                                   current_leqInputForNoiseCalculation[0] += 14940;
                                   current_leqInputForNoiseCalculation[1] += 12538;
                                   current_leqInputForNoiseCalculation[2] += 10153;
                                   current_leqInputForNoiseCalculation[3] += 7833;
                              }
                              else if (frequencyWeight == FreqWeight.B)
                              {
                                   current_leqInputForNoiseCalculation[0] += 9704;
                                   current_leqInputForNoiseCalculation[1] += 7904;
                                   current_leqInputForNoiseCalculation[2] += 6121;
                                   current_leqInputForNoiseCalculation[3] += 4404;
                              }
                              else if (frequencyWeight == FreqWeight.C)
                              {
                                   current_leqInputForNoiseCalculation[0] += 5293;
                                   current_leqInputForNoiseCalculation[1] += 4094;
                                   current_leqInputForNoiseCalculation[2] += 2913;
                                   current_leqInputForNoiseCalculation[3] += 1795;
                              };
                              index = 4;
                              UnWeightSpectrumForOctaves(current_leqInputForNoiseCalculation, frequencyWeight, index, instrumentName);
                              break;
                    }

                    // Octave input is not regrouped, so the result has the same length as the
                    // input and holds the adjusted values.
                    leqInput = new short[leqInputForNoiseCalculation.Length];
                    for (int i = 0; i < leqInputForNoiseCalculation.Length; i++)
                    {
                         leqInput[i] = current_leqInputForNoiseCalculation[i];
                    }
               }
          }
     }
}
