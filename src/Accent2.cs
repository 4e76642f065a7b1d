/*
 * Defines the same six accent names as consecutive values, from Rest at 0 to Strongest at 5.
 */
namespace Tordevex.Sounds
{
    public enum Accent2
    {
        Rest = 0,
        Lightest = 1,
        Lighter = 2,
        Normal = 3,
        Stronger = 4,
        Strongest = 5,
    }
}
