/*
 * Base component for a menu panel. It reports itself open while its GameObject is active and
 * enabled, and on close it deactivates itself and then invokes the optional OnCloseHandler
 * callback.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Footsies
{
    
    public class SubMenu : MonoBehaviour
    {
        public Action OnCloseHandler;

        public bool isOpen
        {
            get { return this.isActiveAndEnabled; }
        }

        public virtual void StartMenu()
        {

        }

        public virtual void CloseMenu()
        {
            this.gameObject.SetActive(false);
            if (OnCloseHandler != null)
            {
                OnCloseHandler();
            }
        }

    }
}
