/*
 * Shows one of two logo sprites on the Image of the same GameObject, starting with the turbo
 * sprite in Awake. When isTurboToggleOnClick is set in the inspector, each pointer click swaps
 * between the turbo and normal sprites.
 */
using Footsies.FGNetworking;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Footsies
{
    public class LogoChanger : MonoBehaviour, IPointerClickHandler
    {
        [SerializeField]
        private Sprite LogoNormal;
        [SerializeField]
        private Sprite LogoTurbo;
        
        [SerializeField]
        private bool isTurboToggleOnClick;

        private Image ImageComp;

        private bool isTurbo = false;

        private void Awake()
        {
            ImageComp = GetComponent<Image>();
            SetTurbo(true);
        }

        /// <summary>
        /// Keeps isTurbo and the shown sprite in step, and every sprite change in this class goes
        /// through here.
        /// </summary>
        private void SetTurbo(bool isOn)
        {
            if (isOn)
            {
                isTurbo = true;
                ImageComp.sprite = LogoTurbo;
            }
            else
            {
                isTurbo = false;
                ImageComp.sprite = LogoNormal;
            }
        }
        
        public void OnPointerClick(PointerEventData eventData)
        {
            if (isTurboToggleOnClick)
            {
                // Toggles from isTurbo, so it depends on SetTurbo having recorded the current
                // state.
                SetTurbo(!isTurbo);
            }
        }
    }
}
