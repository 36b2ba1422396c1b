/*
 * Resizes the window by stepping one entry through Screen.resolutions from the current size,
 * keeping the full-screen flag, and toggles full screen.
 */
using UnityEngine;

namespace Footsies
{
    /// <summary>
    /// Steps the window through the screen's resolutions and toggles full screen.
    /// </summary>
    public class ResolutionManager : Singleton<ResolutionManager>
    {
        public void ChangeResolution(bool isIncrease)
        {
            Resolution[] resolutions = Screen.resolutions;
            int index = System.Array.FindIndex(resolutions, r => r.width == Screen.width && r.height == Screen.height);
            // A size not in the list gives -1, so either direction lands on entry 0; at either end
            // the clamp leaves the index where it is.
            index = Mathf.Clamp(index + (isIncrease ? 1 : -1), 0, resolutions.Length - 1);
            Screen.SetResolution(resolutions[index].width, resolutions[index].height, Screen.fullScreen);
        }

        public void ToggleFullscreen()
        {
            Screen.fullScreen = !Screen.fullScreen;
        }

        public string getResolutionText()
        {
            return Screen.width + " x " + Screen.height;
        }
    }
}
