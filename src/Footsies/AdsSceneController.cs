/*
 * Scene component whose Start and Update hooks are both empty, so it does nothing.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace Footsies {
    public class AdsSceneController : MonoBehaviour {
        private void Start() {
        }

        private void Update() {
        }
    }
}
