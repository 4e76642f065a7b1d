/*
 * Names what is being played: nothing, a pattern, or a song.
 */
namespace Tordevex.Sounds
{
    public enum PlayMode
    {
        None,
        Pattern,
        Song
    }
}
