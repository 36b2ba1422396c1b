using UnityEngine;

namespace Footsies
{
    /// <summary>
    /// Plays fixed input scripts for tutorial demonstrations; each Add method replaces what is
    /// queued and never reacts to the fight state.
    /// </summary>
    public class TutorialAI : BattleAI
    {
        public TutorialAI(BattleCore core) : base(core) { }

        /// <summary>
        /// Each call consumes at most one entry from each queue and ORs them, so the two queues
        /// advance one frame in lockstep; once both are empty the AI sends no input.
        /// </summary>
        protected override ulong getNextAIInputInternal(FightState fightState)
        {
            ulong AIinput = 0;

            if (moveQueue.Count > 0)
                AIinput |= moveQueue.Dequeue();

            if (attackQueue.Count > 0)
                AIinput |= attackQueue.Dequeue();
            
            return AIinput;
        }

        public void AddMoveForwardExample()
        {
            // Both queues are cleared first so a new demonstration never inherits leftover frames
            // from the previous one.
            moveQueue.Clear();
            attackQueue.Clear();

            // Sixty idle frames give about one second at 60 frames per second before the walk
            // starts.
            for (int i = 0; i < 60; i++)
                moveQueue.Enqueue(0);
            
            for (int i = 0; i < 45; i++)
                moveQueue.Enqueue(GetForwardInput());
        }

        public void AddMoveBackwardExample()
        {
            moveQueue.Clear();
            attackQueue.Clear();

            for (int i = 0; i < 60; i++)
                moveQueue.Enqueue(0);
            
            for (int i = 0; i < 45; i++)
                moveQueue.Enqueue(GetBackwardInput());
        }

        public void AddKickAttack()
        {
            moveQueue.Clear();
            attackQueue.Clear();

            // The 30 idle frames delay the attack by half a second; only the attack queue is
            // filled, so no movement is sent.
            for (int i = 0; i < 30; i++)
                attackQueue.Enqueue(0);
            
            attackQueue.Enqueue(GetAttackInput());
            attackQueue.Enqueue(GetAttackInput());
            attackQueue.Enqueue(GetAttackInput());
        }

        public void AddKneeAttack()
        {
            moveQueue.Clear();
            attackQueue.Clear();

            // Movement and attack run on separate timelines: forward is held on frames 31 to 50,
            // and the attack starts on frame 46 while still walking forward.
            for (int i = 0; i < 30; i++)
                moveQueue.Enqueue(0);
            
            for (int i = 0; i < 20; i++)
                moveQueue.Enqueue(GetForwardInput());

            for (int i = 0; i < 45; i++)
                attackQueue.Enqueue(0);
            
            attackQueue.Enqueue(GetAttackInput());
            attackQueue.Enqueue(GetAttackInput());
            attackQueue.Enqueue(GetAttackInput());
        }

        public void AddKickAndKneeCompare()
        {
            moveQueue.Clear();
            attackQueue.Clear();

            // Both queues are filled in equal steps here so every movement frame lines up with its
            // attack frame.
            for (int i = 0; i < 60; i++) //move 0 seconds and wait 1 second
            {
                moveQueue.Enqueue(0);
                attackQueue.Enqueue(0);
            }
            for (int i = 0; i < 35; i++) //move forward 0.5 seconds without attack
            {
                moveQueue.Enqueue(GetForwardInput());
                attackQueue.Enqueue(0);
            }
            for (int i = 0; i < 60; i++) //wait 1 second without moving or attacking
            {
                moveQueue.Enqueue(0);
                attackQueue.Enqueue(0);
            }
            // Forward and backward together on one frame is sent as a single combined input, one
            // frame only.
            moveQueue.Enqueue(GetForwardInput() | GetBackwardInput()); //move forward and backward at the same time once
            attackQueue.Enqueue(0);

            for (int i = 0; i < 20; i++) //move 0 seconds and wait 1/3 second
            {
                moveQueue.Enqueue(0);
                attackQueue.Enqueue(0);
            }
            // The attack is held for 10 frames, about 1/6 second at 60 frames per second.
            for (int i = 0; i < 10; i++) //move 0 seconds and attack for 1/6 second
            {
                moveQueue.Enqueue(0);
                attackQueue.Enqueue(GetAttackInput());
            }
            for (int i = 0; i < 60; i++) //move 0 seconds and wait 1 second
            {
                moveQueue.Enqueue(0);
                attackQueue.Enqueue(0);
            }
            for (int i = 0; i < 30; i++) //move forward 1/2 second without attack
            {
                moveQueue.Enqueue(GetForwardInput());
                attackQueue.Enqueue(0);
            }
            for (int i = 0; i < 60; i++) //move 0 seconds and wait 1 second
            {
                moveQueue.Enqueue(0);
                attackQueue.Enqueue(0);
            }
            moveQueue.Enqueue(GetForwardInput() | GetBackwardInput()); //move forward and backward at the same time once
            attackQueue.Enqueue(0);

            for (int i = 0; i < 10; i++) //move 0 seconds and attack for 1/6 second
            {
                moveQueue.Enqueue(0);
                attackQueue.Enqueue(GetAttackInput());
            }
            
        }

        public void AddKO()
        {
            moveQueue.Clear();
            attackQueue.Clear();

            for (int i = 0; i < 60; i++) //move 0 seconds and wait 1 second
            {
                moveQueue.Enqueue(0);
                attackQueue.Enqueue(0);
            }
            for (int i = 0; i < 35; i++) //move forward 0.5 seconds without attack
            {
                moveQueue.Enqueue(GetForwardInput());
                attackQueue.Enqueue(0);
            }
            for (int i = 0; i < 10; i++) //move 0 seconds and attack for 1/6 second
            {
                moveQueue.Enqueue(0);
                attackQueue.Enqueue(GetAttackInput());
            }

            for (int i = 0; i < 45; i++) //move forward 3/4 second without attack
            {
                moveQueue.Enqueue(GetForwardInput());
                attackQueue.Enqueue(0);
            }
            for (int i = 0; i < 10; i++) //move forward and attack for 1/6 second
            {
                moveQueue.Enqueue(GetForwardInput());
                attackQueue.Enqueue(GetAttackInput());
            }
            for (int i = 0; i < 45; i++) //move forward 3/4 second without attack
            {
                moveQueue.Enqueue(GetForwardInput());
                attackQueue.Enqueue(0);
            }
            for (int i = 0; i < 10; i++) //move 0 seconds and attack for 1/6 second
            {
                moveQueue.Enqueue(0);
                attackQueue.Enqueue(GetAttackInput());
            }
            for (int i = 0; i < 45; i++) //move forward 3/4 second without attack
            {
                moveQueue.Enqueue(GetForwardInput());
                attackQueue.Enqueue(0);
            }
            for (int i = 0; i < 10; i++) //move forward and attack for 1/6 second
            {
                moveQueue.Enqueue(GetForwardInput());
                attackQueue.Enqueue(GetAttackInput());
            }
            for (int i = 0; i < 45; i++) //move forward 3/4 second without attack
            {
                moveQueue.Enqueue(GetForwardInput());
                attackQueue.Enqueue(0);
            }
            for (int i = 0; i < 60; i++) //move 0 seconds and wait 1 second
            {
                moveQueue.Enqueue(0);
                attackQueue.Enqueue(0);
            }

            // Two 5-frame attack presses separated by 5 frames of release make two distinct
            // presses rather than one hold.
            for (int i = 0; i < 5; i++) //move 0 seconds and attack for 1/12 second
            {
                moveQueue.Enqueue(0);
                attackQueue.Enqueue(GetAttackInput());
            }
            for (int i = 0; i < 5; i++) //move 0 seconds and wait 1/12 second
            {
                moveQueue.Enqueue(0);
                attackQueue.Enqueue(0);
            }
            for (int i = 0; i < 5; i++) //move 0 seconds and attack for 1/12 second
            {
                moveQueue.Enqueue(0);
                attackQueue.Enqueue(GetAttackInput());
            }
        }

        public void AddWalkInCombo()
        {
            moveQueue.Clear();
            attackQueue.Clear();

            for (int i = 0; i < 120; i++) //move 0 seconds and wait 2 second
            {
                moveQueue.Enqueue(0);
                attackQueue.Enqueue(0);
            }
            for (int i = 0; i < 35; i++) //move forward 0.5 seconds without attack
            {
                moveQueue.Enqueue(GetForwardInput());
                attackQueue.Enqueue(0);
            }
            // Only the attack queue is extended from here, so after the 35 forward frames the move
            // queue empties and no movement is sent during the attacks.
            for (int i = 0; i < 5; i++) //move 0 seconds and attack for 1/12 second
            {
                attackQueue.Enqueue(GetAttackInput());
            }
            for (int i = 0; i < 5; i++) //move 0 seconds and wait 1/12 second
            {
                attackQueue.Enqueue(0);
            }
            for (int i = 0; i < 5; i++) //move 0 seconds and attack for 1/12 second
            {
                attackQueue.Enqueue(GetAttackInput());
            }
        }

        public void AddBackKick()
        {
            moveQueue.Clear();
            attackQueue.Clear();

            // Only attack inputs are queued, so the character stays still throughout.
            for (int i = 0; i < 60; i++) //move 0 seconds and wait 1 second
            {
                attackQueue.Enqueue(0);
            }
            // Attack is held for 90 frames in one block; a long hold is a different input from the
            // short presses used elsewhere.
            for (int i = 0; i < 90; i++) //move 0 seconds and attack for 1.5 second
            {
                attackQueue.Enqueue(GetAttackInput());
            }
            for (int i = 0; i < 60; i++) //move 0 seconds and wait 1 second
            {
                attackQueue.Enqueue(0);
            }
            for (int i = 0; i < 90; i++) //move 0 seconds and attack for 1.5 second
            {
                attackQueue.Enqueue(GetAttackInput());
            }
            for (int i = 0; i < 60; i++) //move 0 seconds and wait 1 second
            {
                attackQueue.Enqueue(0);
            }
        }

        public void AddUppercut()
        {
            moveQueue.Clear();
            attackQueue.Clear();

            for (int i = 0; i < 60; i++) //move 0 seconds and wait 1 second
            {
                moveQueue.Enqueue(0);
                attackQueue.Enqueue(0);
            }
            for (int i = 0; i < 60; i++) //move 0 seconds and attack for 1 second
            {
                moveQueue.Enqueue(0);
                attackQueue.Enqueue(GetAttackInput());
            }
            // Backward plus attack is held for 30 frames, continuing the hold that began in the
            // previous block, 90 frames in all.
            for (int i = 0; i < 30; i++) //move backwards for 1/2 second and attack for 1/2 second
            {
                moveQueue.Enqueue(GetBackwardInput());
                attackQueue.Enqueue(GetAttackInput());
            }
            for (int i = 0; i < 30; i++) //move backwards for 1/2 second
            {
                moveQueue.Enqueue(GetBackwardInput());
                attackQueue.Enqueue(0);
            }
            for (int i = 0; i < 30; i++) //move 0 seconds and wait 1/2 second
            {
                moveQueue.Enqueue(0);
                attackQueue.Enqueue(0);
            }
            for (int i = 0; i < 60; i++) //move 0 seconds and attack for 1 second
            {
                moveQueue.Enqueue(0);
                attackQueue.Enqueue(GetAttackInput());
            }
            for (int i = 0; i < 30; i++) //move forward for 1/2 second and attack for 1/2 second
            {
                moveQueue.Enqueue(GetForwardInput());
                attackQueue.Enqueue(GetAttackInput());
            }
            for (int i = 0; i < 30; i++) //move forward for 1/2 second
            {
                moveQueue.Enqueue(GetForwardInput());
                attackQueue.Enqueue(0);
            }
            for (int i = 0; i < 30; i++) //move 0 seconds and wait 1/2 second
            {
                moveQueue.Enqueue(0);
                attackQueue.Enqueue(0);
            }
        }

        /// <summary>
        /// Refills the script only when the attack queue is empty, so calling this every frame
        /// restarts the demonstration after it finishes instead of interrupting it; pass true to
        /// force a restart.
        /// </summary>
        public void AddBlockExample(bool clearQueue = false)
        {
            if (clearQueue == true)
            {
                moveQueue.Clear();
                attackQueue.Clear();
            }

            if (attackQueue.Count == 0)
            {
                // Clearing again here also drops any leftover movement frames when the attack
                // queue ran out first.
                moveQueue.Clear();
                attackQueue.Clear();

                for (int i = 0; i < 120; i++) //move 0 seconds and wait 2 second
                {
                    moveQueue.Enqueue(0);
                    attackQueue.Enqueue(0);
                }
                for (int i = 0; i < 45; i++) //move forward without attacking
                {
                    moveQueue.Enqueue(GetForwardInput());
                    attackQueue.Enqueue(0);
                }
                for (int i = 0; i < 5; i++) //attack
                {
                    attackQueue.Enqueue(GetAttackInput());
                }
                for (int i = 0; i < 5; i++) //wait
                {
                    attackQueue.Enqueue(0);
                }
                for (int i = 0; i < 5; i++) //attack
                {
                    attackQueue.Enqueue(GetAttackInput());
                }
            }
        }
    }
}
