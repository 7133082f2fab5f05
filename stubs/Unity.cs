// Stand-in for the Unity engine: objects, components, transforms and the frame loop, plus the small
// component types the plugin touches. Not the engine; just enough for the plugin's code to run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;
namespace UnityEngine
{
    public class Object
    {
        [NonSerialized] internal bool destroyed;
        string objectName;
        public virtual string name { get => objectName; set => objectName = value; }
        // As in Unity, a destroyed object compares equal to null and reads as false.
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static void Destroy(Object obj, float t = 0f)
        {
            // A zero delay destroys at once in this stub, with OnDestroy running right away;
            // Unity's Destroy always waits until the end of the current frame.
            if (t > 0f) Loop.pending.Add((obj, Time.time + t));
            else DestroyImmediate(obj);
        }
        public static void DestroyImmediate(Object obj) { if (obj) obj.Destroyed(); }
        internal virtual void Destroyed() => destroyed = true;
        /// <summary>Clones a GameObject, or a component's GameObject, keeping local placement under the parent.</summary>
        public static T Instantiate<T>(T original, Transform parent = null, bool instantiateInWorldSpace = false) where T : Object
        {
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var clone = source.Clone(parent);
            clone.name = source.name + "(Clone)";
            return original is GameObject ? (T)(Object)clone : (T)(Object)clone.components[source.components.IndexOf((Component)(Object)original)];
        }
        // Serialized state only, as Unity copies it: [NonSerialized] fields keep the clone's own values.
        internal static void CopyFields(object from, object to)
        {
            // Copies every field not marked [NonSerialized], private ones too, and leaves
            // references pointing at the originals; Unity copies private fields only with
            // [SerializeField] and points references within the cloned hierarchy at the clones.
            for (var type = from.GetType(); type != typeof(Object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.IsNotSerialized) field.SetValue(to, field.GetValue(from));
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        bool active = true;
        public int layer;
        public Transform transform { get; }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Loop.objects.Add(this);
            transform = (Transform)Attach((Component)Activator.CreateInstance(components.FirstOrDefault(typeof(Transform).IsAssignableFrom) ?? typeof(Transform)));
            foreach (var type in components) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }
        internal Component Attach(Component c) { c.go = this; components.Add(c); return c; }
        public static GameObject Find(string name) => Loop.objects.FirstOrDefault(go => go.activeInHierarchy && go.name == name);
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            // Awake runs even on an inactive object, and OnEnable and Start never run; Unity waits
            // for activation and calls both.
            var c = Attach((Component)Activator.CreateInstance(type, true));
            Loop.Call(c, "Awake");
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(includeInactive, found);
            return found.ToArray();
        }
        internal void Collect<T>(bool includeInactive, List<T> into)
        {
            if (!includeInactive && !activeInHierarchy) return;
            into.AddRange(components.OfType<T>());
            foreach (var child in transform.children) child.gameObject.Collect(includeInactive, into);
        }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only flips the flag: OnEnable and OnDisable are not called as they are in Unity.
        /// </summary>
        public void SetActive(bool value) => active = value;
        internal GameObject Clone(Transform parent)
        {
            var clone = new GameObject(name, transform.GetType()) { active = active, layer = layer };
            CopyFields(transform, clone.transform);
            clone.transform.SetParent(parent, false);
            foreach (var c in components)
                if (c is not Transform) CopyFields(c, clone.Attach((Component)Activator.CreateInstance(c.GetType(), true)));
            foreach (var child in transform.children.ToArray()) child.gameObject.Clone(clone.transform);
            return clone;
        }
        internal override void Destroyed()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.Destroyed();
            foreach (var c in components.ToArray()) if (c is not Transform) c.Destroyed();
            transform.SetParent(null, false);
            transform.destroyed = destroyed = true;
            Loop.objects.Remove(this);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); go.Collect(includeInactive, result); }
        internal override void Destroyed()
        {
            if (this is Transform) return;
            Loop.Call(this, "OnDestroy");
            destroyed = true;
            go.components.Remove(this);
        }
    }

    public class Transform : Component
    {
        [NonSerialized] Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new();
        public Vector3 localPosition, localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;
        public Transform parent => parentTransform;
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 oldPosition = position; Quaternion oldRotation = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = oldPosition; rotation = oldRotation; }
        }
        public Vector3 position
        {
            get => parentTransform ? parentTransform.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentTransform ? parentTransform.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentTransform ? parentTransform.rotation * localRotation : localRotation;
            set => localRotation = parentTransform ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }
        // Rotated, non-uniform parents would skew a child; the stand-in ignores that, as lossyScale does.
        public Vector3 lossyScale => parentTransform ? Vector3.Scale(parentTransform.lossyScale, localScale) : localScale;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 TransformVector(Vector3 vector) => rotation * Vector3.Scale(lossyScale, vector);
        public Vector3 TransformPoint(Vector3 point) => position + TransformVector(point);
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position), scale = lossyScale;
            return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }
        public bool IsChildOf(Transform p)
        {
            for (var t = this; t; t = t.parentTransform) if (t == p) return true;
            return false;
        }
        /// <summary>
        /// Direct children with an exact name only; Unity's Find also follows slash-separated
        /// paths.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(child => child.name == childName);
        public int GetSiblingIndex() => parentTransform ? parentTransform.children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            if (!parentTransform) return;
            var siblings = parentTransform.children;
            siblings.Remove(this);
            siblings.Insert(Math.Min(index, siblings.Count), this);
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchorMin = new(.5f, .5f), anchorMax = new(.5f, .5f), pivot = new(.5f, .5f), sizeDelta, anchoredPosition;
        // Stretched anchors add the matching share of the parent's size, as in Unity.
        Vector2 ParentShare => parent is RectTransform p ? Vector2.Scale(p.rect.size, anchorMax - anchorMin) : default;
        public Rect rect => new(sizeDelta + ParentShare);
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            if (axis == Axis.Horizontal) sizeDelta.x = size - ParentShare.x;
            else sizeDelta.y = size - ParentShare.y;
        }
    }

    public struct Rect
    {
        public Vector2 size;
        public Rect(Vector2 size) => this.size = size;
        public float height => size.y;
    }

    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }
    public class Light : Behaviour { }
    public class AudioSource : Behaviour { }
    public class Renderer : Component { public bool forceRenderingOff; }
    public class Sprite : Object { }
    public class Shader : Object { public bool isSupported = true; }
    public class Material : Object { public Shader shader; }
    public enum KeyCode { None }
    public class RectOffset { public int left, top, bottom; }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public int nameHash => Animator.StringToHash(name);
    }
    public class Animator : Behaviour
    {
        public AnimatorControllerParameter[] parameters = Array.Empty<AnimatorControllerParameter>();
        [NonSerialized] readonly Dictionary<int, bool> bools = new();
        /// <summary>
        /// string.GetHashCode is randomized per process on .NET, so these ids change between runs,
        /// unlike Unity's stable hash; compare them only within one run.
        /// </summary>
        public static int StringToHash(string name) => name.GetHashCode();
        public void SetBool(int id, bool value) => bools[id] = value;
        public bool GetBool(string name) => bools.TryGetValue(StringToHash(name), out var value) && value;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; internal set; } = .02f;
    }

    public static class SystemInfo
    {
        // Null until the host's part says the machine has a graphics device.
        public static GraphicsDeviceType graphicsDeviceType { get; set; }
    }

    /// <summary>
    /// The engine's player loop, which the host's part drives: one call runs one frame.
    /// </summary>
    public static class Loop
    {
        internal static readonly List<GameObject> objects = new();
        internal static readonly List<(Object target, float at)> pending = new();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        // Unity calls these by name, private ones too, on the most derived declaration.
        internal static void Call(Component c, string message)
        {
            if (!messages.TryGetValue((c.GetType(), message), out var method))
            {
                for (var type = c.GetType(); method == null && type != typeof(Component); type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(c.GetType(), message)] = method;
            }
            try { method?.Invoke(c, null); }
            catch (TargetInvocationException error) { Console.Error.WriteLine(error.InnerException); }
        }
        public static void Frame(float dt = .02f)
        {
            // Every frame runs exactly one FixedUpdate with fixedDeltaTime forced to dt; Unity
            // keeps its own fixed step and may run none or several per frame.
            Time.deltaTime = Time.fixedDeltaTime = dt;
            Time.time += dt; Time.unscaledTime += dt;
            Send("FixedUpdate");
            Physics.Simulate(dt);
            Send("Update");
            Send("LateUpdate");
            foreach (var due in pending.Where(p => p.at <= Time.time).ToArray()) { pending.Remove(due); Object.DestroyImmediate(due.target); }
        }
        public static void Run(float seconds, float dt = .02f)
        {
            for (float t = 0; t < seconds - dt / 2; t += dt) Frame(dt);
        }
        // The components of type T on active objects now, so changes made while walking them do not disturb the walk.
        internal static T[] Live<T>() => objects.Where(go => go && go.activeInHierarchy).SelectMany(go => go.components.OfType<T>()).ToArray();
        static void Send(string message)
        {
            foreach (var go in objects.ToArray())
                if (go && go.activeInHierarchy)
                    foreach (var c in go.components.ToArray())
                        if (c is MonoBehaviour b && b && b.enabled && go.activeInHierarchy) Call(c, message);
        }
        /// <summary>Unloads the scene: every object is destroyed, as on quitting to the menu.</summary>
        public static void Clear()
        {
            // Every root goes with its children, since this stub has no DontDestroyOnLoad to keep
            // objects across an unload as Unity does.
            foreach (var go in objects.ToArray()) if (go && !go.transform.parent) Object.DestroyImmediate(go);
            pending.Clear();
        }
    }
}
