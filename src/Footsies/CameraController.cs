/*
 * Keeps this camera object alive across scene loads.
 */
using UnityEngine;


namespace Footsies
{
    public class CameraController : MonoBehaviour
    {

        private void Awake()
        {
            DontDestroyOnLoad(gameObject);
        }
    }
}
