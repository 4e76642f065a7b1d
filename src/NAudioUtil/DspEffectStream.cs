/*
 * Wraps a source in an effects stream that starts with a new T as its effect, exposed as Effect;
 * assigning Effect later does not replace the instance already in the chain.
 */
using NAudio.Wave;

namespace Tordevex.Sounds.NAudioUtil
{
    public class DspEffectStream<T> : DspEffectsStream
        where T : IDspEffect, new()
    {
        public T Effect { get; set; }

        public DspEffectStream(WaveStream sourceStream)
            : base(sourceStream)
        {
            Effect = new T();
            AddEffect(Effect);
        }
    }
}
