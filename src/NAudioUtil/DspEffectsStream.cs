/*
 * Converts a 16-bit integer or 32-bit float source into IEEE float in the SoundConstants output
 * format, running each frame's left and right values through a chain of effects. Read pulls the
 * matching number of source frames into a reused buffer, decodes each to doubles with ReadSamples,
 * passes them through every effect in the order added, and encodes them with WriteSamples at the
 * caller's offset. Frames map one to one, so the sample rate is not changed, and Length and
 * Position scale source byte counts by the frame size ratio.
 */
using System;
using System.Collections.Generic;
using NAudio.Wave;
using System.Linq;

namespace Tordevex.Sounds.NAudioUtil
{
    public class DspEffectsStream : WaveStream
    {
        private readonly WaveFormat _outputFormat;
        private WaveStream _sourceStream;
        /// <summary>
        /// Kept between reads and reallocated only when a read needs more bytes than it holds.
        /// </summary>
        private byte[] _sourceBuffer;
        private readonly int _inputChannels;
        private readonly int _outputChannels;
        private readonly int _inputBytesPerSample;
        private readonly int _outputBytesPerSample;
        private bool _enabled = true;
        /// <summary>
        /// Starts empty, so an enabled stream with no effects only converts the format.
        /// </summary>
        private IDspEffect[] _effects = new IDspEffect[0];

        protected IDspEffect[] Effects
        {
            get { return _effects; }
        }

        public DspEffectsStream(WaveStream sourceStream)
        {
            _sourceStream = sourceStream;
            _inputChannels = sourceStream.WaveFormat.Channels;
            _inputBytesPerSample = sourceStream.WaveFormat.BitsPerSample / 8;
            _outputFormat = WaveFormat.CreateIeeeFloatWaveFormat(SoundConstants.DEFAULT_OUTPUT_SAMPLE_RATE, SoundConstants.DEFAULT_OUTPUT_CHANNELS);
            _outputBytesPerSample = _outputFormat.BitsPerSample / 8;
            _outputChannels = _outputFormat.Channels;
        }

        /// <summary>
        /// Replaces the array with a copy that has the effect appended, so effects run in the order
        /// they were added.
        /// </summary>
        public void AddEffect(IDspEffect effect)
        {
            var effects = new List<IDspEffect>(_effects) { effect };
            _effects = effects.ToArray();
        }

        public override bool HasData(int count)
        {
            return _sourceStream.HasData(count);
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public override long Length
        {
            get
            {
                // Integer ratios of channel and sample sizes, e.g. 16-bit stereo input gives
                // (2/2)*(4/2)=2, so 1000 source bytes report as 2000.
                return _sourceStream.Length * (_outputChannels / _inputChannels) * (_outputBytesPerSample / _inputBytesPerSample);
            }
        }

        public override long Position
        {
            get
            {
                return _sourceStream.Position * (_outputChannels / _inputChannels) * (_outputBytesPerSample / _inputBytesPerSample);
            }
            set
            {
                // Inverts the getter's scaling, so a position of 2000 seeks a 16-bit stereo source
                // to byte 1000.
                _sourceStream.Position = value / (_outputChannels / _inputChannels * (_outputBytesPerSample / _inputBytesPerSample));
            }
        }

        public override WaveFormat WaveFormat
        {
            get
            {
                return _outputFormat;
            }
        }

        /// <summary>
        /// Start is a byte index, divided by the sample size to get the element index; 16-bit
        /// values are divided by 32768 into -1 to just under 1. A mono source copies left into
        /// right, and a source with more than two channels contributes only its first two.
        /// </summary>
        private void ReadSamples(WaveBuffer waveBuffer, int start, out double left, out double right)
        {
            if (_inputBytesPerSample == 4)
            {
                left = waveBuffer.FloatBuffer[start / 4];
                if (_inputChannels > 1)
                {
                    right = waveBuffer.FloatBuffer[start / 4 + 1];
                }
                else
                {
                    right = left;
                }
            }
            else if (_inputBytesPerSample == 2)
            {
                left = waveBuffer.ShortBuffer[start / 2] / 32768.0;
                if (_inputChannels > 1)
                {
                    right = waveBuffer.ShortBuffer[start / 2 + 1] / 32768.0;
                }
                else
                {
                    right = left;
                }
            }
            else
            {
                throw new InvalidOperationException(String.Format("Unsupported bytes per sample: {0}", _inputBytesPerSample));
            }
        }

        /// <summary>
        /// Values are written without clamping, and the right value is dropped when output is mono.
        /// </summary>
        private void WriteSamples(WaveBuffer waveBuffer, int start, double left, double right)
        {
            if (_outputBytesPerSample == 4)
            {
                waveBuffer.FloatBuffer[start / 4] = (float)left;
                if (_outputChannels > 1)
                    waveBuffer.FloatBuffer[start / 4 + 1] = (float)right;
            }
            else if (_outputBytesPerSample == 2)
            {
                waveBuffer.ShortBuffer[start / 2] = (short)(left * 32768);
                if (_outputChannels > 1)
                {
                    waveBuffer.ShortBuffer[start / 2 + 1] = (short)(right * 32768);
                }
            }
        }

        public override int Read(byte[] array, int offset, int count)
        {
            if (Enabled)
            {
                // Each output frame takes one source frame, e.g. 16-bit stereo: 4 source bytes for
                // 8 output bytes.
                int inputFrameBytes = _inputBytesPerSample * _inputChannels;
                int outputFrameBytes = _outputBytesPerSample * _outputChannels;
                // Whole output frames only, e.g. count 8000 with 16-bit stereo input is 1000
                // frames, so 4000 source bytes are requested.
                int sourceCount = count / outputFrameBytes * inputFrameBytes;

                if (_sourceBuffer == null || _sourceBuffer.Length < sourceCount)
                {
                    _sourceBuffer = new byte[sourceCount];
                }

                int numBytesRead = _sourceStream.Read(_sourceBuffer, 0, sourceCount);
                // Zero or a negative count from the source is returned as is, with nothing
                // written.
                if (numBytesRead <= 0)
                {
                    return numBytesRead;
                }
                // A partial trailing frame in the bytes read is ignored.
                int numSamplesRead = numBytesRead / inputFrameBytes;
                var sourceWaveBuffer = new WaveBuffer(_sourceBuffer);
                var targetWaveBuffer = new WaveBuffer(array);

                for (int i = 0; i < numSamplesRead; i++)
                {
                    int startOfSourceByte = i * inputFrameBytes;
                    double inputLeft, inputRight;
                    ReadSamples(sourceWaveBuffer, startOfSourceByte, out inputLeft, out inputRight);
                    Process(ref inputLeft, ref inputRight);
                    int startOfTargetByte = i * outputFrameBytes;
                    // The offset is added here because each WaveBuffer wraps its array from index
                    // zero.
                    WriteSamples(targetWaveBuffer, offset + startOfTargetByte, inputLeft, inputRight);
                }
                // Can be less than count when the source returns fewer frames.
                return numSamplesRead * outputFrameBytes;
            }

            // Disabled: source bytes are copied unconverted and no effects run.
            return _sourceStream.Read(array, offset, count);
        }

        private void Process(ref double in1, ref double in2)
        {
            for (int i = 0; i < _effects.Length; i++)
                _effects[i].Process(ref in1, ref in2);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_sourceStream != null)
                {
                    _sourceStream.Dispose();
                    // Clearing the reference keeps a second Dispose from disposing the source
                    // again.
                    _sourceStream = null;
                }
            }
            base.Dispose(disposing);
        }

        public override int BlockAlign
        {
            // Eight bytes per frame for 32-bit float stereo output.
            get { return _outputFormat.BlockAlign; }
        }
    }
}
