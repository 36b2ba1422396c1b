/*
 * Draws pressed or released sprites for one player's left, right and attack buttons, and fills the
 * attack button to show how long it has been held. With a BattleCore assigned, it mirrors that
 * battle fighter's input flags. Without one, it reads InputManager directly and publishes isLeft,
 * isRight, isAttack and holdAttackTimer for other components, such as ButtonCheckController. All
 * of this work runs in LateUpdate.
 */
using UnityEngine;
using UnityEngine.UI;


namespace Footsies
{
    public class ControlButtonDisplay : MonoBehaviour
    {
        public enum PlayerNo
        {
            One,
            Two,
        }

        [SerializeField]
        private PlayerNo player = PlayerNo.One;

        /// <summary>
        /// Optional; when it is left empty, the component reads InputManager itself.
        /// </summary>
        [SerializeField]
        private GameObject _battleCoreGameObject;

        [SerializeField]
        private GameObject leftButtonObject;
        [SerializeField]
        private GameObject rightButtonObject;
        [SerializeField]
        private GameObject attackButtonObject;

        [SerializeField]
        private Sprite spriteLeftReleased;
        [SerializeField]
        private Sprite spriteLeftPressed;
        [SerializeField]
        private Sprite spriteRightReleased;
        [SerializeField]
        private Sprite spriteRightPressed;
        [SerializeField]
        private Sprite spriteAttackReleased;
        [SerializeField]
        private Sprite spriteAttackPressed;

        private BattleCore battleCore;

        private Image imageLeft;
        private Image imageRight;
        private Image imageAttack;

        /// <summary>
        /// Set only when there is no BattleCore; with one they keep their defaults.
        /// </summary>
        public bool isLeft { get; private set; }
        public bool isRight { get; private set; }
        public bool isAttack { get; private set; }
        /// <summary>
        /// Seconds attack has been held when reading InputManager, clamped to 0 through 1 and reset
        /// to 0 on release.
        /// </summary>
        public float holdAttackTimer { get; private set; }

        void Awake()
        {
            if (_battleCoreGameObject != null)
            {
                battleCore = _battleCoreGameObject.GetComponent<BattleCore>();
            }

            // Each button object must carry an Image component.
            imageLeft = leftButtonObject.GetComponent<Image>();
            imageRight = rightButtonObject.GetComponent<Image>();
            imageAttack = attackButtonObject.GetComponent<Image>();
        }

        void Update()
        {

        }

        /// <summary>
        /// LateUpdate runs after every Update in the frame, so components that read the published
        /// properties in Update see last frame's values.
        /// </summary>
        void LateUpdate()
        {
            UpdateSprite();
        }

        private void UpdateSprite()
        {
            if (battleCore != null)
            {
                // Get status from the battle's fighter
                Fighter fighter = battleCore.fighter1;
                if (player == PlayerNo.Two)
                {
                    fighter = battleCore.fighter2;
                }

                imageLeft.sprite = fighter.isLeftPressed ? spriteLeftPressed : spriteLeftReleased;
                imageRight.sprite = fighter.isRightPressed ? spriteRightPressed : spriteRightReleased;
                imageAttack.sprite = fighter.isAttackPressed ? spriteAttackPressed : spriteAttackReleased;

                // Below a hold rate of 0.1 the button is drawn full, so a short tap doesn't show a
                // nearly empty fill.
                if (fighter.isAttackPressed && fighter.specialAttackHoldRate > 0.1f)
                {
                    imageAttack.fillAmount = fighter.specialAttackHoldRate;
                }
                else
                {
                    imageAttack.fillAmount = 1;
                }
            }
            else
            {
                isLeft = InputManager.Instance.IsCommandPressing(player == PlayerNo.One ? InputManager.Command.LEFT : InputManager.Command.LEFT_P2);
                isRight = InputManager.Instance.IsCommandPressing(player == PlayerNo.One ? InputManager.Command.RIGHT : InputManager.Command.RIGHT_P2);
                isAttack = InputManager.Instance.IsCommandPressing(player == PlayerNo.One ? InputManager.Command.ATTACK : InputManager.Command.ATTACK_P2);

                if (isAttack)
                {
                    // For example, after 0.5 s of holding the fill is 0.5; from 1 s on it stays at
                    // exactly 1, the value ButtonCheckController treats as ready.
                    holdAttackTimer += Time.deltaTime;
                }
                else
                {
                    holdAttackTimer = 0;
                }
                holdAttackTimer = Mathf.Clamp01(holdAttackTimer);

                imageLeft.sprite = isLeft ? spriteLeftPressed : spriteLeftReleased;
                imageRight.sprite = isRight ? spriteRightPressed : spriteRightReleased;
                imageAttack.sprite = isAttack ? spriteAttackPressed : spriteAttackReleased;

                if (isAttack && holdAttackTimer > 0.1f)
                {
                    imageAttack.fillAmount = holdAttackTimer;
                }
                else
                {
                    imageAttack.fillAmount = 1f;
                }
            }

        }
    }
}
