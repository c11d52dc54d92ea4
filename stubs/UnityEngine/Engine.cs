// Stand-in for Unity's player loop: object lifecycle messages, Instantiate, Destroy, coroutines and frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Runs what the Unity engine runs: Awake and OnEnable when a component joins the scene, Start,
    /// FixedUpdate, Update and LateUpdate each frame, OnDisable and OnDestroy when it leaves.
    /// Prefabs are not in the scene and receive no messages.
    /// </summary>
    public static class Engine
    {
        private static readonly List<GameObject> Objects = new();
        private static readonly List<MonoBehaviour> Behaviours = new();
        private static readonly List<Object> PendingDestroy = new();
        private static readonly List<Coroutine> Coroutines = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();
        private static readonly Dictionary<Type, FieldInfo[]> SerializedFields = new();
        private static readonly ConditionalWeakTable<Component, State> States = new();
        private static int suspended;
        /// <summary>Exceptions thrown by messages, logged as Unity logs them.</summary>
        public static readonly List<Exception> Errors = new();

        private sealed class State { internal bool Awoken, Enabled, Started; }

        /// <summary>Builds a prefab: an object outside the scene whose components run nothing.</summary>
        internal static GameObject Prefab(string name, params Type[] components) => new(name, true, components);

        public static void Report(Exception exception)
        {
            if (exception is TargetInvocationException { InnerException: not null } wrapped) exception = wrapped.InnerException;
            Errors.Add(exception);
            Console.Error.WriteLine("[Error] " + exception);
        }

        internal static void Register(GameObject gameObject) => Objects.Add(gameObject);
        internal static object Construct(Type type) => Activator.CreateInstance(type, true);

        internal static IEnumerable<T> Live<T>() where T : Object =>
            Objects.Where(g => g && g.InScene).SelectMany(g => g.components.Cast<Object>().Prepend(g)).OfType<T>().Where(o => o);

        private static State StateOf(Component component) => States.GetValue(component, _ => new State());

        private static void Send(Component component, string message)
        {
            var method = Find(component.GetType(), message);
            if (method == null) return;
            try { method.Invoke(component, null); }
            catch (Exception exception) { Report(exception); }
        }

        private static MethodInfo Find(Type type, string message)
        {
            if (Messages.TryGetValue((type, message), out var found)) return found;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Messages[(type, message)] = found;
        }

        internal static void Added(Component component)
        {
            if (suspended == 0 && component is MonoBehaviour && component.gameObject.InScene && component.gameObject.activeInHierarchy)
                Wake(component);
        }

        private static void Wake(Component component)
        {
            if (component is not MonoBehaviour behaviour || component.destroyed) return;
            var state = StateOf(component);
            if (!state.Awoken)
            {
                state.Awoken = true;
                Behaviours.Add(behaviour);
                Send(component, "Awake");
            }
            if (behaviour.enabled && !state.Enabled && !component.destroyed)
            {
                state.Enabled = true;
                Send(component, "OnEnable");
            }
        }

        private static void Sleep(Component component)
        {
            if (component is not MonoBehaviour || !States.TryGetValue(component, out var state) || !state.Enabled) return;
            state.Enabled = false;
            Send(component, "OnDisable");
        }

        internal static void ActivationChanged(GameObject gameObject, bool active)
        {
            if (!gameObject.InScene || suspended > 0) return;
            foreach (var g in gameObject.Hierarchy().ToArray())
                foreach (var component in g.components.ToArray())
                    if (active && g.activeInHierarchy) Wake(component);
                    else if (!active) Sleep(component);
        }

        internal static void EnabledChanged(Behaviour behaviour, bool enabled)
        {
            if (!behaviour.gameObject || !behaviour.gameObject.InScene || !behaviour.gameObject.activeInHierarchy || suspended > 0) return;
            if (enabled) Wake(behaviour);
            else Sleep(behaviour);
        }

        internal static void Destroy(Object obj)
        {
            if (obj && !PendingDestroy.Contains(obj)) PendingDestroy.Add(obj);
        }

        /// <summary>Destroys what Destroy marked, as Unity does at the end of a frame.</summary>
        public static void FlushDestroyed()
        {
            while (PendingDestroy.Count > 0)
            {
                var obj = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                if (!obj) continue;
                if (obj is GameObject gameObject)
                {
                    var all = gameObject.Hierarchy().ToArray();
                    foreach (var g in all) foreach (var component in g.components.ToArray()) Sleep(component);
                    foreach (var g in all) foreach (var component in g.components.ToArray()) Remove(component);
                    foreach (var g in all) g.destroyed = true;
                    gameObject.transform.parent?.children.Remove(gameObject.transform);
                    Objects.RemoveAll(g => g.destroyed);
                }
                else if (obj is Component component)
                {
                    Sleep(component);
                    Remove(component);
                    component.gameObject.components.Remove(component);
                }
                else obj.destroyed = true;
            }
        }

        private static void Remove(Component component)
        {
            if (component.destroyed) return;
            if (component is MonoBehaviour behaviour && States.TryGetValue(component, out var state) && state.Awoken)
            {
                Send(component, "OnDestroy");
                Behaviours.Remove(behaviour);
            }
            component.destroyed = true;
            Coroutines.RemoveAll(c => c.Owner == component);
        }

        /// <summary>Destroys every scene object not kept by DontDestroyOnLoad, as a scene change does.</summary>
        internal static void UnloadScene()
        {
            foreach (var g in Objects.ToArray())
                if (g && g.InScene && !g.transform.parent && !g.persistent) Destroy(g);
            FlushDestroyed();
        }

        /// <summary>Runs one frame of fixed length.</summary>
        public static void RunFrame()
        {
            Time.Advance();
            var live = Behaviours.ToArray();
            foreach (var behaviour in live)
            {
                if (!behaviour || !behaviour.isActiveAndEnabled) continue;
                var state = StateOf(behaviour);
                if (state.Started) continue;
                state.Started = true;
                Send(behaviour, "Start");
            }
            // FixedUpdate runs exactly once per frame, always before Update, where Unity may run
            // it zero or several times in a frame depending on elapsed time.
            foreach (var message in new[] { "FixedUpdate", "Update" })
                foreach (var behaviour in live)
                    if (behaviour && behaviour.isActiveAndEnabled && StateOf(behaviour).Started) Send(behaviour, message);
            foreach (var coroutine in Coroutines.ToArray()) Step(coroutine);
            Coroutines.RemoveAll(c => c.Done);
            foreach (var behaviour in live)
                if (behaviour && behaviour.isActiveAndEnabled && StateOf(behaviour).Started) Send(behaviour, "LateUpdate");
            FlushDestroyed();
        }

        /// <summary>Runs frames until the given game time has passed.</summary>
        public static void RunFor(float seconds)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / Time.fixedDeltaTime));
            for (int i = 0; i < frames; i++) RunFrame();
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            // Nothing here checks that the owner's object is active, where Unity logs an error and
            // does not start a coroutine on an inactive GameObject.
            var coroutine = new Coroutine { Owner = owner };
            coroutine.Frames.Push(routine);
            Step(coroutine);
            if (!coroutine.Done) Coroutines.Add(coroutine);
            return coroutine;
        }

        /// <summary>Runs a coroutine to its end at once, nested coroutines and loads included.</summary>
        internal static void RunToEnd(IEnumerator routine)
        {
            var coroutine = new Coroutine();
            coroutine.Frames.Push(routine);
            while (!coroutine.Done) Step(coroutine);
        }

        private static void Step(Coroutine coroutine)
        {
            if (coroutine.Done) return;
            // A coroutine ends here only once its owner is destroyed; deactivating the owner's
            // GameObject leaves it running, where Unity stops every coroutine on a GameObject when
            // it is deactivated.
            if (coroutine.Owner is not null && !coroutine.Owner) { coroutine.Done = true; return; }
            while (coroutine.Frames.Count > 0)
            {
                var frame = coroutine.Frames.Peek();
                bool more;
                try { more = frame.MoveNext(); }
                catch (Exception exception) { Report(exception); coroutine.Done = true; return; }
                if (!more) { coroutine.Frames.Pop(); continue; }
                switch (frame.Current)
                {
                    case IEnumerator nested when nested is not IAsyncDone: coroutine.Frames.Push(nested); continue;
                    // A yielded handle counts as finished and the coroutine goes on in the same
                    // frame, with no wait for the load.
                    case IAsyncDone: continue;
                    default: return;
                }
            }
            coroutine.Done = true;
        }

        internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (original is GameObject gameObject) return CloneTree(gameObject, parent, position, rotation, gameObject.name + "(Clone)", false);
            if (original is Component component)
            {
                int index = component.gameObject.components.IndexOf(component);
                var copy = CloneTree(component.gameObject, parent, position, rotation, component.gameObject.name + "(Clone)", false);
                return copy.components[index];
            }
            var clone = (Object)original.CloneShallow();
            clone.Reidentify();
            clone.name = original.name + "(Clone)";
            return clone;
        }

        /// <summary>
        /// Copies a hierarchy with its components. Serialized fields are copied and references into
        /// the copied hierarchy point at the copies, as Unity's Instantiate does.
        /// </summary>
        internal static GameObject CloneTree(GameObject original, Transform parent, Vector3? position, Quaternion? rotation, string name, bool prefab)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            suspended++;
            GameObject root;
            try
            {
                root = Copy(original, map, prefab);
                root.name = name;
                foreach (var pair in map.ToArray())
                    if (pair.Key is Component source && source is not Transform) CopyFields(source, (Component)pair.Value, map);
                if (parent) root.transform.SetParent(parent, false);
                if (position.HasValue) root.transform.position = position.Value;
                if (rotation.HasValue) root.transform.rotation = rotation.Value;
            }
            finally { suspended--; }
            // Messages stay off while the copy is built and wired, so Awake and OnEnable see
            // fields already copied and references already pointing into the new hierarchy.
            if (root.InScene && root.activeInHierarchy) ActivationChanged(root, true);
            return root;
        }

        private static GameObject Copy(GameObject original, Dictionary<Object, Object> map, bool prefab)
        {
            // Only name, layer, active state, position, rotation, scale and the RectTransform
            // anchors and offsets are carried over to the copy object itself.
            var types = original.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes;
            var copy = new GameObject(original.name, prefab, types) { layer = original.layer };
            map[original] = copy;
            map[original.transform] = copy.transform;
            copy.transform.position = original.transform.position;
            copy.transform.rotation = original.transform.rotation;
            copy.transform.localScale = original.transform.localScale;
            if (original.transform is RectTransform rect && copy.transform is RectTransform target)
                (target.anchorMin, target.anchorMax, target.offsetMin, target.offsetMax) = (rect.anchorMin, rect.anchorMax, rect.offsetMin, rect.offsetMax);
            copy.SetActive(original.activeSelf);
            foreach (var component in original.components.Skip(1))
            {
                if (!component) continue;
                var clone = (Component)Construct(component.GetType());
                clone.gameObject = copy;
                copy.components.Add(clone);
                map[component] = clone;
            }
            foreach (Transform child in original.transform)
                Copy(child.gameObject, map, prefab).transform.SetParent(copy.transform, false);
            return copy;
        }

        private static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            foreach (var field in FieldsOf(source.GetType()))
            {
                var value = CopyValue(field.GetValue(source), map, out bool copied);
                if (copied) field.SetValue(target, value);
            }
        }

        private static FieldInfo[] FieldsOf(Type type)
        {
            if (SerializedFields.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => (f.IsPublic && !f.IsInitOnly && !f.IsNotSerialized || f.IsDefined(typeof(SerializeField)))
                        && !typeof(Delegate).IsAssignableFrom(f.FieldType)));
            return SerializedFields[type] = list.ToArray();
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, out bool copied)
        {
            copied = true;
            switch (value)
            {
                case null: return null;
                case Object unityObject: return map.TryGetValue(unityObject, out var mapped) ? mapped : unityObject;
                // Structs are copied whole, so Unity objects held inside a struct field keep
                // pointing at the originals, where Unity remaps such references into the new copy.
                case string or ValueType: return value;
                case Array array:
                    var result = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) result.SetValue(CopyValue(array.GetValue(i), map, out _), i);
                    return result;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) copy.Add(CopyValue(item, map, out _));
                    return copy;
            }
            // Any other class instance is skipped and the copy keeps whatever its constructor set,
            // where Unity deep-copies fields whose type is a [Serializable] class.
            copied = false;
            return null;
        }
    }

    /// <summary>Marks a yielded value that a coroutine passes at once, such as a finished load.</summary>
    internal interface IAsyncDone { }
}
