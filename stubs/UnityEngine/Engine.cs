// Stand-in for the Unity engine's player loop (EngineHost, Coroutine, the main-thread SynchronizationContext): what the host drives, one frame at a time.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitFor;
        internal int resumeFrame;
        internal bool done;
    }

    // Queued continuations run on the frame thread, drained once per frame.
    sealed class FrameContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
        internal int threadId = -1;

        public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Environment.CurrentManagedThreadId == threadId)
            {
                d(state);
                return;
            }
            using var done = new ManualResetEventSlim();
            Exception error = null;
            Post(_ =>
            {
                try { d(state); }
                catch (Exception e) { error = e; }
                finally { done.Set(); }
            }, null);
            done.Wait();
            if (error != null) throw error;
        }

        public override SynchronizationContext CreateCopy() => this;

        internal void Pump()
        {
            for (int n = queue.Count; n > 0 && queue.TryDequeue(out var item); n--)
            {
                try
                {
                    item.Item1(item.Item2);
                }
                catch (Exception e)
                {
                    Debug.LogError("Exception in an async continuation: " + e);
                }
            }
        }
    }

    public static class EngineHost
    {
        enum Msg { Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit }

        internal const int DontDestroyScene = -1;

        // False: RunFrame does not sleep to Application.targetFrameRate (tests).
        public static bool pacing = true;
        // Set by Application.Quit.
        public static bool quitRequested;
        // The scene objects created at run time go to (the last Single load).
        public static int activeSceneIndex { get; private set; }

        internal static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly Dictionary<int, Action> builders = new Dictionary<int, Action>();
        static readonly HashSet<int> loadedScenes = new HashSet<int>();
        static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<AsyncOperation> sceneOps = new List<AsyncOperation>();
        static readonly Dictionary<Type, MethodInfo[]> messageCache = new Dictionary<Type, MethodInfo[]>();
        static FrameContext context = new FrameContext();
        static List<GameObject> building;
        static int buildingScene;
        static double lastFrameStart = -1, lastFrameEnd;

        // The builder creates scene buildIndex's objects; everything created while it runs belongs to
        // that scene and gets no message until it returns (then Awake/OnEnable, as after a scene load).
        public static void RegisterScene(int buildIndex, Action build)
        {
            Install();
            builders[buildIndex] = build;
        }

        public static IEnumerable<GameObject> Roots => objects.Where(g => g.rect.parentT is null).ToArray();

        public static IEnumerable<GameObject> AllObjects => objects.ToArray();

        // Build index of the scene an object belongs to (-1: DontDestroyOnLoad).
        public static int SceneOf(GameObject gameObject) => ((RectTransform)gameObject.transform.root).go.scene;

        public static IEnumerable<int> LoadedScenes => loadedScenes.ToArray();

        public static void RunFrame()
        {
            Install();
            double now = clock.Elapsed.TotalSeconds;
            int fps = Application.targetFrameRate;
            // Only the time spent running frames counts: a wait between frames (the player reading
            // its next command) is left out, as Unity's frames would have gone on meanwhile.
            double delta = lastFrameStart < 0 ? 1.0 / (fps > 0 ? fps : 60) : lastFrameEnd - lastFrameStart;
            lastFrameStart = now;
            Time.deltaTime = Time.captureFramerate > 0 ? 1f / Time.captureFramerate : (float)Math.Min(delta, 1.0 / 3.0);
            Time.time += Time.deltaTime;
            Time.frameCount++;
            InputSystem.Keyboard.BeginFrame();
            InputSystem.Gamepad.BeginFrame();

            ProcessSceneOps();
            for (bool any = true; any;)
            {
                any = false;
                foreach (MonoBehaviour b in behaviours.ToArray())
                {
                    if (!b.started && b.enableCalled && !b.destroyed)
                    {
                        b.started = true;
                        any = true;
                        Send(b, Msg.Start);
                    }
                }
            }
            foreach (MonoBehaviour b in behaviours.ToArray()) if (b.started && b.enableCalled && !b.destroyed) Send(b, Msg.Update);
            RunCoroutines();
            context.Pump();
            foreach (MonoBehaviour b in behaviours.ToArray()) if (b.started && b.enableCalled && !b.destroyed) Send(b, Msg.LateUpdate);
            ProcessDestroys();
            ProcessSceneOps();

            if (pacing && Application.targetFrameRate > 0)
            {
                double until = now + 1.0 / Application.targetFrameRate;
                for (double left = until - clock.Elapsed.TotalSeconds; left > 0; left = until - clock.Elapsed.TotalSeconds)
                {
                    if (left > 0.002) Thread.Sleep((int)((left - 0.001) * 1000));
                    else Thread.Yield();
                }
            }
            lastFrameEnd = clock.Elapsed.TotalSeconds;
        }

        // OnApplicationQuit on every live behaviour, then everything is destroyed.
        public static void Shutdown()
        {
            Install();
            foreach (MonoBehaviour b in behaviours.ToArray()) if (b.awoken && !b.destroyed) Send(b, Msg.OnApplicationQuit);
            DestroyAll();
            context.Pump();
        }

        // Destroys everything and forgets scenes, queued work and the clock, so a test can boot fresh.
        public static void Reset()
        {
            Install();
            DestroyAll();
            builders.Clear();
            loadedScenes.Clear();
            sceneOps.Clear();
            coroutines.Clear();
            pendingDestroy.Clear();
            building = null;
            activeSceneIndex = 0;
            quitRequested = false;
            lastFrameStart = -1;
            Time.deltaTime = 0f;
            Time.time = 0f;
            Time.frameCount = 0;
            clock.Restart();
            Application.targetFrameRate = 60;
            PlayerPrefs.Reload();
            context = new FrameContext();
            Install();
        }

        static void Install()
        {
            context.threadId = Environment.CurrentManagedThreadId;
            if (SynchronizationContext.Current != context) SynchronizationContext.SetSynchronizationContext(context);
        }

        static void DestroyAll()
        {
            foreach (GameObject g in objects.ToArray()) if (g.rect.parentT is null) DestroyNow(g);
            ProcessDestroys();
        }

        internal static void Register(GameObject g)
        {
            objects.Add(g);
            g.loading = building != null;
            g.scene = building != null ? buildingScene : activeSceneIndex;
            building?.Add(g);
        }

        // Message lookup: the most derived parameterless method of that name, any accessibility.
        static void Send(MonoBehaviour b, Msg msg)
        {
            if (!messageCache.TryGetValue(b.GetType(), out MethodInfo[] methods))
            {
                methods = new MethodInfo[8];
                foreach (Msg m in Enum.GetValues<Msg>())
                {
                    for (Type t = b.GetType(); t != null && t != typeof(MonoBehaviour) && methods[(int)m] == null; t = t.BaseType)
                    {
                        methods[(int)m] = t.GetMethod(m.ToString(), BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    }
                }
                messageCache[b.GetType()] = methods;
            }
            MethodInfo method = methods[(int)msg];
            if (method == null) return;
            try
            {
                object result = method.Invoke(b, null);
                if (result is IEnumerator routine && msg == Msg.Start) b.StartCoroutine(routine);
            }
            catch (Exception e)
            {
                Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Debug.LogError("Exception in " + b.GetType().Name + "." + msg + " on '" + b.name + "': " + inner);
            }
        }

        // Awake once, then OnEnable if enabled and still active.
        internal static void Awaken(MonoBehaviour b)
        {
            if (!b.awoken)
            {
                b.awoken = true;
                Send(b, Msg.Awake);
            }
            if (b.enabledFlag && !b.enableCalled && !b.destroyed && b.go.activeInHierarchy)
            {
                b.enableCalled = true;
                Send(b, Msg.OnEnable);
            }
        }

        internal static void Disable(MonoBehaviour b)
        {
            if (b.enableCalled)
            {
                b.enableCalled = false;
                Send(b, Msg.OnDisable);
            }
        }

        internal static void HierarchyChanged(GameObject g, bool wasActive)
        {
            if (g.loading || wasActive == g.activeInHierarchy) return;
            if (wasActive) DeactivateTree(g);
            else ActivateTree(g);
        }

        internal static void ActivateTree(GameObject g)
        {
            if (g.loading || !g.activeInHierarchy) return;
            foreach (Component c in g.components.ToArray()) if (c is MonoBehaviour b && !b.destroyed) Awaken(b);
            foreach (Transform child in g.rect.children.ToArray()) ActivateTree(child.go);
        }

        static void DeactivateTree(GameObject g)
        {
            foreach (Component c in g.components.ToArray()) if (c is MonoBehaviour b) Disable(b);
            foreach (Transform child in g.rect.children.ToArray()) DeactivateTree(child.go);
        }

        internal static void QueueDestroy(Object obj)
        {
            if (!pendingDestroy.Contains(obj)) pendingDestroy.Add(obj);
        }

        static void ProcessDestroys()
        {
            while (pendingDestroy.Count > 0)
            {
                Object[] batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
            objects.RemoveAll(g => g.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
        }

        // OnDisable for every enabled script in the tree, then OnDestroy for every awoken one.
        static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is Transform)
            {
                Debug.LogError("Destroying the transform component is not allowed; destroy the GameObject instead.");
                return;
            }
            var tree = new List<GameObject>();
            var parts = new List<Component>();
            if (o is GameObject root)
            {
                Object.Collect(root, tree);
                foreach (GameObject g in tree) parts.AddRange(g.components);
            }
            else if (o is Component single) parts.Add(single);
            foreach (Component c in parts) if (c is MonoBehaviour b) Disable(b);
            foreach (Component c in parts) if (c is MonoBehaviour b && b.awoken && !b.destroyed) Send(b, Msg.OnDestroy);
            o.destroyed = true;
            foreach (Component c in parts) c.destroyed = true;
            foreach (GameObject g in tree) g.destroyed = true;
            if (o is GameObject destroyedRoot) destroyedRoot.rect.parentT?.children.Remove(destroyedRoot.rect);
            else if (o is Component component) component.go.components.Remove(component);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        static void Step(Coroutine co)
        {
            while (co.stack.Count > 0)
            {
                IEnumerator top = co.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogError("Exception in a coroutine of " + co.owner.GetType().Name + ": " + e);
                    break;
                }
                if (!more)
                {
                    co.stack.Pop();
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                // Any yielded value other than an IEnumerator, an AsyncOperation or a Coroutine
                // resumes on the next frame, so a yielded object does no waiting of its own,
                // unlike Unity, where WaitForSeconds waits out its time and WaitForEndOfFrame
                // resumes at the end of the same frame.
                co.waitFor = yielded is AsyncOperation || yielded is Coroutine ? yielded : null;
                co.resumeFrame = Time.frameCount + 1;
                return;
            }
            co.done = true;
        }

        static void RunCoroutines()
        {
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.owner.destroyed || !co.owner.go.activeInHierarchy)
                {
                    co.done = true;
                    continue;
                }
                bool ready = co.waitFor switch
                {
                    AsyncOperation op => op.isDone,
                    Coroutine other => other.done,
                    _ => Time.frameCount >= co.resumeFrame,
                };
                if (ready)
                {
                    co.waitFor = null;
                    Step(co);
                }
            }
            coroutines.RemoveAll(co => co.done);
        }

        internal static AsyncOperation QueueSceneOp(AsyncOperation op)
        {
            sceneOps.Add(op);
            return op;
        }

        // Runs queued scene operations in order. An async load advances its progress once per frame and
        // holds the queue at 0.9 until allowSceneActivation is true.
        static void ProcessSceneOps()
        {
            while (sceneOps.Count > 0)
            {
                AsyncOperation op = sceneOps[0];
                if (!op.immediate && op.progress < 0.9f)
                {
                    if (op.stepFrame == Time.frameCount) break;
                    op.stepFrame = Time.frameCount;
                    // Progress is a fixed 0.45 per frame rather than real loading work, unlike
                    // Unity, where progress follows the load. From 0 it reads 0.45 after the first
                    // step and 0.9 after the second, so a non-immediate load is ready to activate
                    // on its second processed frame at the earliest.
                    op.progress = Math.Min(0.9f, op.progress + 0.45f);
                }
                if (!op.immediate && (op.progress < 0.9f || !op.allowSceneActivation)) break;
                sceneOps.RemoveAt(0);
                if (op.unload)
                {
                    DestroyScene(op.sceneIndex);
                    loadedScenes.Remove(op.sceneIndex);
                    if (activeSceneIndex == op.sceneIndex && loadedScenes.Count > 0) activeSceneIndex = loadedScenes.First();
                }
                else
                {
                    if (op.mode == LoadSceneMode.Single)
                    {
                        DestroyScene(null);
                        loadedScenes.Clear();
                        activeSceneIndex = op.sceneIndex;
                    }
                    loadedScenes.Add(op.sceneIndex);
                    Build(op.sceneIndex);
                }
                op.progress = 1f;
                op.isDone = true;
                ProcessDestroys();
            }
        }

        // The roots of one scene, or (null) of every scene but DontDestroyOnLoad.
        static void DestroyScene(int? index)
        {
            foreach (GameObject g in objects.ToArray()) if (g.rect.parentT is null && g.scene != DontDestroyScene && (index == null || g.scene == index)) DestroyNow(g);
            ProcessDestroys();
        }

        static void Build(int index)
        {
            if (!builders.TryGetValue(index, out Action build))
            {
                // An index with no builder still counts as loaded: it is added to the loaded
                // scenes and the operation completes, and only a warning is logged. Unity instead
                // refuses to load a build index that is not in the build settings.
                Debug.LogWarning("No scene builder registered for build index " + index + "; the scene is empty.");
                return;
            }
            var built = new List<GameObject>();
            building = built;
            buildingScene = index;
            try
            {
                build();
            }
            catch (Exception e)
            {
                Debug.LogError("Building scene " + index + " failed: " + e);
            }
            finally
            {
                building = null;
            }
            foreach (GameObject g in built) g.loading = false;
            foreach (GameObject g in built) ActivateTree(g);
        }
    }
}
