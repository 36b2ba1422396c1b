/*
 * Tracks pointer state on one UI image for the touch controls. isTouching holds while a pointer is
 * over or pressing the image. isClicking is raised for one Update after a completed click. The
 * image swaps between optional default and touch sprites as isTouching changes.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Footsies{
    public class TouchDetector : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler, IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler, IPointerUpHandler{
        [SerializeField] private Sprite spriteDefault;
        [SerializeField] private Sprite spriteOnTouch;
        private Image image;

        public bool isTouching{
            get;
            private set;
        }

        public bool isClicking{
            get;
            private set;
        }

        /// <summary>
        /// Set by the click callback and turned into isClicking on this component's next Update.
        /// </summary>
        private bool clickEvent;

        private void Awake(){
            image = this.gameObject.GetComponent<Image>();
            // With no default sprite assigned, the image keeps the sprite it already has.
            if(spriteDefault != null){
                image.sprite = spriteDefault;
            }
        }

        /// <summary>
        /// Example: a click sets clickEvent; the next Update sets isClicking and clears clickEvent,
        /// and the Update after that resets isClicking, so each click shows as true for one frame.
        /// </summary>
        private void Update(){
            if(clickEvent){
                isClicking = true;
                clickEvent = false;
            }else if(isClicking){
                isClicking = false;
            }
        }

        public void OnBeginDrag(PointerEventData eventData){
        }

        public void OnDrag(PointerEventData eventData){
        }

        public void OnEndDrag(PointerEventData eventData){
        }

        public void OnPointerClick(PointerEventData eventData){
            clickEvent = true;
        }

        public void OnPointerDown(PointerEventData eventData){
        }        

        /// <summary>
        /// Touching starts on enter rather than pointer down, so a pointer sliding onto the image
        /// also counts; exit and release both end it.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData){
            OnPressed();
        }        

        public void OnPointerExit(PointerEventData eventData){
            OnReleased();
        }

        public void OnPointerUp(PointerEventData eventData){
            OnReleased();
        }

        private void OnPressed(){
            isTouching = true;
            if(spriteOnTouch != null){
                image.sprite = spriteOnTouch;
            }
        }

        private void OnReleased(){
            isTouching = false;
            
            if(spriteDefault != null){
                image.sprite = spriteDefault;
            }
        }

        private void AddNewDebugText(string s){
        }

        private bool IsCollideWithImage(Vector2 position){
            var corners = new Vector3[4];
            image.rectTransform.GetWorldCorners(corners);
            var minX = corners[0].x;
            var maxX = corners[2].x;
            if (maxX < minX){
                minX = corners[2].x;
                maxX = corners[0].x;
            }
            var minY = corners[0].y;
            var maxY = corners[2].y;
            if (maxY < minY){
                minY = corners[2].y;
                maxY = corners[0].y;
            }

            if (position.x >= minX && position.x <= maxX && position.y >= minY && position.y <= maxY){
                return true;
            }
            return false;
        }
    }
}
