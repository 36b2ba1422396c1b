using System;
using System.Collections.Generic;
using System.Linq;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Footsies.Tests
{
    /// <summary>
    /// The training drills (hit confirm, whiff punish, parry) and the tutorial, played from the
    /// title's Training menu with P1's keys (A back, D forward, Space attack) against the drill AI.
    /// The AI's randomness is seeded before the drill starts, so each run is the same.
    /// </summary>
    public class DrillTests
    {
        const int HitConfirm = 1, WhiffPunish = 2, Parry = 3, Tutorial = 4;

        // Title, Training (4 entries right of Arcade), the row's entry; seeded just before it starts.
        static Game Open(int row, int seed)
        {
            Game game = new Game();
            game.Boot();
            game.Run("wait 30");
            for (int i = 0; i < 4; i++) game.Run("key RightArrow", "wait 40");
            game.Run("key Enter", "wait 20");
            for (int i = 0; i < row; i++) game.Run("key DownArrow", "wait 1");
            UnityEngine.Random.InitState(seed);
            game.Run("key Enter", "wait 1");
            Assert.Equal((int)GameManager.SceneIndex.Battle, EngineHost.activeSceneIndex);
            return game;
        }

        // A drill opens on its rules, which hold the battle until submit (after 2 s) closes them.
        static void CloseRules(Game game, string rules)
        {
            Assert.Contains("MessageBox/messageText: \"" + rules, game.Run("wait 60", "show"));
            Assert.Equal(-GameState.START_POSITION_X, Core.fighter1.positionX);
            Assert.Equal(GameState.START_POSITION_X, Core.fighter2.positionX);
            game.Run("wait 65", "key Enter");
        }

        static BattleCore Core => UnityEngine.Object.FindObjectOfType<BattleCore>();

        static void Until(Game game, Func<BattleCore, bool> done, int max = 900)
        {
            for (int i = 0; i < max && !done(Core); i++) game.Run("wait 1");
            Assert.True(done(Core), "timed out");
        }

        // Waits out the KO and returns the drill's text for the round; then, unless the match is
        // over, waits for the next round's fight (Intro is 30 frames).
        static string EndRound(Game game)
        {
            Until(game, c => c.fighter1.isDead || c.fighter2.isDead);
            string shown = game.Run("wait 1", "show");
            string line = shown.Split('\n').FirstOrDefault(l => l.StartsWith("MainBattleWindow/TrainingText: "));
            if (Core.fighter1RoundWon < GameState.MAX_ROUND_WON && Core.fighter2RoundWon < GameState.MAX_ROUND_WON)
            {
                Until(game, c => !c.fighter1.isDead && !c.fighter2.isDead, 200);
                game.Run("wait 31");
            }
            return line == null ? "" : line.Substring(line.IndexOf('"')).Trim().Trim('"').Replace("\\n", "|");
        }

        // Walks in and kicks; returns once the kick has hit (200) or was blocked (301).
        static bool Kick(Game game)
        {
            game.Run("key D 40", "key Space 2");
            Until(game, c => c.fighter2.isDamage || c.fighter2.isGuard, 30);
            return Core.fighter2.isDamage;
        }

        [Fact]
        public void HitConfirmDrillScoresConfirmedHitsWithStreakWordsAndSavesTheHighScore()
        {
            using Game game = Open(HitConfirm, 0);
            CloseRules(game, "Attack the opponent and confirm whether it's hit or blocked.");
            game.Run("wait 31");

            Assert.True(Kick(game));
            game.Run("key Space 2");
            Assert.Equal("GOOD!|", EndRound(game));
            Assert.True(Kick(game));
            game.Run("key Space 2");
            Assert.Equal("NICE!|", EndRound(game));
            // No confirm: the streak ends and P1 loses the round.
            Assert.True(Kick(game));
            Assert.Equal("PRESS ATTACK ON HIT|", EndRound(game));
            Assert.True(Kick(game));
            game.Run("key Space 2");
            Assert.Equal("GOOD!|", EndRound(game));

            Assert.Equal(3, GameManager.Instance.statPlayer1.roundWon);
            Assert.Equal(3, PlayerPrefs.GetInt(GameManager.SAVE_HIGHSCORE_HITCONFIRM, 0));
            Assert.Contains("MainBattleWindow/WinCountHitConfirm/Ones <3>", game.Run("show"));
        }

        [Fact]
        public void HitConfirmDrillFailsALateConfirmAndASpecialOnBlock()
        {
            using Game game = Open(HitConfirm, 2);
            CloseRules(game, "Attack the opponent");
            game.Run("wait 31");

            // The confirm lands after the kick's cancel window: it is counted but too slow.
            Assert.True(Kick(game));
            game.Run("wait 14", "key Space 2");
            Assert.True(Core.fighter1.currentHitConfirmFrame > 0);
            Assert.Equal("TOO SLOW!|", EndRound(game));
            // Player 2 blocks this one (the drill AI guards about half of the kicks).
            Assert.False(Kick(game));
            game.Run("key Space 2");
            Assert.Equal("DON'T ATTACK ON BLOCK|", EndRound(game));

            Assert.Equal(0, GameManager.Instance.statPlayer1.roundWon);
            Assert.Equal(2u, Core.fighter2RoundWon);
            Assert.Equal(0, PlayerPrefs.GetInt(GameManager.SAVE_HIGHSCORE_HITCONFIRM, 0));
        }

        [Fact]
        public void WhiffPunishDrillShowsThePunishFrameAndFailsTooFastOrTooSlow()
        {
            using Game game = Open(WhiffPunish, 1);
            CloseRules(game, "Wait for the opponent to perform an attack and attack back.");
            game.Run("wait 31");

            // Only attack reaches P1 in this drill: holding forward does not move it.
            game.Run("key D 20");
            Assert.Equal(-GameState.START_POSITION_X, Core.fighter1.positionX);

            Until(game, c => c.fighter2.isNormalAttack);
            game.Run("wait 5", "key Space 2");
            Until(game, c => c.fighter1.isAttackContacted, 30);
            game.Run("key Space 2");
            Assert.Equal("FRAME 6|GOOD!|", EndRound(game));
            Assert.Equal(1, PlayerPrefs.GetInt(GameManager.SAVE_HIGHSCORE_WHIFFPUNISH, 0));

            // The same punish without the second press: P2 is out of its hit stun no later than
            // P1 is out of the kick, so the drill says what was missing.
            Until(game, c => c.fighter2.isNormalAttack);
            game.Run("wait 5", "key Space 2");
            Assert.Equal("FRAME 6|PRESS ATTACK ONE MORE TIME ON HIT|", EndRound(game));

            game.Run("key Space 2");
            Assert.Equal("TOO FAST!|", EndRound(game));
            Assert.Equal("TOO SLOW!|", EndRound(game));
            Assert.Equal(1, GameManager.Instance.statPlayer1.roundWon);
            Assert.Equal(3u, Core.fighter2RoundWon);
        }

        [Fact]
        public void ParryDrillShowsTheReactionFrameAndEachTimingFailure()
        {
            using Game game = Open(Parry, 1);
            CloseRules(game, "React to the opponent movement by pressing forward to Parry.");
            game.Run("wait 31");

            // Parry 4 frames after the opponent starts moving, then kick and confirm.
            Until(game, c => c.fighter2.currentActionID == Fighter.ACTION_WALK_FORWARD, 400);
            game.Run("wait 3", "key D");
            Until(game, c => c.fighter1.isParry, 20);
            Until(game, c => c.fighter1.currentActionFrame >= 12, 20);
            game.Run("key Space 2");
            Until(game, c => c.fighter1.isAttackContacted, 30);
            game.Run("key Space 2");
            Assert.Equal("FRAME 4|GOOD!|", EndRound(game));
            Assert.Equal(1, PlayerPrefs.GetInt(GameManager.SAVE_HIGHSCORE_PARRY, 0));

            // A parry left unpunished fails on its own text alone.
            Until(game, c => c.fighter2.currentActionID == Fighter.ACTION_WALK_FORWARD, 400);
            game.Run("wait 3", "key D");
            Until(game, c => c.fighter1.isParry, 20);
            Assert.Equal("FRAME 4|KO THE OPPONENT AFTER PARRY!|", EndRound(game));

            // Forward pressed as soon as the opponent moves: the window is over before the hit.
            Until(game, c => c.fighter2.currentActionID == Fighter.ACTION_WALK_FORWARD, 400);
            game.Run("key D");
            Assert.Equal("DON'T PRESS FORWARD TOO FAST!|", EndRound(game));

            Assert.Equal("PRESS FORWARD BEFORE YOU GET HIT!|", EndRound(game));
            Assert.Equal(1, GameManager.Instance.statPlayer1.roundWon);
            Assert.Equal(3u, Core.fighter2RoundWon);
        }

        [Fact]
        public void ParryDrillFailsAMoveBeforeTheOpponentMovesAndBlocksWalkingBack()
        {
            using Game game = Open(Parry, 1);
            CloseRules(game, "React to the opponent movement");
            game.Run("wait 31");

            // Backward (A) is removed in this drill, forward is not.
            game.Run("key A 10");
            Assert.Equal(Fighter.ACTION_IDLE, Core.fighter1.currentActionID);
            game.Run("key D 2");
            Assert.Equal("WAIT FOR THE OPPONENT TO MOVE!|", EndRound(game));
        }

        // What the tutorial bot does for each prompt (message text start): keys to hold this
        // frame, given the frames since the prompt appeared and the battle.
        static readonly (string prompt, Func<int, BattleCore, Key[]> keys)[] Answers =
        {
            // The attack is filtered out in the movement lessons: pressed first, then the move.
            ("Press the right button", (t, c) => t < 20 ? new[] { Key.Space } : new[] { Key.D }),
            ("Press the left button", (t, c) => new[] { Key.A }),
            ("Press the attack button to perform Kick", (t, c) => t % 40 == 5 ? new[] { Key.Space } : new Key[0]),
            ("Press the attack button while moving", (t, c) => t % 40 == 5 ? new[] { Key.D, Key.Space } : new[] { Key.D }),
            ("Move to the opponent", (t, c) => c.fighter2.positionX - c.fighter1.positionX >= 24000
                ? (c.fighter1.isAttack ? new Key[0] : new[] { Key.D })
                : (t % 8 == 0 ? new[] { Key.Space } : new Key[0])),
            ("Hold attack button for 1 second", (t, c) => t % 100 < 70 ? new[] { Key.Space } : new Key[0]),
            ("To perform Uppercut", (t, c) => (t % 100 < 70 ? new[] { Key.Space } : new Key[0]).Concat(t % 100 >= 60 && t % 100 < 75 ? new[] { Key.D } : new Key[0]).ToArray()),
            ("Move backward to block", (t, c) => new[] { Key.A }),
            ("Keep blocking", (t, c) => new[] { Key.A }),
        };

        [Fact]
        public void TutorialTeachesEachLessonWithItsDemoAndEndsOnTheTitleWithTheAchievement()
        {
            Environment.SetEnvironmentVariable("FOOTSIES_STEAM_NAME", "Tutee" + Guid.NewGuid().ToString("N").Substring(0, 6));
            try
            {
                using Game game = Open(Tutorial, 1);
                List<string> messages = new List<string>();
                var seen = new HashSet<(TutorialController.TutorialState, int, int)>();
                var tutorial = (TutorialController)FootsiesPlayer.Scene.Get(Core, "tutorialController");
                int since = 0;
                for (int frame = 0; frame < 12000 && EngineHost.activeSceneIndex == (int)GameManager.SceneIndex.Battle; frame++)
                {
                    GameObject box = EngineHost.AllObjects.First(g => g.name == "MessageBox");
                    string message = box.activeInHierarchy ? box.GetComponentInChildren<Text>().text : "";
                    if (messages.Count == 0 || messages[messages.Count - 1] != message)
                    {
                        messages.Add(message);
                        since = 0;
                    }
                    var answer = Answers.FirstOrDefault(a => message.StartsWith(a.prompt));
                    Key[] keys = answer.keys != null ? answer.keys(since, Core)
                        : message != "" && since > 61 && since % 10 == 0 ? new[] { Key.Enter } : new Key[0];
                    Keyboard.current.ReleaseAllKeys();
                    foreach (Key key in keys) Keyboard.current.SetKey(key, true);
                    if (message == "Move Forward") Keyboard.current.SetKey(Key.D, true);
                    game.Run("wait 1");
                    since++;
                    if (EngineHost.activeSceneIndex == (int)GameManager.SceneIndex.Battle)
                    {
                        seen.Add((tutorial.currentState, Core.fighter1.currentActionID, Core.fighter2.currentActionID));
                    }
                }
                Keyboard.current.ReleaseAllKeys();

                string[] lessons =
                {
                    "Welcome to FOOTSIES tutorial!", "FOOTSIES is a very simple fighting game.", "Let's start with the movement.",
                    "Move Forward", "Press the right button to move forward", "Good!",
                    "Move Backward", "Press the left button to move backward", "Good!",
                    "Let's learn how to attack.", "Kick Attack", "Press the attack button to perform Kick attack.", "Good!",
                    "Knee Attack", "Press the attack button while moving to perform Knee attack.", "Good!",
                    "The difference between this two attacks", "But you cannot KO your opponent",
                    "One way to perform a special attack", "Move to the opponent and press attack button 2 times.", "Nice!",
                    "There are 3 methods to perform a special attack.", "The second method", "Hold attack button for 1 second", "Good!",
                    "The third method", "To perform Uppercut", "Nice!",
                    "That's it for the offense.", "Move backward to block the opponent attack.", "Good!",
                    "Blocking is very powerful", "Keep blocking the opponent attack.", "When your 3 shields ran out",
                    "On this state, getting attacked by consecutive attack is a guaranteed KO.", "Avoid this situation at all cost.",
                    "And that's all necessary rules", "There are more technical knowledge", "Try playing versus CPU", "And don't forget", "Good luck!",
                };
                string[] shown = messages.Where(m => m != "").ToArray();
                Assert.Equal(lessons.Length, shown.Length);
                for (int i = 0; i < lessons.Length; i++) Assert.StartsWith(lessons[i], shown[i]);

                // The demos are TutorialAI's: it walks in while P1's held forward is dropped; it
                // kicks, knees, back kicks, uppercuts and guard breaks P1 in its lessons.
                Assert.Contains((TutorialController.TutorialState.MoveForward, Fighter.ACTION_IDLE, Fighter.ACTION_WALK_FORWARD), seen);
                Assert.Contains(seen, s => s.Item1 == TutorialController.TutorialState.KickAttack && s.Item3 == Fighter.ACTION_N_ATTACK);
                Assert.Contains(seen, s => s.Item1 == TutorialController.TutorialState.KneeAttack && s.Item3 == Fighter.ACTION_B_ATTACK);
                Assert.Contains(seen, s => s.Item1 == TutorialController.TutorialState.BackKick && s.Item3 == Fighter.ACTION_N_SPECIAL);
                Assert.Contains(seen, s => s.Item1 == TutorialController.TutorialState.Uppercut && s.Item3 == Fighter.ACTION_B_SPECIAL);
                Assert.Contains(seen, s => s.Item1 == TutorialController.TutorialState.GuardBreak && s.Item2 == Fighter.ACTION_GUARD_BREAK);
                // P1's inputs are filtered: no attack in the movement or block lessons, and in the
                // Kick-vs-Knee lesson P1 only knees on the demo's cue.
                Assert.DoesNotContain(seen, s => s.Item1 <= TutorialController.TutorialState.MoveBackward && s.Item2 >= Fighter.ACTION_N_ATTACK && s.Item2 < Fighter.ACTION_DAMAGE);
                Assert.DoesNotContain(seen, s => s.Item1 >= TutorialController.TutorialState.Block && s.Item2 >= Fighter.ACTION_N_ATTACK && s.Item2 < Fighter.ACTION_DAMAGE);
                Assert.Contains(seen, s => s.Item1 == TutorialController.TutorialState.KickAndKnee && s.Item2 == Fighter.ACTION_B_ATTACK);

                Assert.Equal((int)GameManager.SceneIndex.Title, EngineHost.activeSceneIndex);
                Assert.Contains("ACH_TUTORIAL", SteamUserStats.Achievements.Where(a => a.State).Select(a => a.Identifier));
            }
            finally
            {
                Environment.SetEnvironmentVariable("FOOTSIES_STEAM_NAME", null);
                Keyboard.current.ReleaseAllKeys();
            }
        }
    }
}
