/*
 * Holds one frame's packed input bits and intro flag; ShallowCopy copies both fields.
 */
namespace Footsies
{
    public class InputData
    {
        public ulong input = 0;
        public bool isIntro = false;

        public InputData ShallowCopy()
        {
            return (InputData)this.MemberwiseClone();
        }
    }
}
