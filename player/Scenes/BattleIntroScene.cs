using Footsies;
using UnityEngine;
using UnityEngine.UI;

namespace FootsiesPlayer
{
    public static partial class Scenes
    {
        // Build index 8: the arcade intro card. The controller fills the opponent (P2 name and
        // picture) and the round; P1 keeps the scene's own picture and name. The two times are
        // running clocks of their own (TimeAttackTimeController: current, best).
        static void BattleIntro()
        {
            BattleIntroController intro = Scene.Add<BattleIntroController>("BattleIntro");
            Scene.Child<Image>(intro, "imageP1").sprite = (Sprite)Scene.Get(intro, "spritePlayer");
            Scene.Child<Text>(intro, "textP1").text = ArcadePlayer.PLAYER.ToString();
            foreach (string field in new[] { "textTimeNow", "textTimeBest" })
            {
                TimeAttackTimeController time = Scene.Child<Text>(intro, field).gameObject.AddComponent<TimeAttackTimeController>();
                Scene.Set(time, "isBestTime", field == "textTimeBest");
            }
        }
    }
}
