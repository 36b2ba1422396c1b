using System;
using System.Collections.Generic;

namespace Footsies
{
    /// <summary>
    /// One player's results in the current battle. GameManager keeps one per player and clears
    /// them with Reset whenever a battle scene is loaded.
    /// </summary>
    public class BattleStat
    {
        /// <summary>
        /// Why a round was won. The values index winReasonCount, so they start at 0 and have no
        /// gaps.
        /// </summary>
        public enum WinReason
        {
            Confirm,
            /// <summary>Any other KO.</summary>
            Other,
        }

        public int roundWon;
        public int gameWon;
        public int cancelOnBlockCount;
        public int[] winReasonCount = new int[Enum.GetValues(typeof(WinReason)).Length];

        /// <summary>
        /// Hit-confirm frame of each round won by Confirm, in order. The drills also add player 1's
        /// failed hit-confirm, whiff-punish and parry reaction frames.
        /// </summary>
        public List<int> cancelFrameList = new List<int>();

        public void Reset()
        {
            roundWon = 0;
            gameWon = 0;
            cancelOnBlockCount = 0;
            Array.Clear(winReasonCount, 0, winReasonCount.Length);
            cancelFrameList.Clear();
        }
    }
}
