/*
 * Runs once in Start. On screens whose height-to-width ratio is under 1.4, it moves each listed
 * touch-button panel vertically and enlarges and respaces that panel's left, right and attack
 * buttons. Panels without a TouchButtonsController are left as they are.
 */
using System.Collections.Generic;
using UnityEngine;


namespace Footsies
{
    public class BattleScreenSizeController : MonoBehaviour
    {
        [SerializeField]
        public List<GameObject> TouchButtonPanelList;

        void Start()
        {
            // This is height over width, so taller screens give larger values; a 1536 by 2048
            // portrait screen gives 1.333 and takes the resize path.
            float aspectRatio = (float)Screen.height / (float)Screen.width;

            // iPhone8: 1.775, iPhone10: 2.167
            if (aspectRatio < 1.4f)
            {
                foreach (GameObject panel in TouchButtonPanelList)
                {
                    TouchButtonsController touchButtons = panel.GetComponent<TouchButtonsController>();
                    if (touchButtons != null)
                    {
                        RectTransform panelRectTransform = touchButtons.gameObject.GetComponent<RectTransform>();

                        // Change Y pos
                        if (panelRectTransform.anchoredPosition.y >= 0)
                        {
                            panelRectTransform.anchoredPosition = new Vector2(0, 125);
                        }
                        else
                        {
                            panelRectTransform.anchoredPosition = new Vector2(0, -125);
                        }

                        // Change button sizes
                        RectTransform leftButtonRectTransform = touchButtons.leftButtonObject.GetComponent<RectTransform>();
                        leftButtonRectTransform.anchoredPosition = new Vector2(225, 0);
                        leftButtonRectTransform.sizeDelta = new Vector2(200, 200);
                        RectTransform rightButtonRectTransform = touchButtons.rightButtonObject.GetComponent<RectTransform>();
                        rightButtonRectTransform.anchoredPosition = new Vector2(550, 0);
                        rightButtonRectTransform.sizeDelta = new Vector2(200, 200);
                        RectTransform attackButtonRectTransform = touchButtons.attackButtonObject.GetComponent<RectTransform>();
                        attackButtonRectTransform.anchoredPosition = new Vector2(-250, 0);
                        attackButtonRectTransform.sizeDelta = new Vector2(200, 200);
                    }
                }
            }
        }

        void Update()
        {

        }
    }
}
