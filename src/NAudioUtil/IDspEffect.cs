/*
 * One processing step that changes a left and right value in place.
 */
namespace Tordevex.Sounds.NAudioUtil
{
    public interface IDspEffect
    {
        void Process(ref double in1, ref double in2);
    }
}
