/*
 * Keeps the Images under this Mask in step with GameManager's selected color palette. When
 * colorPaletteNum changes, it writes the index into each image's rendering material and, if the
 * index is within colorPalletes, that palette's line and background colors as well.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Footsies
{
    public class UIMask : Mask
    {
        /// <summary>
        /// -1 makes the first Update that finds a GameManager apply the palette.
        /// </summary>
        int currentColorNum = -1;
        bool isDarkTheme = false;
        Image[] ChildrenImage;

        protected override void Awake()
        {
            base.Awake();
            // Collected once, so images added later are never updated.
            ChildrenImage = GetComponentsInChildren<Image>();
        }

        void Update()
        {
            if (GameManager.Instance != null)
            {
                if (currentColorNum != GameManager.Instance.colorPaletteNum)
                {
                    foreach (var image in ChildrenImage)
                    {
                        image.materialForRendering.SetInt("_ColorNum",GameManager.Instance.colorPaletteNum);
                        if (GameManager.Instance.colorPaletteNum < GameManager.Instance.colorPalletes.Count)
                        {
                            var pal = GameManager.Instance.colorPalletes[GameManager.Instance.colorPaletteNum];
                            image.materialForRendering.SetColor("_ThemeColor0_Line", pal.line);
                            image.materialForRendering.SetColor("_ThemeColor0_BG", pal.bg);
                        }
                        
                        // Turning the image off and on makes it redraw with the changed material.
                        image.enabled = false;
                        image.enabled = true;
                    }
                }
                currentColorNum = GameManager.Instance.colorPaletteNum;
            }
        }
    }

}
