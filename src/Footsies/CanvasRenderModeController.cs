/*
 * Does nothing at runtime; its Awake method is empty.
 */
using UnityEngine;
using UnityEngine.UI;


namespace Footsies
{
    public class CanvasRenderModeController : MonoBehaviour
    {

        private void Awake()
        {
        }
    }
}
