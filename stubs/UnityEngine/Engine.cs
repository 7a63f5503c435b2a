// Stands in for the Unity player loop: the host's controls (frames, input, prefabs, scenes) apart from Unity's own names.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace UnityHost
{
    /// <summary>
    /// Drives a headless imitation of Unity's player loop for a test host: Frame runs, in order,
    /// queued main-thread actions, due timed destroys, Start, FixedUpdate, Update, coroutines,
    /// LateUpdate, grid layout, end-of-frame coroutines, pending destroys and a pending scene load.
    /// Messages are found by reflection and cached per type and name. Activity changes go through
    /// Refresh and UpdateState, which Clone holds back while a copy is built. Reset clears the
    /// scene, queues and recorded output so the next run starts blank.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly List<Behaviour> s_behaviours = new List<Behaviour>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<Object> s_toDestroy = new List<Object>();
        private static readonly List<(Object obj, double at)> s_timedDestroys = new List<(Object, double)>();
        internal static readonly Dictionary<string, Object> s_prefabs = new Dictionary<string, Object>();
        private static readonly Dictionary<string, Action> s_scenes = new Dictionary<string, Action>();
        private static readonly ConcurrentQueue<Action> s_mainThread = new ConcurrentQueue<Action>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        private static string s_pendingScene;
        private static bool s_inFrame;
        private static int s_building;

        // What the game did that a device would show: URLs opened, native calls, vibrations, errors.
        public static readonly List<string> OpenedUrls = new List<string>();
        public static readonly List<string> AndroidCalls = new List<string>();
        public static readonly List<Exception> Exceptions = new List<Exception>();
        public static int VibrateCount { get; internal set; }
        public static bool RethrowExceptions { get; set; }
        public static string ActiveScene { get; private set; } = "";

        public static void Reset()
        {
            // OnDestroy may make new objects (a singleton asked for): those go too, and any left are marked dead.
            for (int i = 0; i < 3 && s_objects.Count > 0; i++) foreach (GameObject go in s_objects.ToArray()) DestroyNow(go);
            foreach (GameObject go in s_objects) { go.m_destroyed = true; foreach (Component c in go.m_components) c.m_destroyed = true; }
            s_objects.Clear(); s_behaviours.Clear(); s_coroutines.Clear(); s_toDestroy.Clear(); s_timedDestroys.Clear();
            s_prefabs.Clear(); s_scenes.Clear(); s_pendingScene = null; ActiveScene = "";
            while (s_mainThread.TryDequeue(out _)) { }
            OpenedUrls.Clear(); AndroidCalls.Clear(); Exceptions.Clear(); VibrateCount = 0;
            Time.Reset(); Input.Reset(); PlayerPrefs.Unload(); Resources.s_texts.Clear(); Camera.s_main = null;
            Application.s_platform = RuntimePlatform.Android;
            Application.s_reachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        }

        public static void SetPointer(Vector3 screenPos, bool held) => Input.SetPointer(screenPos, held);
        public static void PressKey(KeyCode key) => Input.PressKey(key);
        public static void RegisterPrefab(string name, Object prefab) => s_prefabs[name] = prefab;
        public static void RegisterScene(string name, Action build) => s_scenes[name] = build;
        public static void SetReachability(NetworkReachability r) => Application.s_reachability = r;
        public static void SetPlatform(RuntimePlatform p) => Application.s_platform = p;
        public static void SetScreenSize(int w, int h) { Screen.s_width = w; Screen.s_height = h; }

        // An asset template under the given name: it and everything under it never get messages.
        public static GameObject CreatePrefab(string name)
        {
            var go = new GameObject(name) { m_asset = true };
            s_prefabs[name] = go;
            return go;
        }

        public static bool IsAsset(GameObject go)
        {
            for (Transform t = go.m_transform; t != null; t = t.m_parent) if (t.gameObject.m_asset) return true;
            return false;
        }

        // The live scene's root objects, in creation order.
        public static GameObject[] Roots => s_objects.Where(g => g.m_transform.m_parent == null && !g.m_asset && !g.m_destroyed).ToArray();

        public static string GetAnimatorState(Animator a) => a.m_state;

        public static void SendApplicationPause(bool paused) { foreach (Behaviour b in Live()) Send(b, "OnApplicationPause", paused); }
        public static void SendApplicationQuit()
        {
            foreach (Behaviour b in Live()) Send(b, "OnApplicationQuit", null);
            PlayerPrefs.Save();
        }

        // The project's Script Execution Order: lower runs first, the default is 0.
        private static readonly Dictionary<Type, int> s_executionOrder = new Dictionary<Type, int>();
        public static void SetExecutionOrder(Type type, int order) => s_executionOrder[type] = order;

        private static Behaviour[] Live() => s_behaviours.Where(b => b.m_running && !b.m_destroyed)
            .OrderBy(b => s_executionOrder.TryGetValue(b.GetType(), out int order) ? order : 0).ToArray();

        // One frame of the player loop.
        public static void Frame(float deltaTime)
        {
            s_inFrame = true;
            try
            {
                Time.Advance(deltaTime);
                Input.BeginFrame();
                while (s_mainThread.TryDequeue(out Action a)) Guard(a);
                foreach (var (obj, at) in s_timedDestroys.ToArray())
                    if (Time.s_time >= at) { s_timedDestroys.Remove((obj, at)); Destroy(obj, 0); }
                RunStarts();
                // FixedUpdate runs exactly once per frame here, whatever deltaTime is, where Unity
                // runs it zero or more times per frame on its fixed timestep.
                foreach (Behaviour b in Live()) if (b.m_started) Send(b, "FixedUpdate", null);
                foreach (Behaviour b in Live()) if (b.m_started) Send(b, "Update", null);
                ResumeCoroutines(false);
                foreach (Behaviour b in Live()) if (b.m_started) Send(b, "LateUpdate", null);
                foreach (GridLayoutGroup g in Live().OfType<GridLayoutGroup>()) g.Layout();
                ResumeCoroutines(true);
                ProcessDestroys();
                if (s_pendingScene != null) RunScene();
            }
            finally { s_inFrame = false; }
        }

        private static void RunStarts()
        {
            Behaviour[] pending;
            while ((pending = Live().Where(b => !b.m_started).ToArray()).Length > 0)
                foreach (Behaviour b in pending)
                {
                    if (b.m_started || !b.m_running) continue;
                    b.m_started = true;
                    Send(b, "Start", null);
                }
        }

        internal static void RunOnMainThread(Action a) => s_mainThread.Enqueue(a);

        internal static void LoadScene(string name)
        {
            if (!s_scenes.ContainsKey(name)) { Debug.LogError($"Scene '{name}' couldn't be loaded: not registered by the host."); return; }
            s_pendingScene = name;
            // Outside a frame the scene is built at once, and inside one it is built at the end of
            // the same frame; Unity's LoadScene finishes in the next frame.
            if (!s_inFrame) RunScene();
        }

        private static void RunScene()
        {
            string name = s_pendingScene;
            s_pendingScene = null;
            foreach (GameObject go in Roots) if (!go.m_keepOnLoad) DestroyNow(go);
            ActiveScene = name;
            s_scenes[name]();
        }

        internal static void KeepOnLoad(Object obj)
        {
            GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go != null) go.m_transform.root.gameObject.m_keepOnLoad = true;
        }

        // ---- messages ----

        private static MethodInfo Find(Type type, string name, bool withArg)
        {
            if (s_methods.TryGetValue((type, name + withArg), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == (withArg ? 1 : 0));
            return s_methods[(type, name + withArg)] = m;
        }

        // Calls the message by name, with the argument if the method takes one; false when there is none.
        internal static bool Send(Behaviour b, string name, object arg, bool fromSendMessage = false)
        {
            Type t = b.GetType();
            MethodInfo m = arg != null ? Find(t, name, true) ?? Find(t, name, false) : Find(t, name, false) ?? (fromSendMessage ? Find(t, name, true) : null);
            if (m == null) return false;
            try
            {
                object r = m.Invoke(b, m.GetParameters().Length == 1 ? new[] { arg } : null);
                if (r is IEnumerator e && b is MonoBehaviour mb) StartCoroutine(mb, e);
            }
            catch (TargetInvocationException ex) { Report(ex.InnerException); }
            catch (ArgumentException ex) { Report(ex); }
            return true;
        }

        private static void Guard(Action a)
        {
            try { a(); } catch (Exception ex) { Report(ex); }
        }

        internal static void Report(Exception ex)
        {
            Exceptions.Add(ex);
            Debug.LogException(ex);
            if (RethrowExceptions) throw new Exception("Exception in game code", ex);
        }

        // Brings each behaviour under the object to the state its activity asks for.
        internal static void Refresh(GameObject go)
        {
            if (s_building > 0 || go == null) return;
            foreach (Component c in go.m_components.ToArray()) if (c is Behaviour b) UpdateState(b);
            foreach (Transform t in go.m_transform.m_children.ToArray()) Refresh(t.gameObject);
        }

        internal static void UpdateState(Behaviour b)
        {
            if (s_building > 0 || b.m_destroyed) return;
            GameObject go = b.gameObject;
            bool live = go.activeInHierarchy && !IsAsset(go);
            if (live && !b.m_awoken)
            {
                b.m_awoken = true;
                FillReferences(b);
                Send(b, "Awake", null);
                if (b.m_destroyed || !go.activeInHierarchy) return;
            }
            if (live && b.enabled && !b.m_running)
            {
                b.m_running = true;
                Send(b, "OnEnable", null);
            }
            else if ((!live || !b.enabled) && b.m_running)
            {
                b.m_running = false;
                if (!go.activeInHierarchy && b is MonoBehaviour mb) StopAllCoroutines(mb);
                Send(b, "OnDisable", null);
            }
        }

        // ---- destroy ----

        internal static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.m_destroyed) return;
            if (t > 0) s_timedDestroys.Add((obj, Time.s_time + t));
            else if (!s_toDestroy.Contains(obj)) s_toDestroy.Add(obj);
        }

        private static void ProcessDestroys()
        {
            while (s_toDestroy.Count > 0)
            {
                Object o = s_toDestroy[0];
                s_toDestroy.RemoveAt(0);
                DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform t in go.m_transform.m_children.ToArray()) DestroyNow(t.gameObject);
                foreach (Component c in go.m_components.ToArray()) DestroyComponent(c);
                go.m_transform.m_parent?.m_children.Remove(go.m_transform);
                go.m_destroyed = go.m_transform.m_destroyed = true;
                s_objects.Remove(go);
            }
            else if (obj is Transform) Debug.LogError("Destroying the transform component is not permitted.");
            else if (obj is Component c) DestroyComponent(c);
            else obj.m_destroyed = true;
        }

        private static void DestroyComponent(Component c)
        {
            if (c is Transform || c.m_destroyed) return;
            if (c is Behaviour b)
            {
                if (b.m_running) { b.m_running = false; Send(b, "OnDisable", null); }
                if (b is MonoBehaviour mb) StopAllCoroutines(mb);
                if (b.m_awoken) Send(b, "OnDestroy", null);
                s_behaviours.Remove(b);
            }
            c.m_destroyed = true;
            c.gameObject.m_components.Remove(c);
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (owner.m_destroyed || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var co = new Coroutine { m_owner = owner, m_root = routine };
            co.m_stack.Push(routine);
            s_coroutines.Add(co);
            Step(co);
            return co;
        }

        private static void Step(Coroutine co)
        {
            while (!co.m_done)
            {
                IEnumerator top = co.m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Stop(co); Report(ex); return; }
                if (co.m_done) return;
                if (!more)
                {
                    co.m_stack.Pop();
                    if (co.m_stack.Count == 0)
                    {
                        Stop(co);
                        // Whoever waits on this one goes on in the same frame.
                        foreach (Coroutine waiter in s_coroutines.ToArray()) if (waiter.m_wait == co) Step(waiter);
                        return;
                    }
                    continue;
                }
                object cur = top.Current;
                if (cur is IEnumerator e && !(cur is CustomYieldInstruction)) { co.m_stack.Push(e); continue; }
                co.m_wait = cur;
                co.m_frame = Time.frameCount;
                if (cur is WaitForSeconds w) co.m_resumeAt = Time.s_time + w.m_seconds;
                return;
            }
        }

        private static bool Ready(Coroutine co, bool endOfFrame)
        {
            switch (co.m_wait)
            {
                case WaitForEndOfFrame _: return endOfFrame;
                case WaitForSeconds _: return !endOfFrame && co.m_frame < Time.frameCount && Time.s_time >= co.m_resumeAt;
                case CustomYieldInstruction c: return !endOfFrame && !c.keepWaiting;
                case Coroutine inner: return !endOfFrame && inner.m_done;
                // Anything unmatched, null included, resumes after Update in a later frame; there
                // is no case for waiting on a fixed-update step.
                default: return !endOfFrame && co.m_frame < Time.frameCount;
            }
        }

        private static void ResumeCoroutines(bool endOfFrame)
        {
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_done) continue;
                if (co.m_owner.m_destroyed || !co.m_owner.gameObject.activeInHierarchy) { Stop(co); continue; }
                bool ready;
                try { ready = Ready(co, endOfFrame); }
                catch (Exception ex) { Stop(co); Report(ex); continue; }
                if (ready) Step(co);
            }
        }

        private static void Stop(Coroutine co)
        {
            co.m_done = true;
            s_coroutines.Remove(co);
        }

        internal static void StopCoroutine(Coroutine co) { if (co != null) Stop(co); }
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in s_coroutines.ToArray()) if (co.m_owner == owner && co.m_root == routine) Stop(co);
        }
        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_coroutines.ToArray()) if (ReferenceEquals(co.m_owner, owner)) Stop(co);
        }

        // ---- serialised fields ----

        internal static bool IsSerialized(FieldInfo f) =>
            !f.IsStatic && !f.IsInitOnly && !f.IsLiteral && !f.IsDefined(typeof(NonSerializedAttribute))
            && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && IsSerializableType(f.FieldType);

        internal static bool IsSerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && !IsList(t.GetElementType()) && IsSerializableType(t.GetElementType());
            if (IsList(t)) { Type e = t.GetGenericArguments()[0]; return !e.IsArray && !IsList(e) && IsSerializableType(e); }
            if (t.IsValueType && t.Namespace == "UnityEngine") return true;
            return IsPlainSerializable(t);
        }

        internal static bool IsPlainSerializable(Type t) =>
            t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract && !t.IsInterface && !typeof(Delegate).IsAssignableFrom(t)
            && t.Assembly != typeof(object).Assembly && !(t.Namespace ?? "").StartsWith("System");

        internal static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (IsSerialized(f)) yield return f;
        }

        internal static object NewPlain(Type t) =>
            t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);

        private static bool IsWidget(Type t) =>
            t == typeof(GameObject) || t == typeof(Transform) || t == typeof(RectTransform) || t == typeof(Animator)
            || (t.Namespace == "UnityEngine.UI" && typeof(Component).IsAssignableFrom(t));

        // What a scene's deserialiser leaves: blank children for missing widget references, empty arrays and lists, new plain objects.
        private static void FillReferences(Behaviour b)
        {
            if (!(b is MonoBehaviour) || b.GetType().Namespace == "UnityEngine.UI") return;
            foreach (FieldInfo f in SerializedFields(b.GetType()))
            {
                object v = f.GetValue(b);
                if (v != null) { if (IsPlainSerializable(f.FieldType)) FillPlain(v, 0); continue; }
                // Unity leaves an unassigned reference null; here a child object named after the
                // field is made under the behaviour's object, and the field gets that object, its
                // Transform or a new component of the field's type.
                if (IsWidget(f.FieldType)) f.SetValue(b, BlankChild(b.gameObject, f.Name, f.FieldType));
                else if (!typeof(Object).IsAssignableFrom(f.FieldType)) f.SetValue(b, Empty(f.FieldType, 0));
            }
        }

        private static object Empty(Type t, int depth)
        {
            if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
            if (IsList(t)) return Activator.CreateInstance(t);
            if (IsPlainSerializable(t) && !t.IsValueType && depth < 8) { object o = NewPlain(t); FillPlain(o, depth + 1); return o; }
            return null;
        }

        private static void FillPlain(object o, int depth)
        {
            if (depth >= 8) return;
            foreach (FieldInfo f in SerializedFields(o.GetType()))
                if (!typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(o) == null && f.FieldType != typeof(string))
                    f.SetValue(o, Empty(f.FieldType, depth));
        }

        private static Object BlankChild(GameObject owner, string name, Type type)
        {
            var go = new GameObject(name);
            if (owner.m_transform is RectTransform || type == typeof(RectTransform) || type.Namespace == "UnityEngine.UI") MakeRect(go);
            go.m_transform.SetParent(owner.m_transform, false);
            if (type == typeof(GameObject)) return go;
            if (typeof(Transform).IsAssignableFrom(type)) return go.m_transform;
            return go.AddComponent(type);
        }

        internal static void MakeRect(GameObject go)
        {
            if (go.m_transform is RectTransform) return;
            Transform old = go.m_transform;
            var rt = new RectTransform { m_gameObject = go, m_parent = old.m_parent };
            rt.CopyFrom(old);
            rt.m_children.AddRange(old.m_children);
            foreach (Transform c in rt.m_children) c.m_parent = rt;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
            go.m_components[go.m_components.IndexOf(old)] = rt;
            go.m_transform = rt;
        }

        // ---- instantiate ----

        internal static Object Clone(Object original, Transform parent, bool worldStays)
        {
            if (original is null || original.m_destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                // Copying an Object that is neither a GameObject nor a Component gives a new
                // instance with only what its constructor or an uninitialised object leaves, where
                // Unity's Instantiate copies its serialised data.
                Object copy = (Object)NewPlain(original.GetType());
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root;
            s_building++;
            try
            {
                root = CloneTree(src, map);
                foreach (var pair in map.ToArray())
                    if (pair.Key is Component from && !(from is Transform))
                        foreach (FieldInfo f in SerializedFields(from.GetType()))
                            f.SetValue(pair.Value, CopyValue(f.GetValue(from), map, 0));
            }
            finally { s_building--; }
            root.name = src.name + "(Clone)";
            Transform rt = root.m_transform;
            rt.m_localPosition = src.m_transform.position;
            rt.m_localRotation = src.m_transform.rotation;
            if (parent != null)
            {
                if (!worldStays) rt.CopyFrom(src.m_transform);
                s_building++;
                try { rt.SetParent(parent, worldStays); } finally { s_building--; }
            }
            Refresh(root);
            return (Object)map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name) { m_activeSelf = src.m_activeSelf };
            if (src.m_transform is RectTransform) MakeRect(go);
            go.m_transform.CopyFrom(src.m_transform);
            map[src] = go;
            map[src.m_transform] = go.m_transform;
            foreach (Component c in src.m_components)
                if (!(c is Transform) && !c.m_destroyed) map[c] = go.AddComponent(c.GetType());
            foreach (Transform child in src.m_transform.m_children)
            {
                GameObject cc = CloneTree(child.gameObject, map);
                cc.m_transform.m_parent = go.m_transform;
                go.m_transform.m_children.Add(cc.m_transform);
            }
            return go;
        }

        private static object CopyValue(object v, Dictionary<object, object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out object m) ? m : o;
                case string _: return v;
                case Array a:
                    Array na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, depth), i);
                    return na;
                case IList l when IsList(v.GetType()):
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object e in l) nl.Add(CopyValue(e, map, depth));
                    return nl;
            }
            if (v.GetType().IsValueType || depth > 10) return v;
            object copy = NewPlain(v.GetType());
            foreach (FieldInfo f in SerializedFields(v.GetType())) f.SetValue(copy, CopyValue(f.GetValue(v), map, depth + 1));
            return copy;
        }
    }
}
