/*
 * Holds training-mode settings as plain public fields: two shield counts, how player two is
 * controlled, the auto-block mode and the recovery action.
 */
using UnityEngine;

namespace Footsies
{
    /// <summary>
    /// training options setting object
    /// </summary>
    public class TrainingOptions
    {
        public enum P2ControlType
        {
            OFF,
            PLAYER,
            CPU,
            /// <summary>
            /// As the last member, its value equals the number of options before it, here 3.
            /// </summary>
            _MAX
        }
        public enum AutoBlockType
        {
            OFF,
            ON,
            PARRY,
            RANDOM,
            _MAX
        }
        public enum RecoveryActionType
        {
            NONE,
            KICK,
            KNEE,
            SPECIAL,
            UPPERCUT,
            FDASH,
            BDASH,
            SECRET,
            RANDOM,
            _MAX
        }

        /// <summary>
        /// Both shield counts start at 3.
        /// </summary>
        public int shieldNum = 3;
        public int shield2Num = 3;

        /// <summary>
        /// Unassigned enum fields default to their first member, so all three start as OFF or NONE.
        /// </summary>
        public P2ControlType p2Control;
        public AutoBlockType autoBlock;
        public RecoveryActionType recoveryAction;
    }
}
