/*
 * Defines accent levels valued 0 to 1000 in steps of 250, with Rest as -1.
 */
namespace Tordevex.Sounds
{
    public enum Accent
    {
        Rest = -1,
        Normal = 500,
        Stronger = 750,
        Strongest = 1000,
        Lighter = 250,
        Lightest = 0,
    }
}
