/*
 * Opens a fixed web address in the system browser when this UI object is clicked.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Footsies
{
	public class TutorialButton : MonoBehaviour, IPointerClickHandler
    {
        public void OnPointerClick(PointerEventData eventData)
        {
            Application.OpenURL("https://youtu.be/7LNmRAD_evk");
        }
    }
}
