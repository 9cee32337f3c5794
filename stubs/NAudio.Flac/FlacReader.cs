// Stand-in for the NAudio.Flac package (not served on the registry): FlacReader, a WaveStream over a
// FLAC file or stream. The decoding is done by the project's own FlacBox.FlacReader (part 013); this
// class turns its frames into interleaved little-endian PCM at the stream's own bit depth and seeks.
using FlacBox;
using NAudio.Wave;

namespace NAudio.Flac
{
    public class FlacReader : WaveStream
    {
        private readonly Stream _stream;
        private readonly bool _ownsStream;
        private readonly FlacBox.FlacReader _reader;
        private readonly FlacStreaminfo _info;
        private readonly WaveFormat _waveFormat;
        private readonly long _dataStart;
        private readonly int _bytesPerSample;
        private byte[] _block = Array.Empty<byte>();
        private int _blockOffset;
        private long _position;

        public FlacReader(string fileName) : this(File.OpenRead(fileName), true) { }

        /// <summary>The stream is left open when the reader is disposed.</summary>
        public FlacReader(Stream stream) : this(stream, false) { }

        private FlacReader(Stream stream, bool ownsStream)
        {
            _stream = stream;
            _ownsStream = ownsStream;
            _reader = new FlacBox.FlacReader(stream, true);
            // The "fLaC" marker, then the metadata blocks up to the one marked last.
            while (!(_reader.RecordType == FlacRecordType.MetadataBlock && _reader.IsLastMetadataBlock))
                if (!_reader.Read()) throw new InvalidDataException("FLAC stream ends before its first frame");
            _info = _reader.Streaminfo ?? throw new InvalidDataException("FLAC stream has no STREAMINFO block");
            _dataStart = stream.CanSeek ? stream.Position : 0;
            _bytesPerSample = (_info.BitsPerSample + 7) / 8;
            _waveFormat = new WaveFormat(_info.SampleRate, _bytesPerSample * 8, _info.ChannelsCount);
        }

        public override WaveFormat WaveFormat => _waveFormat;

        /// <summary>Bytes of PCM in the whole stream, from the sample count in STREAMINFO.</summary>
        public override long Length => _info.TotalSampleCount * _waveFormat.BlockAlign;

        public override long Position
        {
            get => _position;
            set => Seek(value / _waveFormat.BlockAlign);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int done = 0;
            while (done < count)
            {
                if (_blockOffset >= _block.Length && DecodeFrame() < 0) break;
                int n = Math.Min(count - done, _block.Length - _blockOffset);
                Buffer.BlockCopy(_block, _blockOffset, buffer, offset + done, n);
                _blockOffset += n;
                done += n;
            }
            _position += done;
            return done;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _ownsStream) _stream.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>Decodes the next frame into _block; returns its first sample, or -1 at the end of the stream.</summary>
        private long DecodeFrame()
        {
            var channels = new int[_info.ChannelsCount][];
            int ch = 0;
            while (_reader.Read())
            {
                if (_reader.RecordType == FlacRecordType.Frame) ch = 0;
                else if (_reader.RecordType == FlacRecordType.Subframe) channels[ch++] = _reader.ReadSubframeValues();
                else if (_reader.RecordType == FlacRecordType.FrameFooter && ch == channels.Length)
                {
                    Interleave(channels, _reader.BlockSize);
                    // Fixed block size: the header codes the frame number; variable: the first sample.
                    return _info.MinBlockSize == _info.MaxBlockSize ? _reader.FrameNumber * _info.MaxBlockSize : _reader.FrameNumber;
                }
            }
            _block = Array.Empty<byte>();
            _blockOffset = 0;
            return -1;
        }

        private void Interleave(int[][] c, int n)
        {
            switch (_reader.ChannelAssignmentType)
            {
                case SoundChannelAssignmentType.LeftSide:  // left, side = left - right
                    for (int i = 0; i < n; i++) c[1][i] = c[0][i] - c[1][i];
                    break;
                case SoundChannelAssignmentType.RightSide: // side, right
                    for (int i = 0; i < n; i++) c[0][i] += c[1][i];
                    break;
                case SoundChannelAssignmentType.MidSide:   // mid = (left + right) >> 1, side
                    for (int i = 0; i < n; i++)
                    {
                        int mid = (c[0][i] << 1) | (c[1][i] & 1), side = c[1][i];
                        c[0][i] = (mid + side) >> 1;
                        c[1][i] = (mid - side) >> 1;
                    }
                    break;
            }
            _block = new byte[n * c.Length * _bytesPerSample];
            int k = 0;
            for (int i = 0; i < n; i++)
                foreach (var channel in c)
                {
                    int v = _bytesPerSample == 1 ? channel[i] + 128 : channel[i]; // 8-bit PCM is unsigned
                    for (int b = 0; b < _bytesPerSample; b++) _block[k++] = (byte)(v >> (8 * b));
                }
            _blockOffset = 0;
        }

        /// <summary>
        /// Jumps to a byte guess from the sample's share of the stream, steps back (doubling the step)
        /// while the frame found there starts after the sample, then decodes forward to its frame.
        /// </summary>
        private void Seek(long sample)
        {
            long total = _info.TotalSampleCount, dataLength = _stream.Length - _dataStart;
            long guess = total > 0 ? (long)((double)dataLength * sample / total) : 0;
            long step = Math.Max(_info.MaxFrameSize, 4096);
            long first;
            while (true)
            {
                first = DecodeFrameFrom(_dataStart + guess);
                if (guess == 0 || (first >= 0 && first <= sample)) break;
                guess = Math.Max(0, guess - step);
                step *= 2;
            }
            int frames = _block.Length / _waveFormat.BlockAlign;
            while (first >= 0 && first + frames <= sample)
            {
                first = DecodeFrame();
                frames = _block.Length / _waveFormat.BlockAlign;
            }
            _blockOffset = first < 0 ? 0 : (int)(sample - first) * _waveFormat.BlockAlign;
            _position = sample * _waveFormat.BlockAlign;
        }

        /// <summary>Decodes the first whole, valid frame at or after byte pos; returns its first sample or -1.</summary>
        private long DecodeFrameFrom(long pos)
        {
            for (long p = pos; p < _stream.Length - 1; p++)
            {
                _stream.Position = p;
                if (_stream.ReadByte() != 0xFF || (_stream.ReadByte() & 0xFE) != 0xF8) continue;
                _stream.Position = p;
                try
                {
                    return DecodeFrame();
                }
                catch (Exception e) when (e is InvalidDataException || e is EndOfStreamException || e is IndexOutOfRangeException)
                {
                    // Not a frame: the sync pattern occurred inside frame data.
                }
            }
            _block = Array.Empty<byte>();
            _blockOffset = 0;
            return -1;
        }
    }
}
