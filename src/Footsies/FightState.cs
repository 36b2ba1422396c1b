using UnityEngine;

namespace Footsies
{
    /// <summary>
    /// What an AI sees on one frame, taken from the two fighters after the last game step. Fields
    /// without "Opponent" describe the AI's own fighter. Distances are in stage units (fixed point
    /// divided by GameState.FIXED_POINT_SCALE). Everything is computed from the fighters' state,
    /// so equal states give equal FightStates.
    /// </summary>
    public class FightState
    {
        /// <summary>An opponent this close to a stage edge counts as in the corner.</summary>
        public const float CORNER_DISTANCE = 1.0f;
        /// <summary>predictedDistanceX is where both fighters will be after this many more frames at their current velocity.</summary>
        public const int PREDICT_FRAMES = 5;

        public float distanceX;
        public float predictedDistanceX;

        public bool isOpponentDamage;
        public bool isOpponentBlocking;
        public bool isOpponentNoHealth;
        public bool isOpponentGuardBreak;
        public bool isOpponentNormalAttack;
        public bool isOpponentSpecialAttack;
        public bool isOpponentSpecialAttackPunishable;
        public bool isOpponentForwardDash;
        public bool isOpponentInCorner;
        public bool isOpponentDead;
        public bool isOpponentNNormalParryFrame;
        public bool isOpponentBNormalParryFrame;
        public bool isOpponentNSpecialParryFrame;
        public bool isOpponentBSpecialParryFrame;
        public bool isOpponentBufferSecretAttack;

        public bool isGuardBreak;
        public bool isKO;
        public bool isMoving;
        public bool isActionEnd;
        public bool isNSpecial;
        public bool isParryStand;
        public bool isParryCrouch;
        public bool isParrySpecial;
        public bool hasSecretAttack;

        public FightState() { }

        public FightState(Fighter self, Fighter opponent)
        {
            float scale = GameState.FIXED_POINT_SCALE;
            distanceX = Mathf.Abs(self.positionX - opponent.positionX) / scale;
            int predictedSelfX = self.positionX + self.velocityX * PREDICT_FRAMES;
            int predictedOpponentX = opponent.positionX + opponent.velocityX * PREDICT_FRAMES;
            predictedDistanceX = Mathf.Abs(predictedSelfX - predictedOpponentX) / scale;

            isOpponentDamage = opponent.isDamage;
            isOpponentBlocking = opponent.isGuard;
            isOpponentNoHealth = !opponent.isGuardHealthInfinite && opponent.guardHealth <= 0;
            isOpponentGuardBreak = opponent.isGuardBreak;
            isOpponentNormalAttack = opponent.isNormalAttack;
            isOpponentSpecialAttack = opponent.isSpecialAttack;
            isOpponentSpecialAttackPunishable = opponent.isSpecialAttack && opponent.isAttackRecovery;
            isOpponentForwardDash = opponent.currentActionID == Fighter.ACTION_DASH_FORWARD;
            float edge = GameState.STAGE_HALF_WIDTH / scale - CORNER_DISTANCE;
            isOpponentInCorner = Mathf.Abs(opponent.positionX / scale) >= edge;
            isOpponentDead = opponent.isDead;
            isOpponentBufferSecretAttack = IsBufferingSecretCommand(opponent);

            bool parry = IsParryTiming(opponent);
            isOpponentNNormalParryFrame = parry && opponent.currentActionID == Fighter.ACTION_N_ATTACK;
            isOpponentBNormalParryFrame = parry && opponent.currentActionID == Fighter.ACTION_B_ATTACK;
            isOpponentNSpecialParryFrame = parry && opponent.currentActionID == Fighter.ACTION_N_SPECIAL;
            isOpponentBSpecialParryFrame = parry && opponent.currentActionID == Fighter.ACTION_B_SPECIAL;

            isGuardBreak = self.isGuardBreak;
            isKO = self.isDead || opponent.isDead;
            isMoving = self.isMoving;
            isActionEnd = self.isActionEnd;
            isNSpecial = self.currentActionID == Fighter.ACTION_N_SPECIAL;
            isParryStand = self.currentActionID == Fighter.ACTION_PARRY_STAND;
            isParryCrouch = self.currentActionID == Fighter.ACTION_PARRY_CROUCH;
            isParrySpecial = self.currentActionID == Fighter.ACTION_PARRY_SPECIAL;
            hasSecretAttack = self.hasSecretAttack;
        }

        /// <summary>
        /// The presses in the fighter's input history end with the first steps of the secret
        /// command (Attack, Attack, Forward, Attack, Attack): A A F or A A F A.
        /// </summary>
        static bool IsBufferingSecretCommand(Fighter fighter)
        {
            string s = fighter.GetCommandPresses();
            return s.EndsWith("AAF") || s.EndsWith("AAFA");
        }

        /// <summary>
        /// The opponent's attack has not connected yet and its first hitbox starts within the parry
        /// window of a forward press sent now (the press takes effect on the next step).
        /// </summary>
        static bool IsParryTiming(Fighter opponent)
        {
            ActionData action = opponent.currentAction;
            if (!opponent.isAttack || opponent.isAttackContacted || action == null || action.hitboxes == null)
            {
                return false;
            }

            int first = int.MaxValue;
            foreach (HitboxData box in action.hitboxes)
            {
                if (!box.proximity && box.startEndFrame.x > opponent.currentActionFrame)
                {
                    first = Mathf.Min(first, box.startEndFrame.x);
                }
            }

            int framesToHit = first - opponent.currentActionFrame;
            return framesToHit >= 1 && framesToHit <= Fighter.PARRY_WINDOW_FRAME;
        }
    }
}
