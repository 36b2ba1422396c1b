/*
 * Shows a banner image for the latest hit type for a fixed time, then hides it. SetHitInfo, called
 * from outside, sets the Image's sprite, activates the object and refills the shared timer. Update
 * drains that timer each frame and deactivates the object once it reaches zero. Nothing changes
 * while GameManager's background text setting is off.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Footsies
{
    public class HitInfoController : MonoBehaviour
    {
        [SerializeField] Sprite spriteCounter;
        [SerializeField] Sprite spritePunish;
        [SerializeField] Sprite spriteFootsies;
        [SerializeField] Sprite spriteBreak;
        [SerializeField] Sprite spriteConfirm;
        [SerializeField] Sprite spriteRaw;
        [SerializeField] Sprite spriteFail;
        private Image hitInfoImage;
        /// <summary>
        /// Seconds left before the banner hides; SetHitInfo refills it and Update drains it.
        /// </summary>
        private float timer;
        /// <summary>Seconds a banner stays up.</summary>
        private float showTime = 1f;
        void Awake()
        {
        }
        void Update()
        {
            // Unity calls Update only while the object is active, so the countdown stops once the
            // banner is hidden. With showTime 1 at 60 fps, the banner lasts about 60 frames.
            timer -= Time.deltaTime;
            if (timer <= 0f)
            {
                gameObject.SetActive(false);
            }
        }
        /// <summary>
        /// Picks the banner sprite for the given hit type and shows this object for showTime; any type
        /// without a sprite hides it.
        /// </summary>
        public void SetHitInfo(HitInfoType type)
        {
            // The Image is looked up on first use, before the early return, and later calls reuse
            // it.
            if (hitInfoImage == null)
            {
                hitInfoImage = gameObject.GetComponent<Image>();
            }
            if (GameManager.Instance.enableBackgroundText == false) return;
            // Refilling the timer before the sprite is chosen means a new hit restarts the full
            // time, even if a banner is already showing.
            timer = showTime;
            if (type == HitInfoType.Counter)
            {
                hitInfoImage.sprite = spriteCounter;
                gameObject.SetActive(true);
            }
            else if (type == HitInfoType.Punish)
            {
                hitInfoImage.sprite = spritePunish;
                gameObject.SetActive(true);
            }
            else if (type == HitInfoType.Raw)
            {
                hitInfoImage.sprite = spriteRaw;
                gameObject.SetActive(true);
            }
            else if (type == HitInfoType.Footsies)
            {
                hitInfoImage.sprite = spriteFootsies;
                gameObject.SetActive(true);
            }
            else if (type == HitInfoType.Fail)
            {
                hitInfoImage.sprite = spriteFail;
                gameObject.SetActive(true);
            }
            else if (type == HitInfoType.GuardBreak)
            {
                hitInfoImage.sprite = spriteBreak;
                gameObject.SetActive(true);
            }
            else if (type == HitInfoType.HitConfirm)
            {
                hitInfoImage.sprite = spriteConfirm;
                gameObject.SetActive(true);
            }
            else
            {
                gameObject.SetActive(false);
            }
        }
    }
}
