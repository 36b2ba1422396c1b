using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Footsies
{
    /// <summary>
    /// The result screen at the end of an offline match. BattleCore calls InitResult on the first
    /// Result frame (it shows the screen), UpdateFlag on every Result frame, and EndResult once the
    /// round state has left Result (it hides the screen). REMATCH restarts the match in the same
    /// scene with GameState.InitRound, so the battle stats keep counting (against the rollback AI,
    /// BattleCore then starts a new session with a new GameState); in arcade mode after a
    /// win it reads NEXT and goes to the next stage, and after the lost match that ends a survival
    /// run it reads NEXT and shows the run's end screen. TITLE ends the screen without a rematch,
    /// and BattleCore then leaves for the title.
    /// BattleCore holds two instances, two views of the same screen: a choice made on either
    /// counts for both and is carried out once.
    /// </summary>
    public class ResultController : MonoBehaviour
    {
        [SerializeField] Text resultText = null;
        [SerializeField] Button rematchButton = null;
        [SerializeField] Button titleButton = null;

        /// <summary>Seconds before submit, cancel, left/right and clicks count, so attacks mashed at the KO do not choose.</summary>
        const float INPUT_DELAY = 1.0f;

        enum Choice
        {
            None,
            Rematch,
            Title,
        }

        // Shared by the two views.
        static Choice choice = Choice.None;
        static bool isChoiceDone;

        float delayInputTimer;
        bool isRematchSelected;
        Button shownSelection;

        public bool isEnded { get { return choice != Choice.None; } }
        public bool isRematch { get { return choice == Choice.Rematch; } }

        void Awake()
        {
            if (rematchButton != null) rematchButton.onClick.AddListener(OnClickRematch);
            if (titleButton != null) titleButton.onClick.AddListener(OnClickTitle);
        }

        void OnDestroy()
        {
            if (rematchButton != null) rematchButton.onClick.RemoveListener(OnClickRematch);
            if (titleButton != null) titleButton.onClick.RemoveListener(OnClickTitle);
        }

        public void InitResult()
        {
            gameObject.SetActive(true);
            choice = Choice.None;
            isChoiceDone = false;
            delayInputTimer = INPUT_DELAY;
            isRematchSelected = true;
            shownSelection = null;
        }

        /// <summary>
        /// Shows the score, reads the menu keys and carries out a choice made on either view.
        /// </summary>
        public void UpdateFlag(GameState gs)
        {
            if (isChoiceDone)
            {
                // The rematch has already restarted the match; the other view has nothing to add.
                return;
            }

            bool p1Won = gs.fighter1RoundWon > gs.fighter2RoundWon;
            if (resultText != null)
            {
                resultText.text = (p1Won ? "1P" : "2P") + " WIN\n" + gs.fighter1RoundWon + " - " + gs.fighter2RoundWon;
            }
            if (rematchButton != null)
            {
                Text label = rematchButton.GetComponentInChildren<Text>();
                if (label != null)
                {
                    label.text = IsArcadeNext(p1Won) || IsSurvivalEnd(p1Won) ? "NEXT" : IsArcade() ? "CONTINUE" : "REMATCH";
                }
            }

            if (delayInputTimer > 0f)
            {
                delayInputTimer -= Time.deltaTime;
            }
            else if (choice == Choice.None)
            {
                InputManager input = Singleton<InputManager>.Instance;
                if (input != null)
                {
                    if (input.IsUILeftPressed() || input.IsUIRightPressed())
                    {
                        isRematchSelected = !isRematchSelected;
                    }
                    if (input.IsSubmitPressed())
                    {
                        choice = isRematchSelected ? Choice.Rematch : Choice.Title;
                    }
                    else if (input.IsCancelPressed())
                    {
                        choice = Choice.Title;
                    }
                }
            }

            Button selected = isRematchSelected ? rematchButton : titleButton;
            if (choice == Choice.None && selected != shownSelection && selected != null && EventSystem.current != null)
            {
                // The cursor shows the choice that submit takes.
                EventSystem.current.SetSelectedGameObject(selected.gameObject);
                shownSelection = selected;
            }

            if (choice == Choice.Rematch && !isChoiceDone)
            {
                isChoiceDone = true;
                if (IsArcadeNext(p1Won))
                {
                    Singleton<GameManager>.Instance.AdvanceArcadeMode();
                }
                else if (IsSurvivalEnd(p1Won))
                {
                    Singleton<GameManager>.Instance.LoadArcadeEndScene();
                }
                else
                {
                    gs.InitRound();
                }
            }
        }

        public void EndResult()
        {
            gameObject.SetActive(false);
        }

        void OnClickRematch()
        {
            if (choice == Choice.None && delayInputTimer <= 0f)
            {
                choice = Choice.Rematch;
            }
        }

        void OnClickTitle()
        {
            if (choice == Choice.None && delayInputTimer <= 0f)
            {
                choice = Choice.Title;
            }
        }

        static bool IsArcade()
        {
            GameManager gm = Singleton<GameManager>.Instance;
            return gm != null && gm.isArcadeMode;
        }

        static bool IsArcadeNext(bool p1Won)
        {
            return p1Won && IsArcade();
        }

        /// <summary>A survival run ends with its first lost match.</summary>
        static bool IsSurvivalEnd(bool p1Won)
        {
            GameManager gm = Singleton<GameManager>.Instance;
            return !p1Won && gm != null && (gm.isSurvival || gm.isArcadeSurvival);
        }
    }
}
