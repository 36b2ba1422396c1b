using UnityEngine;

namespace Footsies
{
    /// <summary>
    /// Base class of the managers that exist once (GameManager, SoundManager, GGPO, ...), reached
    /// as X.Instance or Singleton&lt;X&gt;.Instance. The instance is the live one in the scenes.
    /// </summary>
    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T instance;

        public static T Instance
        {
            get
            {
                // Unity's == also reports a destroyed object as null.
                if (instance == null)
                {
                    instance = FindObjectOfType<T>();
                }
                return instance;
            }
        }
    }
}
