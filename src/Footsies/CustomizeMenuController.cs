/*
 * Runs the customization menu, where each of two players picks a customization slot and can edit
 * that slot's 16x8 pattern on a grid of toggle buttons. Each Update keeps a UI selection alive,
 * sends input to either the select-panel handler or the edit-panel handler depending on which
 * panel is active, and then refreshes the preview. Slot choices and stored pattern strings are
 * read from the GameManager singleton; edits are handed back through ApplyCustomizeSlot. Pattern
 * strings pack four pixels into each character, two bits per pixel, and are decoded into the grid
 * and encoded back. A preview fighter is stepped about sixty times a second and the
 * PlayerCustomizeDisplay is placed on it frame by frame.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Footsies
{
    public class CustomizeMenuController : MonoBehaviour
    {
        /// <summary>
        /// Chooses whose character sprite and customization display are shown. Slot changes set it,
        /// and so does UpdateSprite when focus moves onto a player's buttons.
        /// </summary>
        private bool isPlayerOneSelected = true;

        [SerializeField]
        private Image characterSpriteP1;
        [SerializeField]
        private Image characterSpriteP2;

        [SerializeField]
        private PlayerCustomizeDisplay customizeDisplayP1;
        [SerializeField]
        private PlayerCustomizeDisplay customizeDisplayP2;

        [SerializeField]
        private Button P1SelectButton;
        [SerializeField]
        private Image P1SelectLeft;
        [SerializeField]
        private Image P1SelectRight;
        [SerializeField]
        private Text P1SelectText;
        [SerializeField]
        private Button P1EditButton;

        [SerializeField]
        private Button P2SelectButton;
        [SerializeField]
        private Image P2SelectLeft;
        [SerializeField]
        private Image P2SelectRight;
        [SerializeField]
        private Text P2SelectText;
        [SerializeField]
        private Button P2EditButton;

        [SerializeField]
        private Button CloseButton;

        [SerializeField]
        private Sprite LeftSprite;
        [SerializeField]
        private Sprite LeftConfirmSprite;
        [SerializeField]
        private Sprite RightSprite;
        [SerializeField]
        private Sprite RightConfirmSprite;

        [SerializeField]
        private GameObject SelectPanelObject;
        [SerializeField]
        private GameObject EditPanelObject;

        [SerializeField]
        private Image PixelPanelImage;
        [SerializeField]
        private GameObject CustomizePixelButtonPrefab;
        [SerializeField]
        private Button EditApplyButton;
        [SerializeField]
        private Button EditCancelButton;

        [SerializeField]
        private Text SlotNumText;

        [SerializeField]
        private Sprite PixelImageBlack;
        [SerializeField]
        private Sprite PixelImageWhite;
        [SerializeField]
        private Sprite PixelImageNone;

        /// <summary>
        /// Filled in Awake from the arrow images, so each arrow image must carry a TouchDetector.
        /// CheckUpdateMenuInput polls them alongside keyboard left/right.
        /// </summary>
        private TouchDetector P1SelectTouchLeft;
        private TouchDetector P1SelectTouchRight;
        private TouchDetector P2SelectTouchLeft;
        private TouchDetector P2SelectTouchRight;
        /// <summary>
        /// Remembers the focused UI object so Update can restore focus when nothing is selected.
        /// The input handlers compare against it to decide which button a submit press applies to.
        /// </summary>
        private GameObject lastSelectedGameObject;

        /// <summary>
        /// Seconds for which input is ignored. It is set to 0.25 after start, open and close, and
        /// to 0.1 after a slot change or pixel toggle. The menu and edit handlers count it down
        /// only in their own mode, while OnOpenEdit, OnCloseEdit and OnClickCloseButton refuse to
        /// act until it has run out.
        /// </summary>
        private float delayInputTimer;

        /// <summary>
        /// Action and frame counters of the two preview fighters, advanced by reference in
        /// UpdateSpriteAction.
        /// </summary>
        private int p1CurrentActionID;
        private int p1CurrentActionFrame;
        private int p2CurrentActionID;
        private int p2CurrentActionFrame;

        /// <summary>
        /// Time of the next preview step. It moves forward by 1/60 s per step and allows at most
        /// one step per Update, so at lower frame rates the preview plays slower instead of
        /// skipping frames.
        /// </summary>
        private float nextGameStateTime;

        /// <summary>
        /// 16 columns by 8 rows gives 128 pixels, which at four pixels per character makes a
        /// 32-character pattern string.
        /// </summary>
        private readonly Vector2Int dimension = new Vector2Int(16, 8);
        private readonly int pixelSize = 60;
        /// <summary>
        /// All three tables are indexed [x, y] with x as the column. The value table holds the
        /// colour codes named below, and the other two hold the buttons and their pixel images.
        /// </summary>
        private Button[,] pixelButtonTable;
        private Image[,] pixelButtonImageTable;
        private uint[,] pixelButtonValueTable;

        //0:None,1:Black,2:White

        private string currentPixelCodes = string.Empty;
        /// <summary>
        /// Holds the current pattern string. Outside editing it is reloaded from the selected slot;
        /// while editing it is recomputed after every toggle, and it is what an apply stores.
        /// </summary>
        private bool isEditPlayerOne = false;

        /// <summary>
        /// Which player's slot the editor writes to. It is fixed when the editor opens and can
        /// differ from isPlayerOneSelected.
        /// </summary>
        public bool isEditing
        {
            // Editing mode is derived from the edit panel's active flag, so switching panels is
            // what switches the input handling.
            get
            {
                return EditPanelObject.activeSelf;
            }
        }

        /// <summary>
        /// Wires the buttons, builds the pixel grid under PixelPanelImage and links explicit
        /// navigation. The grid must exist before Update runs, because the edit handlers index it
        /// without checks.
        /// </summary>
        void Awake()
        {
            P1SelectTouchLeft = P1SelectLeft.GetComponent<TouchDetector>();
            P1SelectTouchRight = P1SelectRight.GetComponent<TouchDetector>();
            P2SelectTouchLeft = P2SelectLeft.GetComponent<TouchDetector>();
            P2SelectTouchRight = P2SelectRight.GetComponent<TouchDetector>();

            CloseButton.onClick.AddListener(() => { this.OnClickCloseButton(); });

            P1EditButton.onClick.AddListener(() => { this.OnOpenEdit(true); });
            P2EditButton.onClick.AddListener(() => { this.OnOpenEdit(false); });

            EditApplyButton.onClick.AddListener(() => { this.OnCloseEdit(true); });
            EditCancelButton.onClick.AddListener(() => { this.OnCloseEdit(false); });

            pixelButtonTable = new Button[dimension.x, dimension.y];
            pixelButtonImageTable = new Image[dimension.x, dimension.y];
            pixelButtonValueTable = new uint[dimension.x, dimension.y];

            // Works out the centre of the top-left cell so the grid is centred on the panel, all
            // in integer arithmetic: x = 16 * -60 / 2 + 30 = -450 and y = 8 * 60 / 2 - 30 = 210.
            // Columns then run from -450 to 450 and rows from 210 down to -210.
            float x = dimension.x * (-this.pixelSize) / 2 + this.pixelSize / 2;
            float y = dimension.y * (this.pixelSize) / 2 - this.pixelSize / 2;

            for (int y2 = 0; y2 < dimension.y; ++y2)
            {
                for (int x2 = 0; x2 < dimension.x; ++x2)
                {
                    GameObject obj = Instantiate(this.CustomizePixelButtonPrefab, this.PixelPanelImage.transform, false);
                    // Names the cell "x_y", for example "3_5" for column 3, row 5.
                    obj.name = x2.ToString() + "_" + y2.ToString();

                    var button = obj.GetComponent<Button>();
                    if (button != null)
                    {
                        button.image.rectTransform.anchoredPosition = new Vector2(
                            x + x2 * pixelSize,
                            y - y2 * pixelSize);

                        pixelButtonTable[x2, y2] = button;

                        // GetComponentsInChildren also returns the button's own Image. Skipping it
                        // makes the first child image the one whose sprite shows the pixel colour.
                        Image[] imgs = button.GetComponentsInChildren<Image>();
                        foreach (Image img in imgs)
                        {
                            if (img.gameObject != button.gameObject)
                            {
                                pixelButtonImageTable[x2, y2] = img;
                                break;
                            }
                        }

                        // The lambda captures the loop variables rather than their values. By the
                        // time a click runs, the loops have finished and it reads x2 = 16 and y2 =
                        // 8, so OnClickEditPixelButton falls back to finding the selected button.
                        button.onClick.AddListener(() => { this.OnClickEditPixelButton(x2, y2); });
                    }
                }
            }

            // Left and right wrap around within a row. Up from the top row goes to Cancel and down
            // from the bottom row goes to Apply.
            for (int y2 = 0; y2 < dimension.y; ++y2)
            {
                for (int x2 = 0; x2 < dimension.x; ++x2)
                {
                    var navigation = pixelButtonTable[x2, y2].navigation;
                    navigation.mode = Navigation.Mode.Explicit;
                    if (x2 == 0)
                    {
                        navigation.selectOnLeft = pixelButtonTable[dimension.x - 1, y2];
                    }
                    else {
                        navigation.selectOnLeft = pixelButtonTable[x2 - 1, y2];
                    }
                    navigation.selectOnRight = (x2 == (dimension.x - 1)) ? pixelButtonTable[0, y2] : pixelButtonTable[x2 + 1, y2];
                    navigation.selectOnUp = (y2 == 0) ? this.EditCancelButton : pixelButtonTable[x2, y2 - 1];
                    navigation.selectOnDown = (y2 == (dimension.y - 1)) ? this.EditApplyButton : pixelButtonTable[x2, y2 + 1];

                    pixelButtonTable[x2, y2].navigation = navigation;
                }
            }

            // Apply sits below the bottom-left pixel and Cancel below Apply. Down from Cancel
            // returns to the top-left pixel, which closes the vertical loop.
            var applyNavi = this.EditApplyButton.navigation;
            applyNavi.mode = Navigation.Mode.Explicit;
            applyNavi.selectOnUp = pixelButtonTable[0, dimension.y - 1];
            applyNavi.selectOnDown = this.EditCancelButton;
            this.EditApplyButton.navigation = applyNavi;

            var cancelNavi = this.EditCancelButton.navigation;
            cancelNavi.mode = Navigation.Mode.Explicit;
            cancelNavi.selectOnUp = this.EditApplyButton;
            cancelNavi.selectOnDown = pixelButtonTable[0, 0];
            this.EditCancelButton.navigation = cancelNavi;

            // Fills the slot labels before the first frame is drawn.
            UpdateText();
            nextGameStateTime = Time.time + 0.016666668f;
        }

        // Start is called before the first frame update
        void Start()
        {
            // Ignores menu input for the first quarter second.
            delayInputTimer = 0.25f;
            lastSelectedGameObject = P1SelectButton.gameObject;
            // Clearing the selection first makes the second call take effect even when the button
            // is already selected.
            EventSystem.current.SetSelectedGameObject(null);
            EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
            this.isPlayerOneSelected = true;
            this.UpdateCustomizeDisplay();
        }

        // Update is called once per frame
        void Update()
        {
            // Restoring the last focus keeps keyboard or gamepad navigation working after focus is
            // lost. Otherwise the remembered object is refreshed, so the handlers below see this
            // frame's selection.
            if (EventSystem.current.currentSelectedGameObject == null)
            {
                EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
            }
            else
            {
                lastSelectedGameObject = EventSystem.current.currentSelectedGameObject;
            }

            if (isEditing)
            {
                this.CheckUpdateEditInput();
            }
            else
            {
                this.CheckUpdateMenuInput();
            }

            // Both of these run every frame in both modes, so labels and preview follow changes
            // made by either handler.
            this.UpdateSprite();
            this.UpdateText();
        }

        private void UpdateText()
        {
            P1SelectText.text = Singleton<GameManager>.Instance.customizeSelectP1.ToString();
            P2SelectText.text = Singleton<GameManager>.Instance.customizeSelectP2.ToString();
        }

        private void CheckUpdateMenuInput()
        {
            // Bails out while the editor is open.
            if (this.isEditing)
            {
                return;
            }

            // Pressed-arrow sprites stay up for the delay. On the frame it runs out, the arrows
            // are reset and input is handled in that same frame.
            if (delayInputTimer > 0f)
            {
                delayInputTimer -= Time.deltaTime;
                if (delayInputTimer <= 0f)
                {
                    //Recover left,right sprite
                    this.P1SelectLeft.sprite = this.LeftSprite;
                    this.P1SelectRight.sprite = this.RightSprite;
                    this.P2SelectLeft.sprite = this.LeftSprite;
                    this.P2SelectRight.sprite = this.RightSprite;
                }
                else
                {
                    return;
                }
            }

            if (Singleton<InputManager>.Instance.IsCancelPressed())
            {
                this.OnClickCloseButton();
                return;
            }

            var submit = Singleton<InputManager>.Instance.IsSubmitPressed();
            var left = Singleton<InputManager>.Instance.IsUILeftPressed();
            var right = Singleton<InputManager>.Instance.IsUIRightPressed();

            // Submit is polled from InputManager and matched against the focused button, so each
            // handled press returns straight away and only one action happens per frame.
            if (this.lastSelectedGameObject == this.CloseButton.gameObject && submit)
            {
                this.OnClickCloseButton();
                return;
            }
            if (this.lastSelectedGameObject == this.P1EditButton.gameObject && submit)
            {
                this.OnOpenEdit(true);
                return;
            }
            if (this.lastSelectedGameObject == this.P2EditButton.gameObject && submit)
            {
                this.OnOpenEdit(false);
                return;
            }

            // && binds tighter than ||, so a touch on an arrow works whatever has focus, while the
            // keyboard left/right needs the select button to be focused. Only the first matching
            // branch of the four runs each frame.
            if (this.lastSelectedGameObject == this.P1SelectButton.gameObject && left || this.P1SelectTouchLeft.isClicking)
            {
                // The first argument is false for the left arrow and true for the right; the
                // second is true for player one.
                Singleton<GameManager>.Instance.ChangeCustomizeSelectNum(false, true);

                this.P1SelectLeft.sprite = this.LeftConfirmSprite;
                this.delayInputTimer = 0.1f;

                this.isPlayerOneSelected = true;
                this.UpdateCustomizeDisplay();

                // A touch can come while another button has focus, so focus is moved to this
                // player's select button.
                if (EventSystem.current.currentSelectedGameObject != this.P1SelectButton.gameObject)
                {
                    EventSystem.current.SetSelectedGameObject(this.P1SelectButton.gameObject);
                }
            }
            else if (this.lastSelectedGameObject == this.P1SelectButton.gameObject && right || this.P1SelectTouchRight.isClicking)
            {
                Singleton<GameManager>.Instance.ChangeCustomizeSelectNum(true, true);

                this.P1SelectRight.sprite = this.RightConfirmSprite;
                this.delayInputTimer = 0.1f;

                this.isPlayerOneSelected = true;
                this.UpdateCustomizeDisplay();

                if (EventSystem.current.currentSelectedGameObject != this.P1SelectButton.gameObject)
                {
                    EventSystem.current.SetSelectedGameObject(this.P1SelectButton.gameObject);
                }
            }
            else if (this.lastSelectedGameObject == this.P2SelectButton.gameObject && left || this.P2SelectTouchLeft.isClicking)
            {
                // Same as the player-one branches, with false as the second argument.
                Singleton<GameManager>.Instance.ChangeCustomizeSelectNum(false, false);

                this.P2SelectLeft.sprite = this.LeftConfirmSprite;
                this.delayInputTimer = 0.1f;

                this.isPlayerOneSelected = false;
                this.UpdateCustomizeDisplay();

                if (EventSystem.current.currentSelectedGameObject != this.P2SelectButton.gameObject)
                {
                    EventSystem.current.SetSelectedGameObject(this.P2SelectButton.gameObject);
                }
            }
            else if (this.lastSelectedGameObject == this.P2SelectButton.gameObject && right || this.P2SelectTouchRight.isClicking)
            {
                Singleton<GameManager>.Instance.ChangeCustomizeSelectNum(true, false);

                this.P2SelectRight.sprite = this.RightConfirmSprite;
                this.delayInputTimer = 0.1f;

                this.isPlayerOneSelected = false;
                this.UpdateCustomizeDisplay();

                if (EventSystem.current.currentSelectedGameObject != this.P2SelectButton.gameObject)
                {
                    EventSystem.current.SetSelectedGameObject(this.P2SelectButton.gameObject);
                }
            }
        }

        private void CheckUpdateEditInput()
        {
            // Unlike the menu handler, this keeps going on the frame the delay runs out.
            if (delayInputTimer > 0f)
            {
                delayInputTimer -= Time.deltaTime;
                if (delayInputTimer > 0f)
                {
                    return;
                }
            }
            if (Singleton<InputManager>.Instance.IsCancelPressed())
            {
                this.OnCloseEdit(false);
                return;
            }
            var submit = Singleton<InputManager>.Instance.IsSubmitPressed();

            if (this.lastSelectedGameObject == this.EditApplyButton.gameObject && submit)
            {
                this.OnCloseEdit(true);
                return;
            }
            if (this.lastSelectedGameObject == this.EditCancelButton.gameObject && submit)
            {
                this.OnCloseEdit(false);
                return;
            }

            // break only leaves the inner loop. At most one button can equal the remembered
            // selection, so at most one toggle happens.
            for (int y = 0; y < dimension.y; ++y)
            {
                for (int x = 0; x < dimension.x; ++x)
                {
                    if (this.lastSelectedGameObject == this.pixelButtonTable[x, y].gameObject && submit)
                    {
                        this.OnClickEditPixelButton(x, y);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Loads the player's slot pattern into the grid, swaps panels, focuses the top-left pixel
        /// and starts a 0.25 s input delay.
        /// </summary>
        private void OnOpenEdit(bool isPlayerOne)
        {
            if (this.isEditing)
            {
                return;
            }
            // Also stops a mouse click on an edit button from opening the editor during a delay.
            if (delayInputTimer > 0f)
            {
                return;
            }

            if (isPlayerOne)
            {
                // Slot value 0 is never edited directly. Opening the editor on it first switches
                // that player to Slot1, and the code is then read from the switched selection.
                if (Singleton<GameManager>.Instance.customizeSelectP1 == CustomizeSlot.Slot0)
                {
                    Singleton<GameManager>.Instance.ChangeCustomizeSelectNum(CustomizeSlot.Slot1, isPlayerOne);
                }

                // The slot string is picked by casting the selected slot to an index into the
                // player's slot array. The selection is read after any switch to Slot1 above.
                this.SetPixelButtonValueTable(Singleton<GameManager>.Instance.customizeP1Slot[(int)Singleton<GameManager>.Instance.customizeSelectP1]);
                this.SlotNumText.text = Singleton<GameManager>.Instance.customizeSelectP1.ToString();
            }
            else
            {
                if (Singleton<GameManager>.Instance.customizeSelectP2 == CustomizeSlot.Slot0)
                {
                    Singleton<GameManager>.Instance.ChangeCustomizeSelectNum(CustomizeSlot.Slot1, isPlayerOne);
                }

                this.SetPixelButtonValueTable(Singleton<GameManager>.Instance.customizeP2Slot[(int)Singleton<GameManager>.Instance.customizeSelectP2]);
                this.SlotNumText.text = Singleton<GameManager>.Instance.customizeSelectP2.ToString();
            }

            // Runs while the edit panel is still inactive, so currentPixelCodes is reloaded from
            // the slot. Apply stores that string unchanged if no pixel is toggled.
            this.UpdateCustomizeDisplay();

            isEditPlayerOne = isPlayerOne;
            this.EditPanelObject.SetActive(true);
            this.SelectPanelObject.SetActive(false);
            lastSelectedGameObject = this.pixelButtonTable[0, 0].gameObject;
            EventSystem.current.SetSelectedGameObject(null);
            EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
            // Edit input is ignored for the first 0.25 s after opening.
            this.delayInputTimer = 0.25f;

            Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect2);
        }

        /// <summary>
        /// Swaps the panels back and returns focus to the edit button that opened the editor. Only
        /// on apply does it pass currentPixelCodes to GameManager for the selected slot and play a
        /// sound.
        /// </summary>
        private void OnCloseEdit(bool isApply)
        {
            // Apply and Cancel clicks are ignored for 0.1 s after each toggle and 0.25 s after
            // opening.
            if (delayInputTimer > 0f)
            {
                return;
            }

            this.EditPanelObject.SetActive(false);
            this.SelectPanelObject.SetActive(true);
            if (this.isEditPlayerOne)
            {
                lastSelectedGameObject = this.P1EditButton.gameObject;
                EventSystem.current.SetSelectedGameObject(null);
                EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
                if (isApply)
                {
                    Singleton<GameManager>.Instance.ApplyCustomizeSlot(Singleton<GameManager>.Instance.customizeSelectP1, isEditPlayerOne, currentPixelCodes);
                    Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect1);
                }
            }
            else
            {
                lastSelectedGameObject = this.P2EditButton.gameObject;
                EventSystem.current.SetSelectedGameObject(null);
                EventSystem.current.SetSelectedGameObject(lastSelectedGameObject);
                if (isApply)
                {
                    Singleton<GameManager>.Instance.ApplyCustomizeSlot(Singleton<GameManager>.Instance.customizeSelectP2, isEditPlayerOne, currentPixelCodes);
                    Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect1);
                }
            }

            // Called with the panel already hidden, so currentPixelCodes is reread from the
            // selected slot. After a cancel the display therefore goes back to the stored pattern
            // and drops the edits.
            this.UpdateCustomizeDisplay();
            delayInputTimer = 0.25f;
        }

        /// <summary>
        /// Decodes a pattern string into the value table in row order, four pixels per character
        /// starting at the low bits. In each pair, bit 0 marks black and bit 1 marks white; both
        /// set or neither set means none. For example, character 0xE4 has pairs 00, 01, 10, 11 from
        /// low to high, which give none, black, white, none.
        /// </summary>
        private void SetPixelButtonValueTable(string codes)
        {
            int x = 0;
            int y = 0;
            // Expects at most 32 characters: a 33rd would index row 8, outside the table. A
            // shorter string leaves the later cells with their old values, and an empty one
            // changes nothing. Bits above the lowest eight are ignored.
            for (int i = 0; i < codes.Length; ++i)
            {
                var pixels = (uint)codes[i];
                for (int j = 0; j < 4; ++j)
                {
                    bool isBlack = ((pixels & 1) > 0);
                    pixels = pixels >> 1;
                    bool isWhite = ((pixels & 1) > 0);
                    pixels = pixels >> 1;

                    uint colorType = 0;
                    if (isBlack && isWhite)
                    {
                        colorType = 0;
                    }
                    else if (isBlack)
                    {
                        colorType = 1;
                    }
                    else if (isWhite)
                    {
                        colorType = 2;
                    }

                    pixelButtonValueTable[x, y] = colorType;

                    ++x;
                    if (x >= dimension.x)
                    {
                        x = 0;
                        ++y;
                    }
                }
            }
            UpdatePixelButtonImageTable();
        }

        /// <summary>
        /// Cycles one pixel through none, black, white and back to none. It re-encodes the grid and
        /// shows the result on the editing player's display.
        /// </summary>
        private void OnClickEditPixelButton(int x, int y)
        {
            // Out-of-range coordinates come from the click listeners set up in Awake. The target
            // is then taken from the current UI selection, and if no pixel button is selected
            // nothing happens.
            if (x >= dimension.x || y >= dimension.y)
            {
                bool isFind = false;
                for (int yy = 0; yy < dimension.y; yy++)
                {
                    for (int xx = 0; xx < dimension.x; xx++)
                    {
                        if (EventSystem.current.currentSelectedGameObject == this.pixelButtonTable[xx, yy].gameObject)
                        {
                            x = xx;
                            y = yy;
                            isFind = true;
                            break;
                        }
                    }
                    if (isFind)
                    {
                        break;
                    }
                }
            }
            if (x >= dimension.x || y >= dimension.y)
            {
                return;
            }

            pixelButtonValueTable[x, y] += 1;
            if (pixelButtonValueTable[x, y] > 2) pixelButtonValueTable[x, y] = 0;
            this.UpdatePixelButtonImageTable();
            // Holds off Apply, Cancel and the next keyboard toggle for 0.1 s.
            this.delayInputTimer = 0.1f;

            // Kept in currentPixelCodes, so OnCloseEdit(true) applies exactly what is shown.
            currentPixelCodes = ComputePixelCodes();
            if (isEditPlayerOne)
            {
                this.customizeDisplayP1.ApplyPixels(currentPixelCodes);
            }
            else
            {
                this.customizeDisplayP2.ApplyPixels(currentPixelCodes);
            }
        }

        private void OnClickCloseButton()
        {
            // Blocked while editing and during the input delay.
            if (this.isEditing)
            {
                return;
            }
            if (delayInputTimer > 0f)
            {
                return;
            }

            //Go to title menu
            Singleton<GameManager>.Instance.LoadTitleScene();

            Singleton<SoundManager>.Instance.playSE(SEType.MenuSelect2);
        }

        private void UpdatePixelButtonImageTable()
        {
            for (int y = 0; y < dimension.y; ++y)
            {
                for (int x = 0; x < dimension.x; ++x)
                {
                    // Values outside 0 to 2 leave the sprite as it is. Decoding and toggling
                    // produce only 0 to 2.
                    if (pixelButtonValueTable[x, y] == 0)
                    {
                        this.pixelButtonImageTable[x, y].sprite = PixelImageNone;
                    }
                    else if (pixelButtonValueTable[x, y] == 1)
                    {
                        this.pixelButtonImageTable[x, y].sprite = PixelImageBlack;
                    }
                    else if (pixelButtonValueTable[x, y] == 2)
                    {
                        this.pixelButtonImageTable[x, y].sprite = PixelImageWhite;
                    }
                }
            }
        }

        /// <summary>
        /// Shows a pattern on the display of whichever player is selected. Outside editing it first
        /// reloads the pattern from that player's selected slot; while editing it keeps the edited
        /// string.
        /// </summary>
        private void UpdateCustomizeDisplay()
        {
            if (!isEditing)
            {
                // The other player's display keeps whatever it last received.
                if (isPlayerOneSelected)
                {
                    currentPixelCodes = Singleton<GameManager>.Instance.customizeP1Slot[(int)Singleton<GameManager>.Instance.customizeSelectP1];
                }
                else
                {
                    currentPixelCodes = Singleton<GameManager>.Instance.customizeP2Slot[(int)Singleton<GameManager>.Instance.customizeSelectP2];
                }
            }

            if (isPlayerOneSelected)
            {
                this.customizeDisplayP1.ApplyPixels(currentPixelCodes);
            }
            else
            {
                this.customizeDisplayP2.ApplyPixels(currentPixelCodes);
            }
        }

        private void UpdateSprite()
        {
            // Focus on a player's select or edit button switches the shown player. Focus anywhere
            // else, such as the close button, keeps the previous player.
            if (EventSystem.current.currentSelectedGameObject == this.P1SelectButton.gameObject ||
                EventSystem.current.currentSelectedGameObject == this.P1EditButton.gameObject)
            {
                if (!isPlayerOneSelected)
                {
                    this.isPlayerOneSelected = true;
                    this.UpdateCustomizeDisplay();
                }
            }
            else if (
                EventSystem.current.currentSelectedGameObject == this.P2SelectButton.gameObject ||
                EventSystem.current.currentSelectedGameObject == this.P2EditButton.gameObject)
            {
                if (isPlayerOneSelected)
                {
                    this.isPlayerOneSelected = false;
                    this.UpdateCustomizeDisplay();
                }
            }

            // Only the selected player's character sprite is visible, but both previews keep being
            // stepped below.
            this.characterSpriteP1.gameObject.SetActive(this.isPlayerOneSelected);
            this.characterSpriteP2.gameObject.SetActive(!this.isPlayerOneSelected);

            //Time Advance
            if (Time.time >= nextGameStateTime)
            {
                //VisualizeUpdateFighterSprite
                UpdateSpriteAction(characterSpriteP1, ref p1CurrentActionID, ref p1CurrentActionFrame, true);
                UpdateSpriteAction(characterSpriteP2, ref p2CurrentActionID, ref p2CurrentActionFrame, false);

                //Update CustomizeDisplay position
                this.UpdateCustomizeDisplayPosition(customizeDisplayP1, p1CurrentActionID, p1CurrentActionFrame - 1, true);
                this.UpdateCustomizeDisplayPosition(customizeDisplayP2, p2CurrentActionID, p2CurrentActionFrame - 1, false);

                nextGameStateTime += 0.016666668f;
            }
        }

        /// <summary>
        /// Steps one preview fighter by one frame using the first fighter data for both players.
        /// Any action other than idle or the two attacks is forced to idle, and a finished attack
        /// also goes back to idle.
        /// </summary>
        private void UpdateSpriteAction(Image fighterSprite, ref int currentActionID, ref int currentActionFrame, bool isPlayerOne)
        {
            var fighterData = Singleton<GameManager>.Instance.fighterDataList[0];
            var isEnd = currentActionFrame >= fighterData.actions[currentActionID].frameCount;
            if (currentActionID == Fighter.ACTION_N_ATTACK || currentActionID == Fighter.ACTION_B_ATTACK)
            {
                if (isEnd)
                {
                    currentActionID = Fighter.ACTION_IDLE;
                    currentActionFrame = 0;
                }
            }
            else if (currentActionID != Fighter.ACTION_IDLE)
            {
                currentActionID = Fighter.ACTION_IDLE;
                currentActionFrame = 0;
            }

            // When no motion data exists for the frame, the previous sprite stays on screen.
            Sprite sprite = GetCurrentMotionSprite(fighterData, currentActionID, currentActionFrame);
            if (sprite != null)
            {
                fighterSprite.sprite = sprite;
            }

            // Player two's sprite is mirrored by turning it 180 degrees around Y, except during
            // action 520.
            if (!isPlayerOne)
            {
                if (currentActionID == 520)
                {
                    fighterSprite.transform.localEulerAngles = new Vector3(0, 0, 0);
                }
                else
                {
                    fighterSprite.transform.localEulerAngles = new Vector3(0, 180, 0);
                }
            }

            // Reaching the end sends attacks and the B special back to idle at frame 0. Other
            // actions jump back to their loopFromFrame, so idle loops forever.
            currentActionFrame += 1;
            isEnd = currentActionFrame >= fighterData.actions[currentActionID].frameCount;
            if (isEnd)
            {
                if (currentActionID == Fighter.ACTION_N_ATTACK ||
                    currentActionID == Fighter.ACTION_B_ATTACK ||
                    currentActionID == Fighter.ACTION_B_SPECIAL)
                {
                    currentActionID = Fighter.ACTION_IDLE;
                    currentActionFrame = 0;
                }
                else
                {
                    currentActionFrame = fighterData.actions[currentActionID].loopFromFrame;
                }
            }
        }

        //Visualize CharacterSprite

        private Sprite GetCurrentMotionSprite(FighterData fighterData, int actionID, int actionFrame)
        {
            // Returns null when the action has no motion data for the frame; otherwise it returns
            // the sprite of the referenced motion.
            MotionFrameData motionFrameData = fighterData.actions[actionID].GetMotionData(actionFrame);
            if (motionFrameData == null)
            {
                return null;
            }

            return fighterData.motionData[motionFrameData.motionID].sprite;
        }

        /// <summary>
        /// Moves and rotates a customization display to the first item entry of the current motion
        /// frame. Player two gets an extra 180 degrees around Y to match the mirrored sprite. It
        /// does nothing when the frame has no motion data or the item is null.
        /// </summary>
        public void UpdateCustomizeDisplayPosition(PlayerCustomizeDisplay customizeDisplay, int actionID, int actionFrame, bool isPlayerOne)
        {
            var fighterData = Singleton<GameManager>.Instance.fighterDataList[0];
            MotionFrameData motionData = fighterData.actions[actionID].GetMotionData(actionFrame);

            if (motionData == null)
            {
                return;
            }

            if (customizeDisplay != null)
            {
                var itemData = fighterData.motionData[motionData.motionID].itemDataList[0];
                if (itemData != null)
                {
                    customizeDisplay.rectTransform.anchoredPosition = itemData.offset;
                    customizeDisplay.rectTransform.localEulerAngles = itemData.rotation;
                    if (isPlayerOne == false)
                    {
                        customizeDisplay.rectTransform.localEulerAngles += new Vector3(0, 180, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Encodes the grid back into a pattern string: each row gives 16 / 4 = 4 characters and 8
        /// rows give 32, the format SetPixelButtonValueTable reads.
        /// </summary>
        private string ComputePixelCodes()
        {
            string pixelCodes = string.Empty;
            for (int y = 0; y < dimension.y; ++y)
            {
                for (int x = 0; x < dimension.x; x += 4)
                {
                    //Color Compute = 0:None,1:Black,2:White
                    //Color to bit
                    //None  : 1 1
                    //Black : 1 0
                    //White : 0 1

                    uint pixelValue = 0;
                    // Pairs are ORed in from pixel x+3 down to x and shifted left between steps,
                    // so pixel x ends up in the lowest two bits. For example, black, white, none,
                    // none gives 3, then 12 | 3 = 15, then 60 | 2 = 62, then 248 | 1 = 249, and
                    // 249 decodes back to the same four pixels.
                    for (int i = 3; i >= 0; --i)
                    {
                        if (pixelButtonValueTable[x + i, y] == 0)
                        {
                            // None is written as both bits set, so the encoder never produces a 00
                            // pair. Every character stays in the range 0 to 255.
                            pixelValue |= 3;
                        }
                        else
                        {
                            pixelValue |= pixelButtonValueTable[x + i, y];
                        }

                        if (i > 0)
                        {
                            pixelValue = pixelValue << (2);
                        }
                    }

                    pixelCodes += ((char)pixelValue).ToString();
                }
            }

            return pixelCodes;
        }
    }
}
