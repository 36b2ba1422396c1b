using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Footsies.Tests
{
    public class CustomizeTests
    {
        // From the title: CUSTOMIZE is five entries right of the first.
        static readonly string[] ToCustomize = Enumerable.Repeat(new[] { "key RightArrow", "wait 40" }, 5).SelectMany(l => l)
            .Prepend("wait 120").Concat(new[] { "key Enter", "wait 30" }).ToArray();

        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        static PlayerCustomizeDisplay Display(bool isPlayerOne)
        {
            CustomizeMenuController menu = Object.FindObjectOfType<CustomizeMenuController>();
            return (PlayerCustomizeDisplay)typeof(CustomizeMenuController).GetField(isPlayerOne ? "customizeDisplayP1" : "customizeDisplayP2", Private).GetValue(menu);
        }

        // The emblem cell's colour as drawn in the display's texture (10x10 texels a cell, row 0 at the top).
        static Color Cell(PlayerCustomizeDisplay display, int x, int y)
        {
            return display.GetComponent<Image>().sprite.texture.GetPixel(x * 10 + 5, 79 - y * 10 - 5);
        }

        static uint Shade(Color c) => c.a == 0 ? 0u : c.r == 0 ? 1u : 2u;

        [Fact]
        public void EditedSlotIsSavedShownAfterRestartAndCloseReturnsToTitle()
        {
            using Game game = new Game();
            game.Boot();
            string shown = game.Run(ToCustomize.Append("show").ToArray());
            Assert.Contains("scene 10", shown);
            Assert.Contains("P1SelectText: \"Slot0\"", shown);

            // P2 goes left from the default emblem and wraps to slot 3, with its preview.
            shown = game.Run("key DownArrow", "wait 5", "key RightArrow", "wait 5", "key UpArrow", "wait 5", "key LeftArrow", "wait 20", "show");
            Assert.Contains("P2SelectText: \"Slot3\"", shown);
            Assert.Equal(1u, Shade(Cell(Display(false), 5, 0)));

            // P1 opens the editor on the default emblem, which moves it to slot 1; the first cell goes
            // black, the second white (two presses), then Apply.
            shown = game.Run("key DownArrow", "wait 5", "key LeftArrow", "wait 5", "key Enter", "wait 20",
                "key Enter", "wait 10", "key RightArrow", "wait 5", "key Enter", "wait 10", "key Enter", "wait 10", "show");
            Assert.Contains("SlotNumText: \"Slot1\"", shown);
            Assert.Contains("PixelPanelImage/0_0/Pixel <PixelImageBlack>", shown);
            Assert.Contains("PixelPanelImage/1_0/Pixel <PixelImageWhite>", shown);
            Assert.Equal(new[] { 1u, 2u, 0u }, new[] { 0, 1, 2 }.Select(x => Shade(Cell(Display(true), x, 0))));
            game.Run("key UpArrow", "wait 5", "key UpArrow", "wait 5", "key Enter", "wait 20");
            Assert.Equal('\u00F9', PlayerPrefs.GetString(GameManager.CUSTOMIZE_P1_SLOT1)[0]);

            game.Restart();
            shown = game.Run(ToCustomize.Append("show").ToArray());
            Assert.Equal(CustomizeSlot.Slot1, GameManager.Instance.customizeSelectP1);
            Assert.Equal(CustomizeSlot.Slot3, GameManager.Instance.customizeSelectP2);
            Assert.Equal(new[] { 1u, 2u, 0u }, new[] { 0, 1, 2 }.Select(x => Shade(Cell(Display(true), x, 0))));

            Assert.Contains("scene 1\n", game.Run("key Escape", "wait 10", "show").Replace("\r", ""));
        }

        [Fact]
        public void PixelCodesRoundTripThroughTheEditorAndTheDisplay()
        {
            using Game game = new Game();
            game.Boot();
            game.Run("wait 120");
            GameManager.Instance.LoadCustomizeScene();
            game.Run("wait 2");
            CustomizeMenuController menu = Object.FindObjectOfType<CustomizeMenuController>();
            uint[,] table = (uint[,])typeof(CustomizeMenuController).GetField("pixelButtonValueTable", Private).GetValue(menu);
            string Compute() => (string)typeof(CustomizeMenuController).GetMethod("ComputePixelCodes", Private).Invoke(menu, null);
            void Decode(string codes) => typeof(CustomizeMenuController).GetMethod("SetPixelButtonValueTable", Private).Invoke(menu, new object[] { codes });

            // An empty grid is the default emblem; black, white, none, none packs to 0xF9.
            Assert.Equal(GameManager.CUSTOMIZE_DEFAULT, Compute());
            table[0, 0] = 1;
            table[1, 0] = 2;
            Assert.Equal('\u00F9', Compute()[0]);

            // Every value in every bit position and row: the display draws what the editor packed,
            // and the editor reads its own code back.
            for (int y = 0; y < 8; y++) for (int x = 0; x < 16; x++) table[x, y] = (uint)((x + 2 * y) % 3);
            string codes = Compute();
            Assert.Equal(32, codes.Length);
            PlayerCustomizeDisplay display = Display(true);
            display.ApplyPixels(codes);
            Decode(GameManager.CUSTOMIZE_DEFAULT);
            Decode(codes);
            for (int y = 0; y < 8; y++)
            {
                for (int x = 0; x < 16; x++)
                {
                    Assert.Equal((uint)((x + 2 * y) % 3), Shade(Cell(display, x, y)));
                    Assert.Equal((uint)((x + 2 * y) % 3), table[x, y]);
                }
            }

            // A 00 pair (never written by the editor) is empty for both readers.
            display.ApplyPixels(new string('\u0000', 32));
            Decode(new string('\u0000', 32));
            Assert.Equal(0u, Shade(Cell(display, 3, 4)));
            Assert.Equal(0u, table[3, 4]);
        }
    }
}
