using System;
using System.IO;
using NAudio.Wave;

namespace Tordevex.Sounds {
	public sealed class PlacementMixer : RawSourceWaveStream {
		private readonly MemoryStream _sourceStream;
		private int _bufferSize;
		private byte[] _inputBuffer;
		private byte[] _mixingBuffer;
		private byte[] _emptyBuffer;
		private WaveFormat _waveFormat;

		public PlacementMixer(WaveFormat waveFormat) : this(new MemoryStream(), waveFormat) {}

		public PlacementMixer(MemoryStream sourceStream, WaveFormat waveFormat) : base(sourceStream, waveFormat) {
			_sourceStream = sourceStream;
			Initialize(waveFormat);
		}

		private void Initialize(WaveFormat waveFormat) {
			_waveFormat = waveFormat;
			// Holds a quarter second of audio at 32-bit float stereo, e.g. 44100 samples per second
			// give 88200 bytes.
			_bufferSize = _waveFormat.SampleRate*2;
			_inputBuffer = new byte[_bufferSize];
			_mixingBuffer = new byte[_bufferSize];
			_emptyBuffer = new byte[_bufferSize];
		}

		protected override void Dispose(bool disposing) {
			base.Dispose(disposing);
			if (disposing) {
				// The source stream is disposed only when disposing managed resources.
				using (_sourceStream) { }
			}
		}

		/// <summary>
		/// Cuts the silent tail that the Position setter pads with: the stream ends after its last
		/// non-silent frame.
		/// </summary>
		public void Trim() {
			var buffer = _sourceStream.GetBuffer();
			var length = _sourceStream.Length;
			while (length > 0 && buffer[length - 1] == 0) {
				length--;
			}
			_sourceStream.SetLength((length + BlockAlign - 1)/BlockAlign*BlockAlign);
		}

		public override WaveFormat WaveFormat {
			get { return _waveFormat; }
		}

		public override int Read(byte[] buffer, int offset, int count) {
			return base.Read(buffer, offset, count);
		}

		public override TimeSpan CurrentTime {
			get { return base.CurrentTime; }
			set {
				base.CurrentTime = value;
				// make sure that it rounds position down so that it ends on a whole sample
				if (Position%BlockAlign != 0) {
					base.Position -= Position%BlockAlign;
				}
			}
		}

		/// <summary>
		/// Mixes the input clip into the existing buffer at the given time by reading back the
		/// current bytes, adding, and writing over them.
		/// </summary>
		public void AddPlacement(WaveStream inputStream, TimeSpan time) {
			if (inputStream.Length%4 != 0) {
				Console.WriteLine("Bad number of input bytes read");
			}
			CurrentTime = time;
			Array.Clear(_mixingBuffer, 0, _bufferSize);
			Array.Clear(_inputBuffer, 0, _bufferSize);
			int inputBytes = inputStream.Read(_inputBuffer, 0, _bufferSize);
			if (inputBytes != _bufferSize) {
				Console.WriteLine("didn't read full buffer");
			}
			while (inputBytes > 0) {
				// The position is saved and restored so the write lands on the same bytes that
				// were read.
				var sourceOutPosition = _sourceStream.Position;
				int outBytes = _sourceStream.Read(_mixingBuffer, 0, inputBytes); // is this causing me to read part of a sample?
				_sourceStream.Position = sourceOutPosition;
				if (outBytes != inputBytes) {
					Console.WriteLine("didn't read same number of source bytes");
				}
				// Treats both buffers as 32-bit floats; a trailing 1 to 3 bytes are not summed.
				Sum32BitAudio(_mixingBuffer, 0, _inputBuffer, inputBytes);
				if (inputBytes%4 != 0) {
					Console.WriteLine("Bad number of input bytes read");
				}
				_sourceStream.Write(_mixingBuffer, 0, inputBytes);
				if (_sourceStream.Length%4 != 0) {
					Console.WriteLine("Bad number of input bytes read");
				}
				// if more bytes available from input source, read them
				if (inputStream.Position < inputStream.Length) {
					Array.Clear(_mixingBuffer, 0, _bufferSize);
					Array.Clear(_inputBuffer, 0, _bufferSize);
					inputBytes = inputStream.Read(_inputBuffer, 0, _bufferSize);
				}
				else {
					inputBytes = 0;
				}
			}
		}

		private static unsafe void Sum32BitAudio(byte[] destBuffer, int offset, byte[] sourceBuffer, int bytesRead) {
			fixed (byte* pd = &destBuffer[offset], ps = &sourceBuffer[0]) {
				var pfDest = (float*) pd;
				var pfSource = (float*) ps;
				int samples = bytesRead/4;
				for (int n = 0; n < samples; n++) {
					pfDest[n] += pfSource[n];
				}
			}
		}

		public override long Position {
			get { return base.Position; }
			set {
				// Seeking past the end pads the stream with silence in whole buffer blocks, so
				// Length may overshoot the requested value.
				if (value > Length) {
					// hack workaround for lazy mixdown writing past length
					_sourceStream.Seek(0, SeekOrigin.End);
					while (Length < value) {
						_sourceStream.Write(_emptyBuffer, 0, _bufferSize);
					}
				}
				base.Position = value;
			}
		}

		/// <summary>
		/// Direct writes are ignored; audio enters only through AddPlacement.
		/// </summary>
		public override void Write(byte[] buffer, int offset, int count) {
		}
	}
}
