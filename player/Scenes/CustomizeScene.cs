using Footsies;
using UnityEngine;
using UnityEngine.UI;

namespace FootsiesPlayer
{
    public static partial class Scenes
    {
        // Build index 10: the emblem editor. Each fighter preview carries its PlayerCustomizeDisplay
        // (a 160x80 texture of 16x8 cells); the select panel picks the P1/P2 slots; the edit panel
        // (closed at start) holds Apply, Cancel and the slot number. The controller clones the 16x8
        // pixel buttons into the pixel panel at Awake, so that panel is active then (an inactive one
        // would hide the cells' images from GetComponentsInChildren).
        static void Customize()
        {
            CustomizeMenuController menu = Scene.Obj("Customize").AddComponent<CustomizeMenuController>();
            GameObject select = Scene.Obj("SelectPanel", menu.transform);
            GameObject edit = Scene.Obj("EditPanel", menu.transform, false);
            Scene.Set(menu, "SelectPanelObject", select);
            Scene.Set(menu, "EditPanelObject", edit);

            // The prefab: an active template (button image + the pixel's own image) under an inactive
            // holder, so its clones come out active.
            GameObject holder = Scene.Obj("Prefabs", null, false);
            GameObject cell = Scene.Obj("CustomizePixelButton", holder.transform);
            cell.AddComponent<Image>();
            cell.AddComponent<Button>();
            Scene.Obj("Pixel", cell.transform).AddComponent<Image>();
            Scene.Set(menu, "CustomizePixelButtonPrefab", cell);
            Scene.Wire(menu);

            foreach (string field in new[] { "P1SelectButton", "P1SelectLeft", "P1SelectRight", "P1SelectText", "P1EditButton",
                "P2SelectButton", "P2SelectLeft", "P2SelectRight", "P2SelectText", "P2EditButton", "CloseButton" })
            {
                Scene.Child<Component>(menu, field).transform.SetParent(select.transform, false);
            }
            foreach (string field in new[] { "EditApplyButton", "EditCancelButton", "SlotNumText" })
            {
                Scene.Child<Component>(menu, field).transform.SetParent(edit.transform, false);
            }
            foreach (string field in new[] { "P1SelectLeft", "P1SelectRight", "P2SelectLeft", "P2SelectRight" })
            {
                Image arrow = (Image)Scene.Get(menu, field);
                arrow.gameObject.AddComponent<TouchDetector>();
                arrow.sprite = (Sprite)Scene.Get(menu, field.EndsWith("Left") ? "LeftSprite" : "RightSprite");
            }
            foreach ((string field, string caption) in new[] { ("P1EditButton", "EDIT"), ("P2EditButton", "EDIT"), ("CloseButton", "CLOSE"),
                ("EditApplyButton", "APPLY"), ("EditCancelButton", "CANCEL") })
            {
                Scene.Obj("Label", ((Button)Scene.Get(menu, field)).transform).AddComponent<Text>().text = caption;
            }

            // The emblem drawn over each fighter.
            foreach (int p in new[] { 1, 2 })
            {
                Image image = Scene.Obj("customizeDisplayP" + p, ((Image)Scene.Get(menu, "characterSpriteP" + p)).transform).AddComponent<Image>();
                Texture2D texture = new Texture2D(160, 80);
                texture.name = "EmblemP" + p;
                image.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero);
                PlayerCustomizeDisplay display = image.gameObject.AddComponent<PlayerCustomizeDisplay>();
                Scene.Set(display, "isPlayer1", p == 1);
                Scene.Set(menu, "customizeDisplayP" + p, Scene.Wire(display));
            }

            // Navigation: each player's column is select over edit, the edit buttons lead across
            // and down to Close. Left/right on a select button change its slot instead.
            Selectable Sel(string field) => (Selectable)Scene.Get(menu, field);
            void Nav(string field, string up, string down, string left, string right)
            {
                Sel(field).navigation = new Navigation
                {
                    mode = Navigation.Mode.Explicit,
                    selectOnUp = up == null ? null : Sel(up),
                    selectOnDown = down == null ? null : Sel(down),
                    selectOnLeft = left == null ? null : Sel(left),
                    selectOnRight = right == null ? null : Sel(right),
                };
            }
            Nav("P1SelectButton", null, "P1EditButton", null, null);
            Nav("P2SelectButton", null, "P2EditButton", null, null);
            Nav("P1EditButton", "P1SelectButton", "CloseButton", null, "P2EditButton");
            Nav("P2EditButton", "P2SelectButton", "CloseButton", "P1EditButton", null);
            Nav("CloseButton", "P1EditButton", null, null, null);
        }
    }
}
