/*
 * Reports through isTouching whether a pointer is over or pressing this UI element: it is set on
 * enter and cleared on exit or release, and the other drag and click callbacks do nothing. The
 * optional image is hidden at Awake, and isPause reads timer, which Awake sets to 0.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Footsies{
    public class TouchPauseController : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler, IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler, IPointerUpHandler{
        public Image image;
        public bool isTouching{
            get;
            private set;
        }

        public bool isPause{
            get{
                return timer >= 1;
            }
        }

        private float timer;

        private void Awake(){
            timer = 0;
            // The image field is optional; Unity's object truth test skips it when unassigned.
            if(image){
                image.gameObject.SetActive(false);
            }
        }

        private void Update(){
            
        }

        public void OnBeginDrag(PointerEventData eventData){
        }

        public void OnDrag(PointerEventData eventData){
        }

        public void OnEndDrag(PointerEventData eventData){
        }

        public void OnPointerClick(PointerEventData eventData){
        }

        public void OnPointerDown(PointerEventData eventData){
        }        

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
        }

        private void OnReleased(){
            isTouching = false;
        }
    }
}
