/*
 * Exposes whether the left, right and attack touch buttons are being touched, through their
 * TouchDetector components, and lays the buttons out through InputManager. The first layout
 * records the scene's own positions and sizes as the base. Every later layout, including each
 * change of the rect's dimensions, restores this object's anchored position and re-applies the
 * player's configuration on that base.
 */
using UnityEngine;
using Footsies;

namespace Footsies{
    public class TouchButtonsController: MonoBehaviour{
        public GameObject leftButtonObject;
        public GameObject rightButtonObject;
        public GameObject attackButtonObject;

        /// <summary>
        /// Each property mirrors TouchDetector.isTouching, which turns on at pointer enter and off
        /// at exit or release.
        /// </summary>
        public bool isPressLeft{
            get{
                return leftButton.isTouching;
            }
        }
        public bool isPressRight{
            get{
                return rightButton.isTouching;
            }
        }
        public bool isPressAttack{
            get{
                return attackButton.isTouching;
            }
        }

        private Vector2 baseAnchorPos = Vector2.zero;
        private TouchDetector leftButton;
        private TouchDetector rightButton;
        private TouchDetector attackButton;
        private TouchButtonsBaseConfig baseConfig;

        private void Awake(){
            leftButton = leftButtonObject.GetComponent<TouchDetector>();
            rightButton = rightButtonObject.GetComponent<TouchDetector>();
            attackButton = attackButtonObject.GetComponent<TouchDetector>();
            ApplyButtonConfig();
        }

        private void Start(){
        }

        private void Update(){
        }

        /// <summary>
        /// Unity calls this when the RectTransform's dimensions change, such as on a screen resize,
        /// so the layout is rebuilt from the stored base.
        /// </summary>
        private void OnRectTransformDimensionsChange(){
            ApplyButtonConfig();
        }

        private void ApplyButtonConfig(){
            // The snapshot is taken only once, so later offsets never stack on each other; the
            // left button's width is the size for both left and right, and the right button's
            // width is not read.
            if(baseConfig == null){
                baseAnchorPos = this.gameObject.GetComponent<RectTransform>().anchoredPosition;
                baseConfig = new TouchButtonsBaseConfig();
                
                RectTransform leftRectTransform = leftButtonObject.GetComponent<RectTransform>();
                baseConfig.leftButtonBasePos = leftRectTransform.anchoredPosition;
                baseConfig.leftRightButtonBaseSize = leftRectTransform.sizeDelta.x;
                
                RectTransform rightRectTransform = rightButtonObject.GetComponent<RectTransform>();
                baseConfig.rightButtonBasePos = rightRectTransform.anchoredPosition;
                
                RectTransform attackRectTransform = attackButtonObject.GetComponent<RectTransform>();
                baseConfig.attackButtonBasePos = attackRectTransform.anchoredPosition;
                baseConfig.attackButtonBaseSize = attackRectTransform.sizeDelta.x;
            }

            //Make sure base anchor position are fixed
            this.gameObject.GetComponent<RectTransform>().anchoredPosition = baseAnchorPos;
            
            // Layout is skipped while Singleton gives no InputManager; the base snapshot above is
            // kept for the next call.
            if(Singleton<InputManager>.Instance != null){
                Singleton<InputManager>.Instance.ApplyTouchButtonsConfig(leftButtonObject, rightButtonObject, attackButtonObject, baseConfig);
            }
        }
    }
}
