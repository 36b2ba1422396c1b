/*
 * Caches the Image on its own GameObject in Awake and exposes a public BuyRemoveAds method whose
 * body performs no action.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Footsies
{
    public class RemoveAdsController : MonoBehaviour
    {
        private Image image;

        private void Awake()
        {
            image = gameObject.GetComponent<Image>();
        }

        private void Update()
        {
        }

        public void BuyRemoveAds()
        {
            
        }
    }
}
