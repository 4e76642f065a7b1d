/*
 * A WaveChannel32 with volume and pan set at construction, whose Read returns fewer bytes at the
 * end of the source instead of padding with silence.
 */
using NAudio.Wave;

namespace Tordevex.Sounds.NAudioUtil
{
    public class VolumePanStream : WaveChannel32
    {
        public VolumePanStream(WaveStream sourceStream, float volume, float pan)
            : base(sourceStream, volume, pan)
        {
            PadWithZeroes = false;
        }
    }
}
