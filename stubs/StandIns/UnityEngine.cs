/*
 * Stand-in for the Unity engine (UnityEngine), not the real engine: a small scene graph of objects,
 * game objects, components and 2D rect transforms, with destroyed objects comparing equal to null,
 * Instantiate cloning a hierarchy, Awake on creation and a frame loop (PlayerLoop.RunFrame) that
 * advances Time and calls Update on every live behaviour. Nothing is rendered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name = "";
        internal bool m_destroyed;
        public string name { get => _name; set => _name = value ?? ""; }

        private static bool Alive(Object o) => (object)o != null && !o.m_destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => base.GetHashCode();
        public static implicit operator bool(Object o) => Alive(o);

        public static void Destroy(Object obj)
        {
            // Destruction happens at once here, OnDestroy included; Unity defers Destroy to the
            // end of the current frame, so the object still works until then.
            if (!Alive(obj)) return;
            if (obj is Component component && !(obj is Transform)) { component.gameObject.RemoveComponent(component); return; }
            // Destroying a Transform removes its whole game object here, while Unity refuses to
            // destroy a Transform component and logs an error.
            if (obj is Transform t) obj = t.gameObject;
            if (obj is GameObject go) go.DestroyTree();
            else obj.m_destroyed = true;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject go) return (T)(Object)go.CloneTree(parent);
            // Unity, given a component, clones that component's game object and returns the
            // matching component of the copy; this stub throws for anything but a game object.
            throw new NotSupportedException("Instantiate only clones game objects here");
        }

        public override string ToString() => name;
        internal Object ShallowCopy() => (Object)MemberwiseClone();
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;
        public Transform transform { get; private set; }

        public GameObject() : this("GameObject") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Contains(typeof(RectTransform));
            transform = rect ? new RectTransform() : new Transform();
            transform.Attach(this);
            _components.Add(transform);
            foreach (Type type in components) if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !m_destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            // Only Awake runs on activation: this stub never calls OnEnable, OnDisable or Start,
            // which Unity calls on activation, on deactivation and before the first Update.
            if (value && activeInHierarchy) AwakeTree();
        }

        private void AwakeTree()
        {
            foreach (Component c in _components.ToArray()) if (c is MonoBehaviour mb) mb.RunAwake();
            foreach (Transform child in transform.Children.ToArray()) if (child.gameObject.activeSelf) child.gameObject.AwakeTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            _components.Add(component);
            if (component is MonoBehaviour mb && activeInHierarchy) mb.RunAwake();
            return component;
        }

        internal void RemoveComponent(Component component)
        {
            if (component is MonoBehaviour mb) mb.RunOnDestroy();
            _components.Remove(component);
            component.m_destroyed = true;
        }

        public T GetComponent<T>() => (T)(object)_components.FirstOrDefault(c => !c.m_destroyed && c is T);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in _components) if (c is T t) found.Add(t);
            foreach (Transform child in transform.Children) child.gameObject.Collect(found, includeInactive);
        }

        internal IEnumerable<Component> Components => _components;

        internal void DestroyTree()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in _components.ToArray()) if (c is MonoBehaviour mb) mb.RunOnDestroy();
            foreach (Component c in _components) c.m_destroyed = true;
            transform.SetParent(null, false);
            m_destroyed = true;
        }

        /// <summary>
        /// Copies this object, its components and children under parent. Fields of the copied
        /// components that point into the original hierarchy are pointed at the copies, as Unity does.
        /// </summary>
        internal GameObject CloneTree(Transform parent)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = CopyShape(map);
            foreach (KeyValuePair<Object, Object> pair in map.ToArray())
                if (pair.Value is Component c && !(c is Transform)) Remap(c, map);
            copy.transform.SetParent(parent, false);
            if (copy.activeInHierarchy) copy.AwakeTree();
            return copy;
        }

        private GameObject CopyShape(Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(name, transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy._activeSelf = _activeSelf;
            map[this] = copy;
            map[transform] = copy.transform;
            transform.CopyLayoutTo(copy.transform);
            foreach (Component c in _components)
            {
                if (c is Transform) continue;
                // MemberwiseClone copies every field, private and non-serialized ones too, and
                // Remap then clones any ICloneable field; Unity's Instantiate copies only
                // serialized fields and leaves the rest as the new instance's field initializers
                // set them.
                Component clone = (Component)c.ShallowCopy();
                clone.Attach(copy);
                if (clone is MonoBehaviour mb) mb.ResetLifecycle();
                copy._components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in transform.Children)
            {
                GameObject childCopy = child.gameObject.CopyShape(map);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type type = c.GetType(); type != null && type != typeof(Object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.Name == "<gameObject>k__BackingField") continue;
                    if (field.GetValue(c) is Object value && map.TryGetValue(value, out Object replacement)) field.SetValue(c, replacement);
                    else if (field.GetValue(c) is ICloneable cloneable && !(field.GetValue(c) is string)) field.SetValue(c, cloneable.Clone());
                }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        internal void Attach(GameObject go) { gameObject = go; name = go.name; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        private bool _awoken;
        private static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

        internal void ResetLifecycle() { _awoken = false; }
        internal void RunAwake()
        {
            if (_awoken || m_destroyed) return;
            _awoken = true;
            Live.Add(this);
            Call("Awake");
        }
        internal void RunOnDestroy()
        {
            if (m_destroyed) return;
            Live.Remove(this);
            if (_awoken) Call("OnDestroy");
        }
        internal void Call(string method)
        {
            for (Type type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (info != null) { info.Invoke(this, null); return; }
            }
        }
        internal static MonoBehaviour[] LiveBehaviours => Live.ToArray();
    }

    /// <summary>
    /// The engine's frame loop: advances Time, then calls Update on every awake, enabled and
    /// active behaviour.
    /// </summary>
    public static class PlayerLoop
    {
        public static void RunFrame(float deltaTime)
        {
            Time.Advance(deltaTime);
            // Only Update is called per frame here; Unity's loop also calls Start, FixedUpdate and
            // LateUpdate.
            foreach (MonoBehaviour mb in MonoBehaviour.LiveBehaviours)
                if (!mb.m_destroyed && mb.isActiveAndEnabled) mb.Call("Update");
        }
    }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        /// <summary>
        /// realtimeSinceStartup advances by the same simulated step as time; in Unity it follows
        /// the real clock and is unaffected by the time scale.
        /// </summary>
        internal static void Advance(float dt) { frameCount++; deltaTime = dt; time += dt; realtimeSinceStartup += dt; }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Transform parent { get => _parent; set => SetParent(value, true); }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            _parent?.Children.Remove(this);
            _parent = newParent;
            _parent?.Children.Add(this);
            if (worldPositionStays && newParent != null) position = world;
        }

        /// <summary>
        /// Only direct children with that exact name match; Unity's Find also follows
        /// slash-separated paths such as "a/b".
        /// </summary>
        public Transform Find(string childName) => Children.FirstOrDefault(c => c.gameObject.name == childName);
        /// <summary>
        /// A root object reports 0 here; Unity gives its index among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Max(0, Math.Min(index, _parent.Children.Count)), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t._parent) if (t == other) return true;
            return false;
        }

        internal virtual Vector3 LocalOrigin { get => localPosition; set => localPosition = value; }
        public Vector3 TransformPoint(Vector3 point)
        {
            // localRotation takes no part in these point mappings, so a rotated parent places its
            // children as if unrotated, unlike Unity.
            Vector3 local = LocalOrigin + Vector3.Scale(localScale, point);
            return _parent == null ? local : _parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = _parent == null ? point : _parent.InverseTransformPoint(point);
            Vector3 offset = inParent - LocalOrigin;
            return new Vector3(offset.x / localScale.x, offset.y / localScale.y, offset.z / (localScale.z == 0f ? 1f : localScale.z));
        }
        public Vector3 position
        {
            get => _parent == null ? LocalOrigin : _parent.TransformPoint(LocalOrigin);
            set => LocalOrigin = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        internal virtual void CopyLayoutTo(Transform other)
        {
            other.localPosition = localPosition; other.localScale = localScale; other.localRotation = localRotation;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector3 anchoredPosition3D { get; set; }
        public Vector2 anchoredPosition { get => anchoredPosition3D; set => anchoredPosition3D = new Vector3(value.x, value.y, anchoredPosition3D.z); }

        private Vector2 ParentSize => parent is RectTransform p ? p.rect.size : Vector2.zero;
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, ParentSize);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>
        /// The point in the parent's space that anchoredPosition is measured from.
        /// </summary>
        private Vector3 AnchorReference
        {
            get
            {
                if (!(parent is RectTransform p)) return Vector3.zero;
                Rect area = p.rect;
                Vector2 anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return new Vector3(area.x + anchor.x * area.width, area.y + anchor.y * area.height, 0f);
            }
        }
        internal override Vector3 LocalOrigin { get => AnchorReference + anchoredPosition3D; set => anchoredPosition3D = value - AnchorReference; }

        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        internal override void CopyLayoutTo(Transform other)
        {
            base.CopyLayoutTo(other);
            if (!(other is RectTransform rt)) return;
            rt.anchorMin = anchorMin; rt.anchorMax = anchorMax; rt.pivot = pivot; rt.sizeDelta = sizeDelta; rt.anchoredPosition3D = anchoredPosition3D;
        }
    }

    public sealed class Camera : Behaviour { }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera camera)
        {
            // camera is ignored and the screen point is taken directly in this stub's world space;
            // Unity, given a camera, first converts the point through that camera.
            Vector3 local = rect.InverseTransformPoint(screenPoint);
            return rect.rect.Contains(local);
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public float sqrMagnitude => x * x + y * y;
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public override string ToString() => "(" + x.ToString("0.##") + ", " + y.ToString("0.##") + ")";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => "(" + x.ToString("0.##") + ", " + y.ToString("0.##") + ", " + z.ToString("0.##") + ")";
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public float sqrMagnitude => x * x + y * y + z * z + w * w;
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 size => new Vector2(width, height);
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public bool Contains(Vector3 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color red => new Color(1f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f);
        public static Color grey => new Color(0.5f, 0.5f, 0.5f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object other) => other is Color c && this == c;
        public override int GetHashCode() => (r, g, b, a).GetHashCode();
        public override string ToString() => "RGBA(" + r.ToString("0.###") + ", " + g.ToString("0.###") + ", " + b.ToString("0.###") + ", " + a.ToString("0.###") + ")";
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public static class Mathf
    {
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum KeyCode { None, LeftControl, RightControl }

    public class Material : Object { }

    public class Texture2D : Object
    {
        public FilterMode filterMode { get; set; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }
        /// <summary>
        /// Nothing is drawn here, so the pixels are not kept.
        /// </summary>
        public void SetPixels32(Color32[] colors) { }
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Vector4 border { get; set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { name = texture.name };
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
        /// <summary>
        /// A parameter never set reads false without a message here; Unity logs a warning for a
        /// parameter the controller does not have.
        /// </summary>
        public bool GetBool(string key) => _bools.TryGetValue(key, out bool value) && value;
        public void SetBool(string key, bool value) { _bools[key] = value; }
    }
}
