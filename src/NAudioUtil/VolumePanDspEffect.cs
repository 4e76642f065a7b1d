/*
 * Scales left and right values by gains recomputed whenever Volume or Pan is set, so Process only
 * does two multiplications per frame.
 */
namespace Tordevex.Sounds.NAudioUtil
{
    public class VolumePanDspEffect:IDspEffect
    {
        private float _volume = 1; // 1.0f = 0dB
        private float _pan;
        private float _leftVolume = 1; // the gains of the defaults, volume 1 and pan 0
        private float _rightVolume = 1;

        public float Volume
        {
            get { return _volume; }
            set
            {
                _volume = value;
                RecalculateParameters();
            }
        }

        public float Pan
        {
            get { return _pan; }
            set
            {
                _pan = value;
                RecalculateParameters();
            }
        }

        private void RecalculateParameters()
        {
            // At pan 0 both gains equal the volume; positive pan keeps the right at full volume
            // and cuts the left, e.g. volume 1 and pan 0.5 gives left 0.25 and right 1.
            _leftVolume = Pan <= 0.0f ? Volume : Volume * (1 - Pan) / 2.0f;
            _rightVolume = Pan >= 0.0f ? Volume : Volume * (1 + Pan) / 2.0f;
        }

        public void Process(ref double in1, ref double in2)
        {
            in1 = in1 * _leftVolume;
            in2 = in2 * _rightVolume;
        }
    }
}
