/*
 * Writes the first two channels of an interleaved wave stream to two mono WAV files.
 * SplitStereoTrackToMonoTracks reads the source one frame at a time from its current position. It
 * copies each frame's first sample to the left file and its second sample to the right file, and
 * drops any further channels.
 */
using System.Threading.Tasks;
using NAudio.Wave;

namespace Tordevex.Sounds
{
    public class StereoSplitter
    {
        private readonly WaveStream _soundObj;
        private readonly string _leftFilename;
        private readonly string _rightFilename;


        public StereoSplitter(WaveStream soundObj, string leftFilename, string rightFilename)
        {
            _soundObj = soundObj;
            _leftFilename = leftFilename;
            _rightFilename = rightFilename;
        }

        public void SplitStereoTrackToMonoTracks()
        {
            var channels = _soundObj.WaveFormat.Channels;

            // The mono format keeps the encoding, rate and bit depth and divides the per-frame
            // figures by the channel count. For example, 32-bit stereo at 44100 Hz goes from
            // 352800 bytes/s and block 8 to 176400 bytes/s and block 4.
            var newFormat = WaveFormat.CreateCustomFormat(_soundObj.WaveFormat.Encoding,
                                                          _soundObj.WaveFormat.SampleRate,
                                                          1,
                                                          _soundObj.WaveFormat.AverageBytesPerSecond/channels,
                                                          _soundObj.WaveFormat.BlockAlign/channels,
                                                          _soundObj.WaveFormat.BitsPerSample);

            using (var writerL = new WaveFileWriter(_leftFilename, newFormat))
            {
                using (var writerR = new WaveFileWriter(_rightFilename, newFormat))
                {
                    var bytesPerSample = _soundObj.WaveFormat.BitsPerSample/8;
                    var block = new byte[_soundObj.WaveFormat.BlockAlign];
                    while (true)
                    {
                        var read = _soundObj.Read(block, 0, block.Length);
                        if (read == 0)
                        {
                            break;
                        }


                        // A short final read writes only the samples it fully contains.
                        if (read >= bytesPerSample)
                        {
                            writerL.WriteData(block, 0, bytesPerSample);
                        }

                        if (read >= (bytesPerSample*2))
                        {
                            writerR.WriteData(block, bytesPerSample, bytesPerSample);
                        }
                    }

                    // Both files are finalised concurrently. The using blocks then dispose the
                    // already-closed writers.
                    Parallel.Invoke(writerL.Close, writerR.Close);
                }
            }
        }
    }
}
