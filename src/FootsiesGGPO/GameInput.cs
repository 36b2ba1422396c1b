/*
 * Holds one frame's packed input value tagged with its frame number, with value comparison and
 * field-by-field copying.
 */
namespace FootsiesGGPO
{
    public struct GameInput
    {
        public const int NullFrame = -1;
        public const int GAMEINPUT_MAX_PLAYERS = 2;

        public int frame;
        public ulong input;

        public GameInput(int p_frame, ulong p_input)
        {
            frame = p_frame;
            input = p_input;
        }
        /// <summary>
        /// With bitsonly true, only the input bits are compared and the frame numbers are ignored.
        /// </summary>
        public bool Equal(GameInput other, bool bitsonly)
        {
            return ((bitsonly || this.frame == other.frame)) &&
                ((this.input.Equals(other.input)));
        }
        public void CopyFrom(GameInput from)
        {
            frame = from.frame;
            input = from.input;
        }
    }
}
