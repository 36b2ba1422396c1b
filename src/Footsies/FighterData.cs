using System;
using System.Collections.Generic;
using UnityEngine;

namespace Footsies
{
    /// <summary>
    /// One fighter's data asset: its actions, the sprites of its motions and its attacks, each
    /// held in its own container asset. setupDictionary builds the lookups by ID from the
    /// containers; it is called from both GameManager.Awake and BattleCore.Awake, so calling it
    /// again simply rebuilds them.
    /// </summary>
    [CreateAssetMenu]
    public class FighterData : ScriptableObject
    {
        public ActionDataContainer actionDataContainer;
        public MotionDataContainer motionDataContainer;
        public AttackDataContainer attackDataContainer;

        /// <summary>
        /// Fighter-level boxes for HurtboxData/PushboxData entries with useBaseRect, in fixed point
        /// (1 unit = 10000) relative to the fighter's position, authored facing right.
        /// </summary>
        public RectInt baseHurtbox;
        public RectInt basePushbox;
        public int startVitalHealth = 1;
        public int startGuardHealth = 3;

        /// <summary>
        /// The data the battle uses for both fighters: the first one set up, unless assigned.
        /// A GameState made without data reads this.
        /// </summary>
        public static FighterData current { get; set; }

        /// <summary>
        /// Keyed by ActionData.actionID. Action IDs are sparse (0, 1, 2, 10, 100, 500, ...).
        /// </summary>
        public Dictionary<int, ActionData> actions { get; private set; } = new Dictionary<int, ActionData>();

        /// <summary>
        /// Keyed by MotionData.motionID, the ID that MotionFrameData refers to.
        /// </summary>
        public Dictionary<int, MotionData> motionData { get; private set; } = new Dictionary<int, MotionData>();

        /// <summary>
        /// Keyed by AttackData.attackID, the ID that HitboxData refers to.
        /// </summary>
        public Dictionary<int, AttackData> attackData { get; private set; } = new Dictionary<int, AttackData>();

        /// <summary>
        /// A missing container leaves its lookup empty. A later entry with an ID already seen
        /// replaces the earlier one.
        /// </summary>
        public void setupDictionary()
        {
            if (current == null)
            {
                current = this;
            }

            actions.Clear();
            if (actionDataContainer != null && actionDataContainer.actions != null)
            {
                foreach (ActionData action in actionDataContainer.actions)
                {
                    actions[action.actionID] = action;
                }
            }

            motionData.Clear();
            if (motionDataContainer != null && motionDataContainer.motionDataList != null)
            {
                foreach (MotionData motion in motionDataContainer.motionDataList)
                {
                    motionData[motion.motionID] = motion;
                }
            }

            attackData.Clear();
            if (attackDataContainer != null && attackDataContainer.attackDataList != null)
            {
                foreach (AttackData attack in attackDataContainer.attackDataList)
                {
                    attackData[attack.attackID] = attack;
                }
            }
        }
    }

    /// <summary>
    /// One action of a fighter. It plays frames 0 to frameCount - 1 and, when it loops, continues
    /// from loopFromFrame. Each frame data entry applies to the frames in its startEndFrame, both
    /// ends included.
    /// </summary>
    [Serializable]
    public class ActionData
    {
        public int actionID;
        public int frameCount;
        public int loopFromFrame;
        /// <summary>Looping actions restart from loopFromFrame; others end and return to neutral.</summary>
        public bool isLoop;
        /// <summary>Any requested action may replace this one on any frame (idle and walks).</summary>
        public bool alwaysCancelable;

        public List<MotionFrameData> motions = new List<MotionFrameData>();
        public List<MovementData> movements = new List<MovementData>();
        public List<HitboxData> hitboxes = new List<HitboxData>();
        public List<HurtboxData> hurtboxes = new List<HurtboxData>();
        public List<PushboxData> pushboxes = new List<PushboxData>();
        public List<CancelData> cancels = new List<CancelData>();
        public List<StatusData> status = new List<StatusData>();

        /// <summary>
        /// The first motion whose frame range contains the frame, or null when none does.
        /// </summary>
        public MotionFrameData GetMotionData(int frame)
        {
            if (motions == null)
            {
                return null;
            }
            foreach (MotionFrameData motion in motions)
            {
                if (frame >= motion.startEndFrame.x && frame <= motion.startEndFrame.y)
                {
                    return motion;
                }
            }
            return null;
        }
    }
}
