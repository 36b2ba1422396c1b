/*
 * Runs the training menu: on opening it selects the first entry, shows three high scores from
 * GameManager and starts a short input delay. Each frame it keeps a UI selection alive and maps
 * submit on the selected button to the same start methods the buttons call on click, so keyboard,
 * gamepad and mouse share one path. Once the delay has run out, each start method asks GameManager
 * to load a training scene and plays a menu sound; cancel or the exit button closes the menu.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Footsies{
    public class TrainingMenuController : SubMenu{
        [SerializeField] private Button FreeTrainingButton;
        [SerializeField] private Button HitConfirmButton;
        [SerializeField] private Button WhiffPunishButton;
        [SerializeField] private Button ParryButton;
        [SerializeField] private Button TutorialButton;
        [SerializeField] private Button ExitButton;
        [SerializeField] private Text HitConfirmScore;
        [SerializeField] private Text WhiffPunishScore;
        [SerializeField] private Text ParryScore;

        private GameObject lastSelectedGameObject;
        /// <summary>
        /// Counts down from 0.25 s after opening; while it is above zero, both the submit path and
        /// the click handlers do nothing, so input arriving right after opening is ignored.
        /// </summary>
        private float delayInputTimer;

        private void Awake(){
            FreeTrainingButton.onClick.AddListener(StartFreeTraining);        
            ExitButton.onClick.AddListener(OnClickExitButton);
            HitConfirmButton.onClick.AddListener(StartHitConfirmTraining);
            WhiffPunishButton.onClick.AddListener(StartWhiffPunishTraining);
            ParryButton.onClick.AddListener(StartParryTraining);
            TutorialButton.onClick.AddListener(StartTutorial);
        }

        /// <summary>
        /// Removes the listeners added in Awake.
        /// </summary>
        private void OnDestroy(){
            FreeTrainingButton.onClick.RemoveListener(StartFreeTraining);        
            ExitButton.onClick.RemoveListener(OnClickExitButton);
            HitConfirmButton.onClick.RemoveListener(StartHitConfirmTraining);
            WhiffPunishButton.onClick.RemoveListener(StartWhiffPunishTraining);
            ParryButton.onClick.RemoveListener(StartParryTraining);
            TutorialButton.onClick.RemoveListener(StartTutorial);
        }

        public override void StartMenu(){
            this.gameObject.SetActive(true);
            delayInputTimer = 0.25f;
            lastSelectedGameObject = FreeTrainingButton.gameObject;
            // Clearing the selection first makes the EventSystem treat the next call as a new
            // selection even when the free training button was already selected.
            EventSystem.current.SetSelectedGameObject(null);
            EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
            
            // Scores are read only when the menu opens.
            HitConfirmScore.text = Singleton<GameManager>.Instance.highScoreHitConfirm.ToString();
            WhiffPunishScore.text = Singleton<GameManager>.Instance.highScoreWhiffPunish.ToString();
            ParryScore.text = Singleton<GameManager>.Instance.highScoreParry.ToString();
        }

        private void Update(){
            // Reselects the last button when the selection is cleared, for example by clicking
            // empty space, so submit still has a target.
            if(EventSystem.current.currentSelectedGameObject == null){
                EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
            }else{
                lastSelectedGameObject = EventSystem.current.currentSelectedGameObject;
            }
            CheckUpdateInput();
        }

        private void CheckUpdateInput(){
            // Input is read on the same frame the delay reaches zero.
            if(delayInputTimer > 0){
                delayInputTimer -= Time.deltaTime;
                if(delayInputTimer > 0){
                    return;
                }
            }

            // Cancel closes the menu from any entry and is checked before submit.
            if(Singleton<InputManager>.Instance.IsCancelPressed()){
                CloseMenu();
                return;
            }

            bool isSubmitPressed = Singleton<InputManager>.Instance.IsSubmitPressed();

            // At most one branch runs, since each returns; with no submit, nothing happens.
            if(lastSelectedGameObject == ExitButton.gameObject && isSubmitPressed){
                CloseMenu();
                return;
            }
            
            if(lastSelectedGameObject == FreeTrainingButton.gameObject && isSubmitPressed){
                StartFreeTraining();
                return;
            }

            if(lastSelectedGameObject == HitConfirmButton.gameObject && isSubmitPressed){
                StartHitConfirmTraining();
                return;
            }

            if(lastSelectedGameObject == WhiffPunishButton.gameObject && isSubmitPressed){
                StartWhiffPunishTraining();
                return;
            }

            if(lastSelectedGameObject == ParryButton.gameObject && isSubmitPressed){
                StartParryTraining();
                return;
            }

            if(lastSelectedGameObject == TutorialButton.gameObject && isSubmitPressed){
                StartTutorial();
                return;
            }
        }

        private void OnClickExitButton(){
            if(delayInputTimer > 0){
                return;
            }
            CloseMenu();
        }

        /// <summary>
        /// This is reached from the click listener as well as from submit; CheckUpdateInput already
        /// returns during the delay, so this guard is what stops early clicks.
        /// </summary>
        private void StartFreeTraining(){
            if(delayInputTimer > 0){
                return;
            }
            Singleton<GameManager>.Instance.LoadVsFreeTrainingScene();
            Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect1);
        }

        /// <summary>
        /// Hit confirm, whiff punish, parry and tutorial follow the same pattern: delay guard,
        /// scene load through GameManager, then the MenuSelect1 sound.
        /// </summary>
        private void StartHitConfirmTraining(){
            if(delayInputTimer > 0){
                return;
            }
            Singleton<GameManager>.Instance.LoadVsHitConfirmScene();
            Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect1);
        }

        private void StartWhiffPunishTraining(){
            if(delayInputTimer > 0){
                return;
            }
            Singleton<GameManager>.Instance.LoadVsWhiffPunishScene();
            Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect1);
        }

        private void StartParryTraining(){
            if(delayInputTimer > 0){
                return;
            }
            Singleton<GameManager>.Instance.LoadVsParryScene();
            Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect1);
        }

        private void StartTutorial(){
            if(delayInputTimer > 0){
                return;
            }
            Singleton<GameManager>.Instance.LoadVsTutorialScene();
            Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect1);
        }
    }
}
