// Stand-in for Unity's engine, written from this project's calls: the player loop (lifecycle messages, frames,
// coroutines, destroys, scene loads) and EngineHost, the host's part's handle on it (what Unity's player and
// scene files would do).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>What the host's part calls: register scenes, run frames, start over.</summary>
    public static class EngineHost
    {
        public static bool QuitRequested => Engine._quitRequested;

        /// <summary>Registers a scene by name; build indices follow the order of registration.</summary>
        public static int AddScene(string name, Action build)
        {
            Engine._scenes.Add((name, build));
            return Engine._scenes.Count - 1;
        }

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Step(float dt) => Engine.Step(dt);

        /// <summary>Destroys every object and forgets scenes, time, input and cached prefs: a fresh start.</summary>
        public static void Reset() => Engine.Reset();
    }

    internal static class Engine
    {
        internal static readonly List<(string name, Action build)> _scenes = new List<(string, Action)>();
        internal static int _activeScene = -1;
        internal static bool _quitRequested;

        static readonly List<GameObject> _objects = new List<GameObject>();
        static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        static readonly List<Object> _pendingDestroy = new List<Object>();
        static int _pendingScene = -1;

        static readonly Dictionary<(Type, string), MethodInfo> _methodCache = new Dictionary<(Type, string), MethodInfo>();

        internal static IEnumerable<GameObject> Objects() => _objects.ToArray();

        internal static void Register(GameObject go) => _objects.Add(go);

        // ---------------- messages ----------------

        static MethodInfo Find(Type type, string name)
        {
            if (_methodCache.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            _methodCache[(type, name)] = m;
            return m;
        }

        static object Send(MonoBehaviour mb, string message)
        {
            var m = Find(mb.GetType(), message);
            if (m == null) return null;
            try
            {
                return m.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError($"{e.InnerException?.GetType().Name}: {e.InnerException?.Message}\n{e.InnerException?.StackTrace}");
                return null;
            }
        }

        /// <summary>
        /// DefaultExecutionOrder only sorts Awake and OnEnable in this stub; Step runs Start,
        /// Update and LateUpdate in object and component order, whereas Unity orders those by
        /// execution order too.
        /// </summary>
        static int Order(MonoBehaviour mb) =>
            mb.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;

        static void Collect(GameObject go, List<MonoBehaviour> into)
        {
            foreach (var c in go._components)
                if (c is MonoBehaviour mb && !mb._destroyed) into.Add(mb);
            foreach (var child in go._transform._children.ToArray())
                if (child._gameObject.activeSelf) Collect(child._gameObject, into);
        }

        internal static void Activate(List<MonoBehaviour> list)
        {
            foreach (var mb in list.OrderBy(Order).ToList())
            {
                if (mb._destroyed || !mb._gameObject.activeInHierarchy) continue;
                if (!mb._awoken)
                {
                    mb._awoken = true;
                    Send(mb, "Awake");
                }
                if (mb.enabled && !mb._onEnabled && mb._gameObject.activeInHierarchy)
                {
                    mb._onEnabled = true;
                    Send(mb, "OnEnable");
                }
            }
        }

        static void Disable(MonoBehaviour mb)
        {
            StopCoroutines(mb);
            if (!mb._onEnabled) return;
            mb._onEnabled = false;
            Send(mb, "OnDisable");
        }

        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            var list = new List<MonoBehaviour>();
            Collect(go, list);
            if (nowActive) Activate(list);
            else foreach (var mb in list) Disable(mb);
        }

        internal static void EnabledChanged(MonoBehaviour mb, bool enabled)
        {
            if (enabled) Activate(new List<MonoBehaviour> { mb });
            else if (mb._onEnabled)
            {
                mb._onEnabled = false;
                Send(mb, "OnDisable");
            }
        }

        static bool Runs(MonoBehaviour mb) => !mb._destroyed && mb._awoken && mb.enabled && mb._gameObject.activeInHierarchy;

        // ---------------- coroutines ----------------

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (!owner._gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
                return null;
            }
            var c = new Coroutine { _owner = owner };
            c._stack.Push(routine);
            _coroutines.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var c in _coroutines)
                if (c._owner == (object)owner) c._done = true;
        }

        static void Advance(Coroutine c)
        {
            c._lastFrame = Time.frameCount;
            while (!c._done)
            {
                var top = c._stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogError($"{e.GetType().Name}: {e.Message}\n{e.StackTrace}");
                    c._done = true;
                    return;
                }
                if (c._done) return;
                if (!moved)
                {
                    c._stack.Pop();
                    if (c._stack.Count == 0) c._done = true;
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    c._stack.Push(nested);
                    continue;
                }
                c._wait = y;
                if (y is WaitForSeconds w) c._resumeTime = Time.time + w._seconds;
                return;
            }
        }

        static void RunCoroutines()
        {
            foreach (var c in _coroutines.ToArray())
            {
                if (c._done || c._lastFrame == Time.frameCount) continue;
                if (c._owner._destroyed || !c._owner._gameObject.activeInHierarchy) { c._done = true; continue; }
                // Any other yield, including WaitForEndOfFrame and WaitForFixedUpdate, resumes in
                // the next frame's coroutine pass after Update; Unity resumes those at the end of
                // the frame or after the physics step.
                bool ready = c._wait switch
                {
                    WaitForSeconds _ => Time.time >= c._resumeTime,
                    Coroutine other => other._done,
                    _ => true
                };
                if (ready) Advance(c);
            }
            _coroutines.RemoveAll(c => c._done);
        }

        // ---------------- frames ----------------

        internal static void Step(float dt)
        {
            // There is no FixedUpdate or physics step here and no cap on dt; Unity limits
            // deltaTime by Time.maximumDeltaTime.
            Time.frameCount++;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;

            var behaviours = AllBehaviours();
            foreach (var mb in behaviours)
            {
                if (!Runs(mb) || mb._started) continue;
                mb._started = true;
                if (Send(mb, "Start") is IEnumerator routine) StartCoroutine(mb, routine);
            }
            foreach (var mb in behaviours)
                if (mb._started && Runs(mb)) Send(mb, "Update");
            RunCoroutines();
            foreach (var mb in behaviours)
                if (mb._started && Runs(mb)) Send(mb, "LateUpdate");

            foreach (var src in AudioSource._all.ToArray()) src.Advance(dt);

            EndOfFrame();
            Input.EndFrame();
        }

        static List<MonoBehaviour> AllBehaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in _objects.ToArray())
                foreach (var c in go._components)
                    if (c is MonoBehaviour mb) list.Add(mb);
            return list;
        }

        static void EndOfFrame()
        {
            while (_pendingDestroy.Count > 0)
            {
                var batch = _pendingDestroy.ToArray();
                _pendingDestroy.Clear();
                foreach (var o in batch) DestroyNow(o);
            }

            if (_pendingScene >= 0)
            {
                int next = _pendingScene;
                _pendingScene = -1;
                // Every root object is destroyed on a scene load; Unity's single-mode load keeps
                // objects marked with DontDestroyOnLoad.
                foreach (var go in _objects.ToArray())
                    if (go._transform._parent == null) DestroyNow(go);
                _activeScene = next;
                _scenes[next].build();
            }
        }

        internal static void RequestScene(int index)
        {
            if (index < 0 || index >= _scenes.Count)
            {
                Debug.LogError($"Scene with build index {index} couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            _pendingScene = index;
        }

        internal static int SceneIndex(string name) => _scenes.FindIndex(s => s.name == name);

        internal static void Destroy(Object obj)
        {
            if (!Object.IsNull(obj)) _pendingDestroy.Add(obj);
        }

        static void DestroyNow(Object o)
        {
            if (o._destroyed) return;
            if (o is GameObject go)
            {
                foreach (var child in go._transform._children.ToArray()) DestroyNow(child._gameObject);
                foreach (var c in go._components.ToArray()) DestroyComponent(c);
                go._transform._parent?._children.Remove(go._transform);
                go._transform._parent = null;
                go._transform._destroyed = true;
                go._destroyed = true;
                _objects.Remove(go);
            }
            else if (o is Transform t) DestroyNow(t._gameObject);
            else if (o is Component c)
            {
                DestroyComponent(c);
                c._gameObject._components.Remove(c);
            }
            else o._destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c is Transform) return;
            if (c is MonoBehaviour mb)
            {
                Disable(mb);
                if (mb._awoken) Send(mb, "OnDestroy");
            }
            if (c is AudioSource src) AudioSource._all.Remove(src);
            c._destroyed = true;
        }

        internal static void Reset()
        {
            foreach (var go in _objects.ToArray())
                if (go._transform._parent == null) DestroyNow(go);
            _objects.Clear();
            _coroutines.Clear();
            _pendingDestroy.Clear();
            _scenes.Clear();
            _activeScene = -1;
            _pendingScene = -1;
            _quitRequested = false;
            AudioSource._all.Clear();
            Time.Reset();
            Input.EndFrame();
            Input.Reset();
            PlayerPrefs.Forget();
        }

        // ---------------- Instantiate ----------------

        internal static Object Clone(Object original, Transform parent, bool world, Vector3 position, Quaternion rotation)
        {
            GameObject root = original as GameObject ?? (original as Component)?._gameObject;
            // Only GameObjects and Components can be copied here; Unity's Instantiate also clones
            // other objects such as ScriptableObjects and materials.
            if (root == null) throw new NotSupportedException("Instantiate takes a GameObject or a Component here.");

            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(root, map);
            copy.name = root.name + "(Clone)";

            foreach (var pair in map.ToArray())
                if (pair.Key is Component src && !(src is Transform)) CopyFields(src, pair.Value, map);

            copy._transform.SetParent(parent, false);
            if (world)
            {
                copy._transform.position = position;
                copy._transform.rotation = rotation;
            }
            copy.SetActive(root.activeSelf);
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { tag = src.tag };
            go.SetActiveSilently(false);
            map[src] = go;
            foreach (var c in src._components)
            {
                if (c is Transform t)
                {
                    if (t is RectTransform) go._transform.ReplaceWithRect();
                    go._transform.CopyLocal(t);
                    map[t] = go._transform;
                    continue;
                }
                var clone = (Component)Activator.CreateInstance(c.GetType());
                go.Attach(clone);
                map[c] = clone;
            }
            foreach (var child in src._transform._children)
            {
                var childCopy = CloneTree(child._gameObject, map);
                childCopy._transform._parent = go._transform;
                go._transform._children.Add(childCopy._transform);
                childCopy.SetActiveSilently(child._gameObject.activeSelf);
            }
            return go;
        }

        static bool IsEngineType(Type t) => t.Assembly == typeof(Engine).Assembly;

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            if (src is Behaviour b) ((Behaviour)dst).SetEnabledSilently(b.enabled);
            for (var t = src.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour)
                 && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                bool engine = IsEngineType(t);
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType) || f.IsInitOnly && !engine) continue;
                    if (!engine && !(f.IsPublic || f.IsDefined(typeof(SerializeField))) || f.IsNotSerialized) continue;
                    // Public generic fields of project types are copied even when they are
                    // dictionaries; Unity's serializer skips dictionaries, so in Unity a clone
                    // keeps the field's initializer instead.
                    if (!engine && f.FieldType.IsClass && f.FieldType != typeof(string) && !typeof(Object).IsAssignableFrom(f.FieldType)
                        && !f.FieldType.IsArray && !f.FieldType.IsGenericType && !f.FieldType.IsSerializable) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map, engine));
                }
            }
        }

        static object CopyValue(object value, Dictionary<Object, Object> map, bool engine)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string _:
                    return value;
                case Array array:
                    var newArray = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) newArray.SetValue(CopyValue(array.GetValue(i), map, engine), i);
                    return newArray;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) newList.Add(CopyValue(item, map, engine));
                    return newList;
                case IDictionary dict:
                    var newDict = (IDictionary)Activator.CreateInstance(value.GetType());
                    foreach (DictionaryEntry e in dict) newDict[e.Key] = CopyValue(e.Value, map, engine);
                    return newDict;
            }
            var type = value.GetType();
            if (type.IsValueType || engine || !type.IsSerializable) return value;
            var copy = Activator.CreateInstance(type);
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                    f.SetValue(copy, CopyValue(f.GetValue(value), map, false));
            return copy;
        }
    }
}
