using Footsies;
using UnityEngine;
using UnityEngine.UI;

namespace FootsiesPlayer
{
    public static partial class Scenes
    {
        // Build index 9: the arcade clear / thanks / survival end screen. The controller shows and
        // hides the texts by mode and step; the labels carry the scene's captions, the two times
        // are clocks (TimeAttackTimeController: current, best), the fighter picture animates
        // GameManager's first fighter with P1's emblem over it, and the message box (closed at
        // start) shows the secret command and the palette unlock.
        static void ArcadeEnd()
        {
            ArcadeEndController end = Scene.Obj("ArcadeEnd").AddComponent<ArcadeEndController>();
            Scene.Set(end, "message", Scene.Add<GeneralMessageSubMenu>("MessageBox", null, false));
            Scene.Wire(end);
            foreach ((string field, string caption) in new[] { ("titleText", "ARCADE CLEAR"), ("thankText", "THANK YOU FOR PLAYING!"),
                ("survivalScoreLabel", "SCORE"), ("survivalHighScoreLabel", "HIGH SCORE"), ("continuesLabelText", "CONTINUES") })
            {
                Scene.Child<Text>(end, field).text = caption;
            }
            foreach (string field in new[] { "currentTimeText", "bestTimeText" })
            {
                TimeAttackTimeController time = Scene.Child<Text>(end, field).gameObject.AddComponent<TimeAttackTimeController>();
                Scene.Set(time, "isBestTime", field == "bestTimeText");
            }

            Image emblem = Scene.Obj("customizeDisplayP1", Scene.Child<Image>(end, "fighterSprite").transform).AddComponent<Image>();
            Texture2D texture = new Texture2D(160, 80) { name = "EmblemP1" };
            emblem.sprite = Sprite.Create(texture, new Rect(0, 0, 160, 80), Vector2.zero);
            Scene.Set(end, "customizeDisplayP1", Scene.Wire(emblem.gameObject.AddComponent<PlayerCustomizeDisplay>()));
        }
    }
}
