/*
 * Shows a command list over the pause menu: selecting a command's button fills in its frame data
 * texts and plays its demo clip. Update watches the EventSystem selection and calls
 * UpdateCommandInfo whenever it changes. That call stops the video and prepares the new clip; the
 * prepare callback starts playback, and the video texture appears a few frames later.
 * OpenCommandList must be called first, because it stores the PauseController that
 * CloseCommandList notifies.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using UnityEngine.EventSystems;
using UnityEngine.Events;


namespace Footsies
{
    [System.Serializable]
    public class CommandData
    {
        public GameObject uiObject;
        public string startup;
        public string active;
        public string recovery;
        public string onHit;
        public string onBlock;
        public string onGuardBreak;
        public VideoClip demoClip;
    }

    public class CommandListController : MonoBehaviour
    {
        [SerializeField]
        private List<CommandData> commandList = new List<CommandData>();

        [SerializeField]
        private Text textStartup;
        [SerializeField]
        private Text textActive;
        [SerializeField]
        private Text textRecovery;
        [SerializeField]
        private Text textOnHit;
        [SerializeField]
        private Text textOnBlock;
        [SerializeField]
        private Text textOnGuardBreak;
        [SerializeField]
        private VideoPlayer videoPlayer;
        [SerializeField]
        private GameObject videoTexture;
        [SerializeField]
        private Button closeButton;

        private PauseController pauseController;

        float delayCloseMenuTimer;

        GameObject lastSelectedGameObject;
        /// <summary>
        /// Update calls left before the video texture is shown. It counts frames, not seconds, and
        /// zero means nothing is pending.
        /// </summary>
        int showVideoTextureWait;


        private void Awake()
        {
            closeButton.onClick.AddListener(() =>
            {
                CloseCommandList();
            });
            // Once prepared, a selected clip sets the wait and starts playing.
            videoPlayer.prepareCompleted += (VideoPlayer vid) =>
            {
                showVideoTextureWait = 5;
                videoPlayer.Play();
            };
            // When the clip reaches its end, the texture is hidden and then shown again five
            // Update calls later.
            videoPlayer.loopPointReached += (VideoPlayer vid) =>
            {
                videoTexture.SetActive(false);
                showVideoTextureWait = 5;
            };
        }

        private void Update()
        {
            if (showVideoTextureWait > 0)
            {
                showVideoTextureWait -= 1;
                if (showVideoTextureWait <= 0)
                {
                    videoTexture.SetActive(true);
                }
            }

            // Last selected lost
            if (EventSystem.current.currentSelectedGameObject == null)
            {
                EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
            }
            else
            {
                // Selected a button
                if (lastSelectedGameObject != EventSystem.current.currentSelectedGameObject)
                {
                    UpdateCommandInfo(EventSystem.current.currentSelectedGameObject);
                }

                lastSelectedGameObject = EventSystem.current.currentSelectedGameObject;
            }

            if (delayCloseMenuTimer > 0)
            {
                delayCloseMenuTimer -= Time.deltaTime;
            }

            // Cancel presses in the 0.25 s after opening are dropped by CloseCommandList's own
            // check.
            if (InputManager.Instance.IsCancelPressed())
            {
                CloseCommandList();
            }
        }

        public void OpenCommandList(PauseController pause)
        {
            gameObject.SetActive(true);
            pauseController = pause;
            
            delayCloseMenuTimer = 0.25f;

            // With an empty list nothing is selected and the info texts stay as they were.
            if (commandList.Count > 0)
            {
                EventSystem.current.SetSelectedGameObject(commandList[0].uiObject);
                lastSelectedGameObject = commandList[0].uiObject;
                UpdateCommandInfo(commandList[0].uiObject);
            }
        }

        public void CloseCommandList()
        {
            // Ignored until the open delay runs out; the close button goes through this check too.
            if (delayCloseMenuTimer > 0)
            {
                return;
            }

            videoTexture.SetActive(false);
            videoPlayer.Stop();
            gameObject.SetActive(false);
            pauseController.NotifyCommandListClosed();
        }

        void UpdateCommandInfo(GameObject currentSelected)
        {
            // A selection with no matching entry, such as a button that is not in commandList,
            // leaves the shown info and video unchanged.
            CommandData selectedData = commandList.Find(c => c.uiObject == currentSelected);
            if (selectedData != null)
            {
                textStartup.text = selectedData.startup;
                textActive.text = selectedData.active;
                textRecovery.text = selectedData.recovery;

                textOnHit.text = selectedData.onHit;
                textOnBlock.text = selectedData.onBlock;
                textOnGuardBreak.text = selectedData.onGuardBreak;

                // The texture stays hidden until the new clip is prepared and the frame wait in
                // Update runs out.
                videoTexture.SetActive(false);
                videoPlayer.Stop();
                videoPlayer.clip = selectedData.demoClip;
                videoPlayer.Prepare();
            }
        }
    }
}
