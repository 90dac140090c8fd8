// Stand-in for Unity's player loop. Unity is not here, so the host (example/) drives the frames:
// Engine.RunFrame runs one frame, Engine.Run runs frames for some seconds of game time. It also
// holds what Unity's editor would hold: the registered scenes, the Addressables catalogue, the
// layer names and the player's input for the coming frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace UnityEngine
{
    public static class Engine
    {
        /// <summary>
        /// Every frame advances game time by exactly this step, whereas Unity's frame time follows
        /// the real frame rate.
        /// </summary>
        public const float FrameTime = 0.02f;

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly List<Task> pendingRequests = new List<Task>();
        internal static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        internal static readonly List<(string name, bool additive)> sceneLoads = new List<(string, bool)>();
        internal static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        internal static readonly Dictionary<string, int> layers = new Dictionary<string, int>();
        internal static bool buildingAssets;
        internal static List<MonoBehaviour> sceneAwake;
        internal static double time;
        internal static double fixedTime;
        internal static float deltaTime = FrameTime;
        internal static int frameCount;

        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public static IEnumerable<GameObject> RootObjects
        {
            get { return objects.Where(o => o.transform.parentT == null).ToList(); }
        }

        public static void RegisterScene(string name, Action build)
        {
            scenes[name] = build;
        }

        /// <summary>Builds an asset outside any scene (a prefab or clip) and adds it to the Addressables catalogue.</summary>
        public static void RegisterAsset(string key, Func<Object> build)
        {
            buildingAssets = true;
            try
            {
                assets[key] = build();
            }
            finally
            {
                buildingAssets = false;
            }
        }

        public static void SetLayerName(int layer, string name)
        {
            layers[name] = layer;
        }

        /// <summary>The pointer and buttons for the next frame; the keys are held for that frame only.</summary>
        public static void SetInput(Vector3 mousePosition, bool down, bool held, bool up, params KeyCode[] keys)
        {
            Input.mousePosition = mousePosition;
            Input.down = down;
            Input.held = held || down;
            Input.up = up;
            Input.keys = new HashSet<KeyCode>(keys);
        }

        public static void Reset()
        {
            foreach (var go in objects.ToList())
            {
                DestroyNow(go);
            }
            objects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            pendingDestroy.Clear();
            sceneLoads.Clear();
            scenes.Clear();
            assets.Clear();
            layers.Clear();
            time = fixedTime = 0;
            frameCount = 0;
            SetInput(Vector3.zero, false, false, false);
            RenderSettings.fog = false;
        }

        public static void Run(float seconds)
        {
            double end = time + seconds - FrameTime / 2;
            while (time < end)
            {
                RunFrame();
            }
        }

        public static void RunFrame()
        {
            frameCount++;
            time += FrameTime;
            deltaTime = FrameTime;
            // Each frame blocks for up to 30 seconds of real time until the pending requests
            // finish, whereas in Unity a request runs on across frames without holding any frame
            // back.
            Task.WaitAll(pendingRequests.ToArray(), TimeSpan.FromSeconds(30));
            pendingRequests.RemoveAll(t => t.IsCompleted);

            var loads = sceneLoads.ToList();
            sceneLoads.Clear();
            foreach (var load in loads)
            {
                BuildScene(load.name, load.additive);
            }

            foreach (var behaviour in Live())
            {
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Send(behaviour, "Start");
                }
            }

            while (fixedTime + Time.fixedDeltaTime <= time + 1e-6)
            {
                fixedTime += Time.fixedDeltaTime;
                deltaTime = Time.fixedDeltaTime;
                foreach (var behaviour in Live().Where(b => b.started))
                {
                    Call(behaviour, ref behaviour.fixedUpdate, "FixedUpdate");
                }
            }
            deltaTime = FrameTime;

            foreach (var behaviour in Live().Where(b => b.started))
            {
                Call(behaviour, ref behaviour.update, "Update");
            }

            foreach (var coroutine in coroutines.ToList())
            {
                if (coroutine.done || !coroutine.owner)
                {
                    coroutine.done = true;
                }
                else if (frameCount >= coroutine.resumeFrame && (coroutine.wait == null || coroutine.wait()))
                {
                    Step(coroutine);
                }
            }
            coroutines.RemoveAll(c => c.done);

            foreach (var behaviour in Live().Where(b => b.started))
            {
                Call(behaviour, ref behaviour.lateUpdate, "LateUpdate");
            }

            var destroy = pendingDestroy.ToList();
            pendingDestroy.Clear();
            foreach (var obj in destroy)
            {
                DestroyNow(obj);
            }
            SetInput(Input.mousePosition, false, false, false);
        }

        private static List<MonoBehaviour> Live()
        {
            return behaviours.Where(b => !b.destroyed && b.awakened && b.enabled && b.gameObject.activeInHierarchy).ToList();
        }

        private static void BuildScene(string name, bool additive)
        {
            if (!scenes.TryGetValue(name, out var build))
            {
                Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            if (!additive)
            {
                // Every object is destroyed, including any that Unity would keep across loads
                // through DontDestroyOnLoad.
                foreach (var go in objects.ToList())
                {
                    DestroyNow(go);
                }
            }
            sceneAwake = new List<MonoBehaviour>();
            try
            {
                build();
            }
            finally
            {
                var awake = sceneAwake;
                sceneAwake = null;
                foreach (var behaviour in awake)
                {
                    TryAwake(behaviour);
                }
            }
        }

        internal static void TryAwake(MonoBehaviour behaviour)
        {
            if (behaviour.awakened || !behaviour.gameObject.inScene || !behaviour.gameObject.activeInHierarchy)
            {
                return;
            }
            if (sceneAwake != null)
            {
                sceneAwake.Add(behaviour);
                return;
            }
            // Only Awake is sent here, whereas Unity sends OnEnable right after Awake.
            behaviour.awakened = true;
            Send(behaviour, "Awake");
        }

        private static MethodInfo Message(Type type, string message)
        {
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[(type, message)] = method;
            }
            return method;
        }

        private static void Send(MonoBehaviour behaviour, string message)
        {
            Action action = null;
            Call(behaviour, ref action, message);
        }

        private static void Call(MonoBehaviour behaviour, ref Action action, string message)
        {
            if (action == null)
            {
                // Only a parameterless method is looked up and bound to an Action, so a Start that
                // returns IEnumerator is not run as a coroutine here, whereas Unity would run it
                // as one.
                var method = Message(behaviour.GetType(), message);
                if (method == null)
                {
                    return;
                }
                action = (Action)Delegate.CreateDelegate(typeof(Action), behaviour, method);
            }
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner };
            coroutine.stack.Push(routine);
            coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        private static void Step(Coroutine coroutine)
        {
            while (!coroutine.done)
            {
                var top = coroutine.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    coroutine.done = true;
                    return;
                }
                if (!moved)
                {
                    coroutine.stack.Pop();
                    coroutine.done = coroutine.stack.Count == 0;
                    continue;
                }
                coroutine.resumeFrame = frameCount + 1;
                switch (top.Current)
                {
                    case WaitForSeconds wait:
                        double until = time + wait.seconds - 1e-6;
                        coroutine.wait = () => time >= until;
                        return;
                    case AsyncOperation operation:
                        coroutine.wait = () => operation.isDone;
                        return;
                    case Coroutine other:
                        coroutine.wait = () => other.done;
                        return;
                    case IEnumerator nested:
                        coroutine.stack.Push(nested);
                        continue;
                    default:
                        coroutine.wait = null;
                        return;
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj)
            {
                return;
            }
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToList())
                {
                    DestroyNow(child.gameObject);
                }
                go.transform.parentT?.children.Remove(go.transform);
                go.transform.parentT = null;
                // The removed behaviours get no OnDestroy message, whereas Unity sends one.
                foreach (var component in go.components.ToList())
                {
                    Detach(component);
                }
                objects.Remove(go);
            }
            else if (obj is Transform)
            {
                return;
            }
            else if (obj is Component component)
            {
                Detach(component);
            }
            obj.destroyed = true;
        }

        private static void Detach(Component component)
        {
            component.destroyed = true;
            component.go.components.Remove(component);
            if (component is MonoBehaviour behaviour)
            {
                behaviours.Remove(behaviour);
            }
        }

        internal static T Clone<T>(T original, Transform parent) where T : Object
        {
            if (original is Material material)
            {
                return (T)(Object)new Material(material);
            }
            var root = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component from, Component to)>();
            var copy = CopyTree(root, map, pairs);
            foreach (var pair in pairs)
            {
                CopyFields(pair.from, pair.to, map);
            }
            copy.name = root.name + "(Clone)";
            if (parent != null)
            {
                copy.transform.SetParent(parent, false);
            }
            else
            {
                copy.transform.position = root.transform.position;
                copy.transform.rotation = root.transform.rotation;
            }
            foreach (var pair in pairs)
            {
                if (pair.to is MonoBehaviour behaviour)
                {
                    TryAwake(behaviour);
                }
            }
            return (T)map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var copy = new GameObject(source.name) { tag = source.tag, layer = source.layer, hideFlags = source.hideFlags };
            copy.activeSelfValue = source.activeSelfValue;
            map[source] = copy;
            map[source.transform] = copy.transform;
            pairs.Add((source.transform, copy.transform));
            foreach (var component in source.components.Skip(1))
            {
                var to = copy.Attach(component.GetType());
                map[component] = to;
                pairs.Add((component, to));
            }
            foreach (var child in source.transform.children)
            {
                var childCopy = CopyTree(child.gameObject, map, pairs);
                childCopy.transform.parentT = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (var type = from.GetType(); type != typeof(Component); type = type.BaseType)
            {
                bool engineType = type.Assembly == typeof(Object).Assembly;
                if (type == typeof(MonoBehaviour))
                {
                    continue;
                }
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsDefined(typeof(NonSerializedAttribute)) || field.IsInitOnly || (!engineType && !field.IsPublic && !field.IsDefined(typeof(SerializeField))))
                    {
                        continue;
                    }
                    if (TryMap(field.GetValue(from), field.FieldType, engineType, map, out var value))
                    {
                        field.SetValue(to, value);
                    }
                }
            }
        }

        private static bool TryMap(object value, Type type, bool engineType, Dictionary<Object, Object> map, out object mapped)
        {
            mapped = value;
            if (typeof(Delegate).IsAssignableFrom(type) || typeof(IDictionary).IsAssignableFrom(type))
            {
                return false;
            }
            switch (value)
            {
                case null:
                case string _:
                    return true;
                case Object obj:
                    mapped = map.TryGetValue(obj, out var copy) ? copy : obj;
                    return true;
                case Events.UnityEvent unityEvent:
                    mapped = unityEvent.CloneWith(map);
                    return true;
                case Array array:
                    var newArray = Array.CreateInstance(type.GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++)
                    {
                        TryMap(array.GetValue(i), type.GetElementType(), engineType, map, out var element);
                        newArray.SetValue(element, i);
                    }
                    mapped = newArray;
                    return true;
                case IList list when type.IsGenericType:
                    var newList = (IList)Activator.CreateInstance(type);
                    foreach (var item in list)
                    {
                        TryMap(item, type.GetGenericArguments()[0], engineType, map, out var element);
                        newList.Add(element);
                    }
                    mapped = newList;
                    return true;
            }
            // An instance of a [Serializable] class passes through as the same reference, so the
            // original and the clone share it, whereas Unity's Instantiate gives the clone its own
            // copy.
            return type.IsValueType || engineType || type.IsDefined(typeof(SerializableAttribute), false);
        }
    }

    public static class Time
    {
        public static float time { get { return (float)Engine.time; } }
        public static float deltaTime { get { return Engine.deltaTime; } }
        /// <summary>
        /// This value is fixed and read-only, whereas in Unity fixedDeltaTime defaults to 0.02 but
        /// can be set.
        /// </summary>
        public static float fixedDeltaTime { get { return 0.02f; } }
    }

    public enum KeyCode
    {
        None = 0,
        Return = 13,
        KeypadEnter = 271
    }

    public static class Input
    {
        internal static bool down, held, up;
        internal static HashSet<KeyCode> keys = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; internal set; }

        public static bool GetMouseButtonDown(int button)
        {
            // Only button 0 is known, so buttons 1 and 2 always read false, whereas Unity reports
            // them.
            return button == 0 && down;
        }

        public static bool GetMouseButton(int button)
        {
            return button == 0 && held;
        }

        public static bool GetMouseButtonUp(int button)
        {
            return button == 0 && up;
        }

        public static bool GetKey(KeyCode key)
        {
            return keys.Contains(key);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is a fixed 1920 by 1080, whereas Unity reports the real window size.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public static class Application
    {
        /// <summary>The page URL the game would be opened from, set by AQUARIUM_PAGE_URL.</summary>
        public static string absoluteURL
        {
            get { return Environment.GetEnvironmentVariable("AQUARIUM_PAGE_URL") ?? ""; }
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }

        public static void LogException(Exception exception)
        {
            Console.WriteLine("Exception: " + exception);
        }
    }
}
