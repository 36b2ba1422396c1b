/*
 * Asset holding an array of action definitions, creatable from Unity's asset menu.
 */
using UnityEngine;

namespace Footsies {
    [CreateAssetMenu]
    public class ActionDataContainer : ScriptableObject {
        public ActionData[] actions;
    }
}
