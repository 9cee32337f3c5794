/*
 * Holds the metadata of a "bkdk" chunk in a WAV file: a version, a creation time, record
 * equipment, a comment and one settings block per channel. ReadChunk finds the chunk among the
 * WaveFileReader's extra chunks, decodes it as UTF-8 and splits it on NUL characters into
 * positional fields. It then walks those fields with a single running index in a fixed order:
 * version and time first, then one block per channel, then equipment and comment.
 * ChunkBkdkChannelRead advances that shared index by ref, and the parsed version decides how many
 * fields each channel block uses.
 */
namespace DORRIBEX.Shared.Core.Models
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;

    using NAudio.Wave;

    public class BkdkDescriptor : IBkdkDescriptor
    {
        /// <summary>
        /// Default for descriptors built in code; ReadChunk replaces it with the version text found
        /// in the chunk.
        /// </summary>
        private string bkVersion = "2.1";
        private DateTime createTime;
        private string recordEquipment;
        private string comment;
        private List<BkdkChannelData> bkdkChannelData = new List<BkdkChannelData>();

        public BkdkDescriptor()
        {
        }

        public List<BkdkChannelData> ChannelData
        {
            get
            {
                return this.bkdkChannelData;
            }

            set
            {
                this.bkdkChannelData = value;
            }
        }

        public string BkVersion
        {
            get
            {
                return this.bkVersion;
            }

            set
            {
                this.bkVersion = value;
            }
        }

        public DateTime CreateTime
        {
            get
            {
                return this.createTime;
            }

            set
            {
                this.createTime = value;
            }
        }

        public string RecordEquipment
        {
            get
            {
                return this.recordEquipment;
            }

            set
            {
                this.recordEquipment = value;
            }
        }

        public string Comment
        {
            get
            {
                return this.comment;
            }

            set
            {
                this.comment = value;
            }
        }

        /// <summary>
        /// Settings for one channel, mostly kept as the raw field text. Only the calibration and
        /// normalisation factors are parsed to numbers.
        /// </summary>
        public class BkdkChannelData
        {
            private string transducer;
            private string transducerSens;
            private string condAmp;
            private string condAmpGain;
            private string dat;
            private string datGain;
            private string correction;
            private double calibrationFactor;
            /// <summary>
            /// Stays 0.0 when the chunk version is 0.901 or lower, or when the field does not
            /// parse.
            /// </summary>
            private double normalisationFactor = 0.0;
            private string maxLevel;
            /// <summary>
            /// Kept when the chunk version is 2.099 or lower, because older layouts have no mode
            /// field.
            /// </summary>
            private string mode = "SQ0";
            /// <summary>
            /// ReadChunk numbers channels from 1, passing j + 1.
            /// </summary>
            private int channel;

            public BkdkChannelData(int channel)
            {
                this.channel = channel;
            }

            public string Transducer
            {
                get
                {
                    return this.transducer;
                }

                set
                {
                    this.transducer = value;
                }
            }

            public string TransducerSens
            {
                get
                {
                    return this.transducerSens;
                }

                set
                {
                    this.transducerSens = value;
                }
            }

            public string CondAmp
            {
                get
                {
                    return this.condAmp;
                }

                set
                {
                    this.condAmp = value;
                }
            }

            public string CondAmpGain
            {
                get
                {
                    return this.condAmpGain;
                }

                set
                {
                    this.condAmpGain = value;
                }
            }

            public string Dat
            {
                get
                {
                    return this.dat;
                }

                set
                {
                    this.dat = value;
                }
            }

            public string DatGain
            {
                get
                {
                    return this.datGain;
                }

                set
                {
                    this.datGain = value;
                }
            }

            public string Correction
            {
                get
                {
                    return this.correction;
                }

                set
                {
                    this.correction = value;
                }
            }

            public double CalibrationFactor
            {
                get
                {
                    return this.calibrationFactor;
                }

                set
                {
                    this.calibrationFactor = value;
                }
            }

            public double NormalisationFactor
            {
                get
                {
                    return this.normalisationFactor;
                }

                set
                {
                    this.normalisationFactor = value;
                }
            }

            public string MaxLevel
            {
                get
                {
                    return this.maxLevel;
                }

                set
                {
                    this.maxLevel = value;
                }
            }

            public string Mode
            {
                get
                {
                    return this.mode;
                }

                set
                {
                    this.mode = value;
                }
            }

            public int Channel
            {
                get
                {
                    return this.channel;
                }

                set
                {
                    this.channel = value;
                }
            }
        }

        /// <summary>
        /// Returns null when the file has no "bkdk" chunk. Fields are taken by position, so the
        /// chunk must hold at least as many fields as numbersOfChannels and the version imply;
        /// otherwise array indexing throws IndexOutOfRangeException.
        /// </summary>
        public static IBkdkDescriptor ReadChunk(WaveFileReader wavReader, int numbersOfChannels)
        {
            var chunks = wavReader.ExtraChunks;
            if (!chunks.Any(x => x.IdentifierAsString == "bkdk"))
            {
                return null;
            }

            var chunk = chunks.FirstOrDefault(x => x.IdentifierAsString == "bkdk");

            if (chunk == null)
            {
                return null;
            }

            var data = wavReader.GetChunkData(chunk);

            string chunkBkdkData = Encoding.UTF8.GetString(data);
            // Consecutive NULs produce empty strings. Those entries are kept, so every field stays
            // at its expected position.
            string[] chunkBkdkDataArray = chunkBkdkData.Split('\0');
            var bkdkData = new BkdkDescriptor();

            double chunkVersion = 0;
            int i = 0;
            string chunkVersionText = chunkBkdkDataArray[i++];

            string versionTextNumberFormat;
            string createTimeValue;
            // A first field of five characters or fewer is the version alone, and the time is in
            // the next field. A longer field packs both: a 22-character field gives a
            // five-character version and a 17-character time text.
            if (chunkVersionText.Length <= 5)
            {
                versionTextNumberFormat = chunkVersionText;
                createTimeValue = chunkBkdkDataArray[i++];
            }
            else
            {
                versionTextNumberFormat = chunkVersionText.Substring(0, 5);
                createTimeValue = chunkVersionText.Substring(5);
            }

            // Parsed with the invariant culture. If parsing fails, chunkVersion stays 0, so every
            // channel is read with the shortest layout.
            if (!string.IsNullOrWhiteSpace(versionTextNumberFormat) && double.TryParse(versionTextNumberFormat, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out var chunkVersionFromText))
            {
                chunkVersion = chunkVersionFromText;
            }

            // Stores the version text even when it did not parse as a number.
            bkdkData.BkVersion = versionTextNumberFormat;
            // Accepts a four- or two-digit year with no separator, commas or dots between the date
            // parts, followed by a colon-separated time. If none of these matches, CreateTime
            // keeps default(DateTime).
            var format = new[] { "yyyyMMdd HH\\:mm\\:ss", "yyMMdd HH\\:mm\\:ss", "yy\\,MM\\,dd HH\\:mm\\:ss", "yyyy\\,MM\\,dd HH\\:mm\\:ss", "yy\\.MM\\.dd HH\\:mm\\:ss", "yyyy\\.MM\\.dd HH\\:mm\\:ss" };
            if (!string.IsNullOrWhiteSpace(createTimeValue) && DateTime.TryParseExact(createTimeValue, format, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out var createDateTimeResult))
            {
                bkdkData.CreateTime = createDateTimeResult;
            }

            // Replaces any list already present, sized to the expected channel count.
            bkdkData.ChannelData = new List<BkdkChannelData>(numbersOfChannels);

            for (int j = 0; j < numbersOfChannels; j++)
            {
                // i is passed by ref, so each channel block starts right after the previous one
                // ends.
                bkdkData.ChannelData.Add(ChunkBkdkChannelRead(j + 1, ref i, chunkBkdkDataArray, chunkVersion));
            }

            // After the channel blocks come the equipment field and then the comment. The index is
            // not advanced past the comment.
            bkdkData.RecordEquipment = chunkBkdkDataArray[i++];
            bkdkData.Comment = chunkBkdkDataArray[i];
            return bkdkData;
        }

        /// <summary>
        /// Each block has seven text fields, a calibration field and a max-level field, which makes
        /// nine. A version above 0.901 adds a normalisation field, and a version above 2.099 adds a
        /// mode field. So version 2.1 reads 11 fields, 1.0 reads 10 and 0.9 reads 9.
        /// </summary>
        private static BkdkChannelData ChunkBkdkChannelRead(
            int channel,
            ref int index,
            string[] bkdkChunkDataArray,
            double version)
        {
            BkdkChannelData bkdkChannelData = new BkdkChannelData(channel);
            bkdkChannelData.Transducer = bkdkChunkDataArray[index++];
            bkdkChannelData.TransducerSens = bkdkChunkDataArray[index++];
            bkdkChannelData.CondAmp = bkdkChunkDataArray[index++];
            bkdkChannelData.CondAmpGain = bkdkChunkDataArray[index++];
            bkdkChannelData.Dat = bkdkChunkDataArray[index++];
            bkdkChannelData.DatGain = bkdkChunkDataArray[index++];
            bkdkChannelData.Correction = bkdkChunkDataArray[index++];

            string calibrationText = bkdkChunkDataArray[index++];
            // An unparsable calibration text leaves CalibrationFactor at 0, but the field is still
            // consumed.
            if (double.TryParse(calibrationText, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out var calibrationValue))
            {
                bkdkChannelData.CalibrationFactor = calibrationValue;
            }

            if (version > 0.901)
            {
                // The index advances whether or not the text parses, which keeps later fields
                // aligned.
                string normalisationText = bkdkChunkDataArray[index++];
                if (double.TryParse(normalisationText, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out var normalisationValue))
                {
                    bkdkChannelData.NormalisationFactor = normalisationValue;
                }
            }

            bkdkChannelData.MaxLevel = bkdkChunkDataArray[index++];

            if (version > 2.099)
            {
                bkdkChannelData.Mode = bkdkChunkDataArray[index++];
            }

            return bkdkChannelData;
        }
    }
}
