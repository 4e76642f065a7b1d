using NAudio.Wave;

namespace Tordevex.Sounds.NAudioUtil
{
    /// <summary>
    /// NAudio's WaveBuffer: byte, float and short views of one buffer.
    /// </summary>
    public class WaveBuffer2 : WaveBuffer
    {
        public WaveBuffer2(byte[] bytes) : base(bytes) {}
    }
}
