/*
 * Output format defaults used to build the effects stream's float format.
 */
namespace Tordevex.Sounds
{
    public static class SoundConstants
    {
        public const int DEFAULT_OUTPUT_SAMPLE_RATE = 48000;
        public const int DEFAULT_OUTPUT_CHANNELS = 2;
    }
}
