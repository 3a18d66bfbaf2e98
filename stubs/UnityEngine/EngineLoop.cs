// Stand-in for Unity's player loop, which the real engine runs natively: it keeps the live objects, calls
// Awake/OnEnable/Start/FixedUpdate/Update/OnDisable/OnDestroy, steps coroutines once a frame (nested
// IEnumerators run inside their parent), carries out Destroy at the end of the frame and loads the scene
// that SceneManager.LoadScene asked for. The host example and the tests call Frame().
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<GameObject> Roots = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        static readonly List<Object> DestroyQueue = new List<Object>();
        internal static bool BuildingAsset;
        internal static string PendingScene;

        /// <summary>Seconds of unscaled time one frame takes.</summary>
        public static float FrameSeconds = 0.05f;

        /// <summary>Every root object of the loaded scenes, the kept ones (DontDestroyOnLoad) included.</summary>
        public static IReadOnlyList<GameObject> RootObjects => Roots;

        internal static void Register(MonoBehaviour mb)
        {
            if (mb.gameObject.isAsset || mb.registered) return;
            mb.registered = true;
            Behaviours.Add(mb);
            if (mb.gameObject.activeInHierarchy) Wake(mb);
        }

        static void Wake(MonoBehaviour mb)
        {
            if (!mb.awoken) { mb.awoken = true; mb.Call("Awake"); }
            if (mb.enabled && !mb.destroyed) mb.Call("OnEnable");
        }

        static IEnumerable<MonoBehaviour> Tree(GameObject go) =>
            go.components.OfType<MonoBehaviour>().Concat(go.transform.children.ToList().SelectMany(c => Tree(c.gameObject)));

        internal static void Activated(GameObject go)
        {
            foreach (var mb in Tree(go).ToList())
                if (mb.registered && mb.gameObject.activeInHierarchy) Wake(mb);
        }

        internal static void Deactivated(GameObject go)
        {
            foreach (var mb in Tree(go).ToList())
                if (mb.registered && mb.awoken && mb.enabled && mb.gameObject.activeSelf) mb.Call("OnDisable");
        }

        internal static void QueueDestroy(Object o) => DestroyQueue.Add(o);

        static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                bool active = go.activeInHierarchy;
                foreach (var c in go.components.ToList()) DestroyComponent(c, active);
                go.destroyed = true;
                if (go.transform.parent != null) go.transform.parent.children.Remove(go.transform);
                Roots.Remove(go);
            }
            else if (o is Component comp)
            {
                DestroyComponent(comp, comp.gameObject.activeInHierarchy);
                comp.gameObject.components.Remove(comp);
            }
            else o.destroyed = true;
        }

        static void DestroyComponent(Component c, bool active)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb && mb.awoken)
            {
                if (active && mb.enabled) mb.Call("OnDisable");
                mb.Call("OnDestroy");
            }
            c.destroyed = true;
            if (c is MonoBehaviour m) Behaviours.Remove(m);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine");
            if (!owner.gameObject.activeInHierarchy)
                throw new InvalidOperationException("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            Step(c);
            if (!c.done) Coroutines.Add(c);
            return c;
        }

        static void Step(Coroutine c)
        {
            while (true)
            {
                if (c.waitingOn != null) { if (!c.waitingOn.done) return; c.waitingOn = null; }
                if (c.stack.Count == 0) { c.done = true; return; }
                var top = c.stack.Peek();
                bool has;
                try { has = top.MoveNext(); }
                catch (Exception e) { Debug.LogError("Coroutine failed: " + e); c.done = true; return; }
                if (!has) { c.stack.Pop(); continue; }
                var cur = top.Current;
                if (cur is IEnumerator nested) { c.stack.Push(nested); continue; }
                if (cur is Coroutine other) { c.waitingOn = other; continue; }
                // Any other yielded value, null or a wait object alike, resumes the coroutine on
                // the next frame; Unity instead holds WaitForSeconds and similar instructions for
                // their time.
                return;
            }
        }

        /// <summary>Runs one frame of the player loop.</summary>
        public static void Frame()
        {
            // Time advances by the fixed FrameSeconds on every call, so deltaTime and unscaledTime
            // here count frames rather than real time as in Unity.
            Time.unscaledDeltaTime = FrameSeconds;
            Time.deltaTime = FrameSeconds * Time.timeScale;
            Time.unscaledTime += FrameSeconds;
            var live = Behaviours.ToList();
            foreach (var mb in live)
                if (Alive(mb) && !mb.started) { mb.started = true; mb.Call("Start"); }
            // FixedUpdate runs exactly once per frame here, where Unity runs it zero or more times
            // per frame on its own fixed timestep.
            foreach (var mb in live) if (Alive(mb) && mb.started) mb.Call("FixedUpdate");
            foreach (var mb in live) if (Alive(mb) && mb.started) mb.Call("Update");
            foreach (var c in Coroutines.ToList())
            {
                if (c.owner.destroyed || !c.owner.gameObject.activeInHierarchy) c.done = true;
                else Step(c);
            }
            Coroutines.RemoveAll(c => c.done);
            FinishFrame();
            Input.EndFrame();
        }

        static bool Alive(MonoBehaviour mb) => !mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy;

        static void FinishFrame()
        {
            while (DestroyQueue.Count > 0)
            {
                var batch = DestroyQueue.ToList();
                DestroyQueue.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
            if (PendingScene == null) return;
            string scene = PendingScene;
            PendingScene = null;
            foreach (var go in Roots.Where(r => !r.dontDestroy).ToList()) DestroyNow(go);
            SceneManagement.SceneManager.active = scene;
            GameAssets.BuildScene(scene);
        }

        /// <summary>
        /// Loads a scene the way the game starts: the scene's objects are replaced, kept ones
        /// (DontDestroyOnLoad) stay, and running coroutines end (their finally blocks run).
        /// </summary>
        public static void Boot(string scene)
        {
            foreach (var c in Coroutines)
                foreach (var e in c.stack) (e as IDisposable)?.Dispose();
            Coroutines.Clear();
            DestroyQueue.Clear();
            Time.timeScale = 1f;
            SceneManagement.SceneManager.LoadScene(scene);
            FinishFrame();
        }

        internal static Object LoadAsset(string path)
        {
            BuildingAsset = true;
            try { return GameAssets.Load(path); }
            finally { BuildingAsset = false; }
        }
    }
}
