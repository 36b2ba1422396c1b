/*
 * Draws a player's customized 16 by 8 cell pattern into the texture of its Image. In Awake the
 * pattern string comes from the online session data, the player's selected slot, or, for player
 * two in arcade, survival, tutorial and CPU modes, GameManager.CUSTOMIZE_DEFAULT. ApplyPixels
 * decodes the string two bits per cell. SetColorToMainTexture paints each cell as a 10 by 10
 * block, flipping rows so the first row lands at the top of the texture.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Footsies
{
    public class PlayerCustomizeDisplay : MonoBehaviour
    {
        [SerializeField] bool isPlayer1 = true;
        /// <summary>
        /// Grid size in cells. 16 x 8 = 128 cells at four cells per character means 32 characters
        /// fill the grid.
        /// </summary>
        readonly Vector2Int dimension = new Vector2Int(16, 8);

        /// <summary>
        /// Side length in texture pixels of one cell, so the grid covers 160 by 80 pixels.
        /// </summary>
        readonly int pixelSize = 10;

        [SerializeField] Sprite spriteBlack;
        [SerializeField] Sprite spriteWhite;
        [SerializeField] Sprite spriteAlpha;

        Image mainImage;
        Texture2D mainTexture;

        public RectTransform rectTransform { get; set; }

        private void Awake()
        {
            rectTransform = GetComponent<RectTransform>();
            mainImage = GetComponent<Image>();
            mainTexture = mainImage.sprite.texture;

            if(isPlayer1)
            {
                if(Singleton<GameManager>.Instance.isOnlineVs)
                {
                    ApplyPixels(Singleton<NetworkService>.Instance.onlineBattlePlayer1Customize);
                }
                else
                {
                    ApplyPixels(Singleton<GameManager>.Instance.customizeP1Slot[(int)Singleton<GameManager>.Instance.customizeSelectP1]);
                }
            }
            else
            {
                if(Singleton<GameManager>.Instance.isOnlineVs)
                {
                    ApplyPixels(Singleton<NetworkService>.Instance.onlineBattlePlayer2Customize);
                }
                else if(Singleton<GameManager>.Instance.isArcadeMode ||
                    Singleton<GameManager>.Instance.isArcadeSurvival ||
                    Singleton<GameManager>.Instance.isSurvival ||
                    Singleton<GameManager>.Instance.isVsTutorial ||
                    Singleton<GameManager>.Instance.isVsHitConfirmCPU ||
                    Singleton<GameManager>.Instance.isVsWhiffPunishCPU ||
                    Singleton<GameManager>.Instance.isVsParryCPU ||
                    Singleton<GameManager>.Instance.isVsArcadeCPU
                )
                {
                    ApplyPixels(GameManager.CUSTOMIZE_DEFAULT);
                }
                else
                    ApplyPixels(Singleton<GameManager>.Instance.customizeP2Slot[(int)Singleton<GameManager>.Instance.customizeSelectP2]);
            }
        }

        /// <summary>
        /// Each character supplies its low 8 bits, read from the least significant end in pairs:
        /// the first bit of a pair means black and the second white. Exactly one set bit gives that
        /// color; none or both give transparent. Example: character code 6 yields white, black,
        /// transparent, transparent for four consecutive cells. Cells fill left to right and wrap
        /// to the next row after 16.
        /// </summary>
        public void ApplyPixels(string codes)
        {
            int placeX = 0;
            int placeY = 0;

            for(int i = 0; i < codes.Length; i++)
            {
                uint code = codes[i];

                for (int j = 0; j < 4; j++)
                {
                    bool isBlack = (code & 1) > 0;
                    code = code >> 1;

                    bool isWhite = (code & 1) > 0;
                    code = code >> 1;

                    Color col = Color.black;
                    if (isWhite && isBlack)
                    {
                        // no color
                        col.a = 0;
                    }
                    else if (isBlack)
                    {
                        // black color
                        col = Color.black;
                    }
                    else if (isWhite)
                    {
                        // white color
                        col = Color.white;
                    }
                    else
                    {
                        // no color
                        col.a = 0;
                    }

                    // color sqaure
                    SetColorToMainTexture(placeX, placeY, col);

                    // increment place
                    placeX++;
                    if(placeX >= dimension.x)
                    {
                        placeX = 0;
                        placeY++;
                    }
                }
            }

            // Apply uploads the written pixels. A new sprite covering the whole texture with a
            // bottom-left pivot is then assigned to the Image.
            mainTexture.Apply();
            mainImage.sprite = Sprite.Create(mainTexture, new Rect(0,0,mainTexture.width,mainTexture.height), Vector2.zero);
        }

        /// <summary>
        /// Texture y = 0 is the bottom row, so y is flipped. Example: cell (0,0) gives startX 0 and
        /// startY 79, painting x 0 to 9 and y 79 down to 70 at the top-left corner.
        /// </summary>
        private void SetColorToMainTexture(int x, int y, Color c)
        {
            int startX = x * pixelSize;
            int startY = dimension.y * pixelSize - y * pixelSize - 1;

            for (int i = startX; i < startX + pixelSize; i++)
            {
                for(int j = startY; j > startY - pixelSize; j--)
                {
                    mainTexture.SetPixel(i, j, c);
                }
            }
        }
    }
}
