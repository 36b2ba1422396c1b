using System.Collections.Generic;
using System.IO;
using Unity.Collections;
using UnityEngine;

namespace Footsies
{
    /// <summary>
    /// The whole battle simulation: two fighters and the round flow, stepped once per game frame
    /// by Update. Deterministic: integer fixed point only, no time, no randomness. ToBytes and
    /// FromBytes save and restore everything Update depends on, in a fixed little-endian layout,
    /// so equal states give equal bytes (and equal checksums) on both peers.
    /// Both fighters use FighterData.current (the first fighter data set up) unless a data asset
    /// is given to the constructor.
    /// </summary>
    public class GameState
    {
        public enum RoundState
        {
            Intro = 0,
            Fight = 1,
            KO = 2,
            End = 3,
            EndWait = 4,
            Result = 5,
        }

        #region Constants

        public const int FIXED_POINT_SCALE = 10000;
        /// <summary>The stage runs from -STAGE_HALF_WIDTH to +STAGE_HALF_WIDTH (10 units wide).</summary>
        public const int STAGE_HALF_WIDTH = 5 * FIXED_POINT_SCALE;
        public const int START_POSITION_X = 2 * FIXED_POINT_SCALE;
        public const uint MAX_ROUND_WON = 3;
        /// <summary>Intro is short enough for the tutorial demos, which press on frame 31.</summary>
        public const int INTRO_FRAME = 30;
        public const int KO_FRAME = 60;
        public const int END_FRAME = 60;
        public const int END_WAIT_FRAME = 30;

        #endregion

        private FighterData fighterData;

        public Fighter fighter1 { get; private set; } = new Fighter();
        public Fighter fighter2 { get; private set; } = new Fighter();
        public IEnumerable<Fighter> fighters { get { return new Fighter[] { fighter1, fighter2 }; } }

        public uint fighter1RoundWon { get; private set; }
        public uint fighter2RoundWon { get; private set; }
        public RoundState currentRoundState { get; private set; } = RoundState.Intro;
        /// <summary>Frames spent in the current round state.</summary>
        public int roundStateFrame { get; private set; }
        public int frameNumber { get; private set; }
        /// <summary>Round number within the match, from 1.</summary>
        public int roundNumber { get; private set; }

        /// <summary>Guard health each fighter starts a round with; -1 uses the fighter data (3). 4 or more is infinite.</summary>
        public int fighter1StartGuardHealth { get; set; } = -1;
        public int fighter2StartGuardHealth { get; set; } = -1;

        /// <summary>What the last connection of each fighter's attack did, and on which frame (for the view).</summary>
        public DamageResult fighter1LastAttackResult { get; private set; } = DamageResult.None;
        public DamageResult fighter2LastAttackResult { get; private set; } = DamageResult.None;
        public int fighter1LastAttackResultFrame { get; private set; } = -1;
        public int fighter2LastAttackResultFrame { get; private set; } = -1;
        /// <summary>Handed a fighter whose secret attack starts, once per frame like the stats. Not saved.</summary>
        public System.Action<Fighter> secretAttackHandler;

        /// <summary>Newest frame whose stats went to GameManager. Not saved: a rollback's resimulated frames send nothing twice.</summary>
        private int statFrameNumber;

        /// <summary>
        /// Handed each contact when its frame is first simulated (the stats' frame check: not again
        /// when a rollback resimulates it), before the reactions start: the fighter hit, the middle
        /// of the overlap of hitbox and hurtbox in units, and the result. Not saved.
        /// </summary>
        public System.Action<Fighter, Vector2, DamageResult> damageHandler;

        /// <summary>Trivial: it runs in a MonoBehaviour field initializer. The data is bound in InitRound.</summary>
        public GameState()
        {
        }

        public GameState(FighterData data)
        {
            fighterData = data;
        }

        public bool isMatchEnd { get { return fighter1RoundWon >= MAX_ROUND_WON || fighter2RoundWon >= MAX_ROUND_WON; } }

        public bool isKO { get { return currentRoundState == RoundState.KO || fighter1.isDead || fighter2.isDead; } }

        /// <summary>Full reset: round wins 0, frame 0, both fighters at their start positions, Intro.</summary>
        public void InitRound()
        {
            BindFighterData();
            fighter1RoundWon = 0;
            fighter2RoundWon = 0;
            frameNumber = 0;
            statFrameNumber = 0;
            roundNumber = 0;
            StartRound();
        }

        public void Update(ulong[] inputs, int disconnectFlags)
        {
            if (fighterData == null)
            {
                InitRound();
            }

            ApplyTrainingShields();
            frameNumber++;
            roundStateFrame++;
            UpdateRoundState();

            bool isIntro = currentRoundState == RoundState.Intro;
            bool canControl = currentRoundState == RoundState.Fight;
            ulong input1 = inputs != null && inputs.Length > 0 ? inputs[0] : 0;
            ulong input2 = inputs != null && inputs.Length > 1 ? inputs[1] : 0;

            fighter1.UpdateInput(input1, isIntro, canControl);
            fighter2.UpdateInput(input2, isIntro, canControl);
            bool isBlockedNormal1 = fighter1.isNormalAttack && fighter1.isAttackContacted && !fighter1.isAttackHit;
            bool isBlockedNormal2 = fighter2.isNormalAttack && fighter2.isAttackContacted && !fighter2.isAttackHit;
            fighter1.UpdateAction(canControl);
            fighter2.UpdateAction(canControl);
            fighter1.ApplyMovement();
            fighter2.ApplyMovement();
            UpdatePush();
            UpdateFacing();
            UpdateHits();

            bool isFight = currentRoundState == RoundState.Fight;
            fighter1.UpdateDeath(isFight);
            fighter2.UpdateDeath(isFight);
            bool isKOFrame = isFight && (fighter1.isDead || fighter2.isDead);
            if (isKOFrame)
            {
                if (!fighter1.isDead) fighter1RoundWon++;
                if (!fighter2.isDead) fighter2RoundWon++;
                SetRoundState(RoundState.KO);
            }

            // Stats: a cancel from a blocked normal into a special, and the round result with its
            // winner's hit-confirm frame. Sent once per frame (never again when a rollback
            // resimulates it); SendStatWinReason also keeps one result per round.
            GameManager gm = Singleton<GameManager>.Instance;
            if (gm != null && frameNumber > statFrameNumber)
            {
                statFrameNumber = frameNumber;
                // The secret attack's start goes to its handler the same way.
                foreach (Fighter fighter in fighters)
                {
                    if (fighter.isSecretAttackStart && secretAttackHandler != null) secretAttackHandler(fighter);
                }
                if (isBlockedNormal1 && fighter1.isSpecialAttack) gm.SendStatCancelOnBlock(true);
                if (isBlockedNormal2 && fighter2.isSpecialAttack) gm.SendStatCancelOnBlock(false);
                if (isKOFrame && fighter1.isDead != fighter2.isDead)
                {
                    Fighter winner = fighter1.isDead ? fighter2 : fighter1;
                    BattleStat.WinReason reason = winner.isSpecialAttack && winner.isHitConfirmAttackPressed ? BattleStat.WinReason.Confirm : BattleStat.WinReason.Other;
                    gm.SendStatWinReason(!fighter1.isDead, reason, winner.currentHitConfirmFrame, fighter1RoundWon, fighter2RoundWon);
                }
            }
        }

        /// <summary>The fighter's frames from its normal hit to its next attack press (0 if none).</summary>
        public int GetHitConfirmFrame(bool getP1)
        {
            return (getP1 ? fighter1 : fighter2).currentHitConfirmFrame;
        }

        #region Round flow

        private void BindFighterData()
        {
            if (fighterData == null)
            {
                fighterData = FighterData.current;
            }
            if (fighterData == null)
            {
                throw new System.InvalidOperationException("GameState: no FighterData. Load one (FighterDataLoader.LoadDefault) or pass it to the constructor.");
            }
            fighter1.SetFighterData(fighterData);
            fighter2.SetFighterData(fighterData);
        }

        /// <summary>Puts both fighters at their start positions with full health; keeps round wins.</summary>
        private void StartRound()
        {
            roundNumber++;
            fighter1.SetupRound(fighterData, -START_POSITION_X, true, GetStartGuardHealth(fighter1StartGuardHealth));
            fighter2.SetupRound(fighterData, START_POSITION_X, false, GetStartGuardHealth(fighter2StartGuardHealth));
            fighter1LastAttackResult = DamageResult.None;
            fighter2LastAttackResult = DamageResult.None;
            fighter1LastAttackResultFrame = -1;
            fighter2LastAttackResultFrame = -1;
            SetRoundState(RoundState.Intro);
        }

        /// <summary>
        /// Free training (offline, never resimulated): the shields set in the training options
        /// panel, for this round and the next ones.
        /// </summary>
        private void ApplyTrainingShields()
        {
            GameManager gm = Singleton<GameManager>.Instance;
            if (gm != null && gm.isVsFreeTraining)
            {
                fighter1StartGuardHealth = gm.trainingOptions.shieldNum;
                fighter2StartGuardHealth = gm.trainingOptions.shield2Num;
                fighter1.SetMaxGuardHealth(fighter1StartGuardHealth);
                fighter2.SetMaxGuardHealth(fighter2StartGuardHealth);
            }
        }

        private int GetStartGuardHealth(int setting)
        {
            return setting >= 0 ? setting : fighterData.startGuardHealth;
        }

        private void SetRoundState(RoundState state)
        {
            currentRoundState = state;
            roundStateFrame = 0;
        }

        /// <summary>
        /// Intro, Fight, KO and End follow each other by time (Fight ends by a death). After End the
        /// next round starts unless a side has won the match, which goes to EndWait and then to
        /// Result and stays there.
        /// </summary>
        private void UpdateRoundState()
        {
            switch (currentRoundState)
            {
                case RoundState.Intro:
                    if (roundStateFrame > INTRO_FRAME)
                    {
                        SetRoundState(RoundState.Fight);
                    }
                    break;
                case RoundState.KO:
                    if (roundStateFrame > KO_FRAME)
                    {
                        SetRoundState(RoundState.End);
                        fighter1.SetWinPose();
                        fighter2.SetWinPose();
                    }
                    break;
                case RoundState.End:
                    if (roundStateFrame > END_FRAME)
                    {
                        if (isMatchEnd)
                        {
                            SetRoundState(RoundState.EndWait);
                        }
                        else
                        {
                            StartRound();
                        }
                    }
                    break;
                case RoundState.EndWait:
                    if (roundStateFrame > END_WAIT_FRAME)
                    {
                        SetRoundState(RoundState.Result);
                    }
                    break;
            }
        }

        #endregion

        #region Physics and hits

        /// <summary>Separates overlapping pushboxes (the odd unit goes to the left fighter), then keeps both on the stage.</summary>
        private void UpdatePush()
        {
            RectInt box1 = fighter1.GetPushbox();
            RectInt box2 = fighter2.GetPushbox();
            bool leftIs1 = fighter1.positionX < fighter2.positionX
                || (fighter1.positionX == fighter2.positionX && fighter1.isFaceRight);
            Fighter left = leftIs1 ? fighter1 : fighter2;
            Fighter right = leftIs1 ? fighter2 : fighter1;
            RectInt leftBox = leftIs1 ? box1 : box2;
            RectInt rightBox = leftIs1 ? box2 : box1;

            int overlap = leftBox.xMax - rightBox.xMin;
            if (overlap > 0)
            {
                int half = overlap / 2;
                left.SetPositionX(left.positionX - (overlap - half));
                right.SetPositionX(right.positionX + half);
            }

            // Stage edges: a fighter pushed into a wall pushes the other away instead.
            int leftHalf = (leftBox.xMax - leftBox.xMin) / 2;
            int rightHalf = (rightBox.xMax - rightBox.xMin) / 2;
            int minX = -STAGE_HALF_WIDTH + leftHalf;
            int maxX = STAGE_HALF_WIDTH - rightHalf;
            if (left.positionX < minX)
            {
                int shift = minX - left.positionX;
                left.SetPositionX(minX);
                if (overlap > 0) right.SetPositionX(right.positionX + shift);
            }
            if (right.positionX > maxX)
            {
                int shift = right.positionX - maxX;
                right.SetPositionX(maxX);
                if (overlap > 0) left.SetPositionX(left.positionX - shift);
            }
            left.SetPositionX(Mathf.Clamp(left.positionX, minX, maxX));
            right.SetPositionX(Mathf.Clamp(right.positionX, minX, maxX));
        }

        /// <summary>Each fighter faces the other; fighters in an action that is not neutral keep their facing.</summary>
        private void UpdateFacing()
        {
            if (fighter1.positionX == fighter2.positionX)
            {
                return;
            }
            bool p1Left = fighter1.positionX < fighter2.positionX;
            if (fighter1.isNeutral) fighter1.SetFacing(p1Left);
            if (fighter2.isNeutral) fighter2.SetFacing(!p1Left);
        }

        /// <summary>Both fighters' hitboxes are tested against the state before either hit applies, so trades happen.</summary>
        private void UpdateHits()
        {
            HitboxData hit1, hit2;
            AttackData attack1, attack2;
            Vector2 contact1 = Vector2.zero, contact2 = Vector2.zero;
            bool isHit1 = fighter1.GetActiveHitbox(out hit1, out attack1) && Overlaps(fighter1.ToWorld(hit1.rectInt), fighter2, out contact1);
            bool isHit2 = fighter2.GetActiveHitbox(out hit2, out attack2) && Overlaps(fighter2.ToWorld(hit2.rectInt), fighter1, out contact2);
            bool isNewFrame = damageHandler != null && frameNumber > statFrameNumber;
            if (isHit1)
            {
                fighter1LastAttackResult = Resolve(fighter1, fighter2, attack1);
                fighter1LastAttackResultFrame = frameNumber;
                if (isNewFrame) damageHandler(fighter2, contact1, fighter1LastAttackResult);
            }
            if (isHit2)
            {
                fighter2LastAttackResult = Resolve(fighter2, fighter1, attack2);
                fighter2LastAttackResultFrame = frameNumber;
                if (isNewFrame) damageHandler(fighter1, contact2, fighter2LastAttackResult);
            }
        }

        private static DamageResult Resolve(Fighter attacker, Fighter defender, AttackData attack)
        {
            DamageResult result = defender.OnAttacked(attack);
            attacker.OnAttackContact(result == DamageResult.Damage || result == DamageResult.GuardBreak);
            if (result == DamageResult.Parry)
            {
                attacker.OnParried(attack);
            }
            return result;
        }

        private static bool Overlaps(RectInt hitbox, Fighter defender, out Vector2 contact)
        {
            contact = Vector2.zero;
            if (defender.isDead)
            {
                return false;
            }
            foreach (RectInt hurtbox in defender.GetHurtboxes())
            {
                if (hitbox.Overlaps(hurtbox))
                {
                    contact = new Vector2(Mathf.Max(hitbox.xMin, hurtbox.xMin) + Mathf.Min(hitbox.xMax, hurtbox.xMax),
                        Mathf.Max(hitbox.yMin, hurtbox.yMin) + Mathf.Min(hitbox.yMax, hurtbox.yMax)) / (2f * FIXED_POINT_SCALE);
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region Save / load

        public static byte[] ToBytes(GameState gs)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(stream))
            {
                w.Write(gs.frameNumber);
                w.Write((int)gs.currentRoundState);
                w.Write(gs.roundStateFrame);
                w.Write(gs.roundNumber);
                w.Write(gs.fighter1RoundWon);
                w.Write(gs.fighter2RoundWon);
                w.Write(gs.fighter1StartGuardHealth);
                w.Write(gs.fighter2StartGuardHealth);
                w.Write((int)gs.fighter1LastAttackResult);
                w.Write((int)gs.fighter2LastAttackResult);
                w.Write(gs.fighter1LastAttackResultFrame);
                w.Write(gs.fighter2LastAttackResultFrame);
                gs.fighter1.Write(w);
                gs.fighter2.Write(w);
                // Even length, for checksums that sum 16-bit words.
                if (stream.Length % 2 != 0)
                {
                    w.Write((byte)0);
                }
                w.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>Restores into the existing object (and its existing fighters).</summary>
        public static void FromBytes(GameState gs, byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            using (BinaryReader r = new BinaryReader(stream))
            {
                gs.frameNumber = r.ReadInt32();
                gs.currentRoundState = (RoundState)r.ReadInt32();
                gs.roundStateFrame = r.ReadInt32();
                gs.roundNumber = r.ReadInt32();
                gs.fighter1RoundWon = r.ReadUInt32();
                gs.fighter2RoundWon = r.ReadUInt32();
                gs.fighter1StartGuardHealth = r.ReadInt32();
                gs.fighter2StartGuardHealth = r.ReadInt32();
                gs.fighter1LastAttackResult = (DamageResult)r.ReadInt32();
                gs.fighter2LastAttackResult = (DamageResult)r.ReadInt32();
                gs.fighter1LastAttackResultFrame = r.ReadInt32();
                gs.fighter2LastAttackResultFrame = r.ReadInt32();
                gs.fighter1.Read(r);
                gs.fighter2.Read(r);
            }
            if (gs.fighterData == null)
            {
                gs.BindFighterData();
            }
            else
            {
                gs.fighter1.SetFighterData(gs.fighterData);
                gs.fighter2.SetFighterData(gs.fighterData);
            }
        }

        /// <summary>The caller owns the array and disposes it.</summary>
        public static NativeArray<byte> ToNativeBytes(GameState gs)
        {
            return new NativeArray<byte>(ToBytes(gs), Allocator.Persistent);
        }

        public static void FromBytes(GameState gs, NativeArray<byte> data)
        {
            FromBytes(gs, data.ToArray());
        }

        #endregion
    }
}
