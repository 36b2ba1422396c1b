// Stand-in for the Unity engine (UnityEngine.SceneManagement.SceneManager, LoadSceneMode, UnityEngine.AsyncOperation, YieldInstruction): scenes are builders the host registers per build index.
namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    // A scene operation waiting in EngineHost's queue. A load's progress climbs to 0.9 over the frames
    // after the request; the scene is then built (activated) at the end of the first frame in which
    // allowSceneActivation is true, and isDone becomes true.
    public class AsyncOperation : YieldInstruction
    {
        internal int sceneIndex;
        internal SceneManagement.LoadSceneMode mode;
        internal bool unload;
        internal bool immediate;
        internal int stepFrame = -1;

        public bool allowSceneActivation { get; set; } = true;

        public bool isDone { get; internal set; }

        public float progress { get; internal set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }

    public static class SceneManager
    {
        // Like Unity, the switch happens at the end of the current frame.
        public static void LoadScene(int sceneBuildIndex)
        {
            EngineHost.QueueSceneOp(new AsyncOperation { sceneIndex = sceneBuildIndex, mode = LoadSceneMode.Single, immediate = true });
        }

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode)
        {
            return EngineHost.QueueSceneOp(new AsyncOperation { sceneIndex = sceneBuildIndex, mode = mode });
        }

        // Destroys the objects that scene built (and those later parented under them).
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex)
        {
            return EngineHost.QueueSceneOp(new AsyncOperation { sceneIndex = sceneBuildIndex, unload = true, immediate = true });
        }
    }
}
