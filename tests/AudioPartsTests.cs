/*
 * Tests three audio pieces on in-memory streams built from arrays of frames: an effect stream that
 * turns any input into stereo float while applying volume and pan, a mixer that sums streams
 * placed at given times, and a splitter that writes each channel of a stereo stream to its own
 * mono WAV file. The helpers encode frames as 16-bit or float bytes and read a stream back as
 * floats in fixed-size chunks, so each test compares decoded sample values with a small tolerance
 * or exactly.
 */
using System;
using System.IO;
using System.Linq;
using NAudio.Wave;
using Tordevex.Sounds.NAudioUtil;
using Xunit;

namespace Tordevex.Sounds.Tests
{
    public class AudioPartsTests
    {
        private static readonly WaveFormat FloatStereo = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

        /// <summary>
        /// A stream of the given frames, each frame's samples in order.
        /// </summary>
        private static WaveStream Stream(WaveFormat format, float[][] frames)
        {
            // 16-bit samples are scaled by 32768 and cut toward zero, so 0.999 becomes 32735 and
            // reads back within 1/32768, inside the 0.0001 tolerance; the values used stay in -1
            // to 1, and float formats write the value itself.
            var bytes = new MemoryStream();
            using (var writer = new BinaryWriter(bytes, System.Text.Encoding.UTF8, true))
                foreach (var sample in frames.SelectMany(frame => frame))
                    if (format.BitsPerSample == 16)
                        writer.Write((short) (sample * 32768));
                    else
                        writer.Write(sample);
            // Rewound so the wave stream reads from the first frame.
            bytes.Position = 0;
            return new RawSourceWaveStream(bytes, format);
        }

        private static float[][] Constant(int frames, params float[] frame)
        {
            // Every frame is the same array instance, which the tests only read.
            return Enumerable.Repeat(frame, frames).ToArray();
        }

        private static float[] ReadFloats(WaveStream stream)
        {
            var bytes = new MemoryStream();
            // 3000 bytes hold 750 floats, or 375 stereo float frames, so long streams take many
            // reads and the mixer's reads cross placement edges.
            var buffer = new byte[3000];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                bytes.Write(buffer, 0, read);
            // The float view shares the byte array, so Take keeps it to the 4-byte samples
            // actually read.
            return new WaveBuffer(bytes.ToArray()).FloatBuffer.Take((int) bytes.Length / 4).ToArray();
        }

        /// <summary>
        /// Runs for 16-bit and float input, mono and stereo; for mono, frame[0] and frame.Last()
        /// are the same sample, so it is expected on both output sides.
        /// </summary>
        [Theory]
        [InlineData(16, 1)]
        [InlineData(16, 2)]
        [InlineData(32, 1)]
        [InlineData(32, 2)]
        public void AnEffectStreamTurnsInputIntoStereoFloatFrameForFrame(int bits, int channels)
        {
            // Frame i holds i/1000 on the left and -i/1000 on the right.
            var frames = Enumerable.Range(0, 1000).Select(i => new[] {i / 1000f, -i / 1000f}.Take(channels).ToArray()).ToArray();
            var format = bits == 16 ? new WaveFormat(48000, 16, channels) : WaveFormat.CreateIeeeFloatWaveFormat(48000, channels);
            // With its defaults, volume 1 and pan 0, the effect leaves the sound as it is.
            Assert.Equal(frames.SelectMany(frame => new[] {frame[0], frame.Last()}), ReadFloats(new DspEffectStream<VolumePanDspEffect>(Stream(format, frames))),
                         (expected, actual) => Math.Abs(expected - actual) < 0.0001f);
            // A fresh stream, since the first one was read to its end.
            var stream = new DspEffectStream<VolumePanDspEffect>(Stream(format, frames));
            stream.Effect.Volume = 1;
            stream.Effect.Pan = -0.5f;

            var output = ReadFloats(stream);

            Assert.Equal(FloatStereo, stream.WaveFormat);
            // Length counts output bytes, 1000 frames x 2 channels x 4 bytes, whatever the input,
            // so a mono 16-bit input of 2000 bytes still reports 8000.
            Assert.Equal(1000 * 8, stream.Length);
            Assert.Equal(2000, output.Length);
            for (var i = 0; i < 1000; i++)
            {
                Assert.Equal(frames[i][0], output[2 * i], 0.0001f);
                // Panned left: the right side is turned down to (1 - 0.5) / 2.
                Assert.Equal(frames[i].Last() * 0.25f, output[2 * i + 1], 0.0001f);
            }

            // A read into the middle of a larger buffer fills only the bytes asked for.
            var buffer = new byte[32];
            // 16 bytes are two stereo float frames written from byte 8, that is floats 2 to 5:
            // frame 0 gives 0 and 0, frame 1 gives 0.001 and its right value, and floats 0, 1, 6
            // and 7 stay 0.
            Assert.Equal(16, new DspEffectStream<VolumePanDspEffect>(Stream(format, frames)).Read(buffer, 8, 16));
            Assert.Equal(new[] {0, 0, 0, 0, 0.001f, frames[1].Last(), 0, 0}, new WaveBuffer(buffer).FloatBuffer.Take(8),
                         (expected, actual) => Math.Abs(expected - actual) < 0.0001f);

            // At half volume, a full pan turns the far side off instead of inverting it.
            var effect = new VolumePanDspEffect {Volume = 0.5f, Pan = 1};
            double left = 1, right = 1;
            // Process changes one left and right pair of doubles in place.
            effect.Process(ref left, ref right);
            Assert.Equal((0.0, 0.5), (left, right));
        }

        [Fact]
        public void PlacementsAreSummedAtTheirTimesAndTheSilentTailIsTrimmed()
        {
            var mixer = new PlacementMixer(FloatStereo);

            // At 48000 frames a second, 10 ms is frame 480 and 1 s is frame 48000: frames 480 to
            // 579 hold the sum 0.75 and 0.625, frame 1000 is past both early placements and
            // silent, and the last 10 frames are 0.1.
            mixer.AddPlacement(Stream(FloatStereo, Constant(1000, 0.25f, 0.125f)), TimeSpan.Zero);
            mixer.AddPlacement(Stream(FloatStereo, Constant(100, 0.5f, 0.5f)), TimeSpan.FromMilliseconds(10));
            mixer.AddPlacement(Stream(FloatStereo, Constant(10, 0.1f, 0.1f)), TimeSpan.FromSeconds(1));
            // After Trim the length ends with the last placement, 48010 frames, and Position goes
            // back to 0 so the whole mix is read.
            mixer.Trim();
            mixer.Position = 0;

            var output = ReadFloats(mixer);
            Assert.Equal((48000 + 10) * 2, output.Length);
            Assert.Equal(new[] {0.25f, 0.125f}, output.Skip(479 * 2).Take(2));
            Assert.Equal(new[] {0.75f, 0.625f}, output.Skip(480 * 2).Take(2));
            Assert.Equal(new[] {0.25f, 0.125f, 0, 0}, output.Skip(999 * 2).Take(4));
            Assert.Equal(new[] {0, 0, 0.1f, 0.1f}, output.Skip(47999 * 2).Take(4));
        }

        [Fact]
        public void AStereoStreamIsSplitIntoTwoMonoFiles()
        {
            // A new temp folder for each run, so the output files never meet those of another run.
            var folder = Directory.CreateTempSubdirectory("tordevex-test").FullName;
            var left = Path.Combine(folder, "left.wav");
            var right = Path.Combine(folder, "right.wav");

            // 0.5 and -0.25 scale to exactly 16384 and -8192, so each mono file gives its channel
            // back with no tolerance.
            new StereoSplitter(Stream(new WaveFormat(48000, 16, 2), Constant(100, 0.5f, -0.25f)), left, right).SplitStereoTrackToMonoTracks();

            using (var reader = new WaveFileReader(left))
                Assert.Equal(new WaveFormat(48000, 16, 1), reader.WaveFormat);
            Assert.Equal(Enumerable.Repeat(0.5f, 100), TestProject.ReadSamples(left));
            Assert.Equal(Enumerable.Repeat(-0.25f, 100), TestProject.ReadSamples(right));
        }
    }
}
