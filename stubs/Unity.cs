// Stand-in for UnityEngine, UnityEngine.Events and UnityEngine.UI: objects that read as null once
// destroyed, game objects with components and a transform tree, copies made by Instantiate, events,
// time that moves only when the host advances it, and colours. Nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        // Live components and scriptable objects, for FindObjectOfType.
        private static readonly List<Object> live = new List<Object>();

        public string name;
        private bool destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        internal static T Register<T>(T o) where T : Object { live.Add(o); return o; }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var o in live) if (o is T t && !o.destroyed) return t;
            return null;
        }

        /// <summary>
        /// Unlike Unity, which destroys an object only once the current frame's updates have
        /// finished, this stub destroys it at once. From the next statement on, the object compares
        /// equal to null and its OnDestroy has already run.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o != null) o.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
            live.Remove(this);
        }

        private Object Copy()
        {
            var copy = (Object)MemberwiseClone();
            copy.NewPointer();
            return copy is GameObject ? copy : Register(copy);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            // A copied game object stays under the original's parent and keeps the original's
            // name. Unity instead places a copy made without a parent at the scene root and adds
            // "(Clone)" to its name.
            if (original is GameObject go) return (T)(Object)CloneTree(go, go.transform.parent);
            return (T)original.Copy();
        }

        public static GameObject Instantiate(GameObject original, Transform parent) => CloneTree(original, parent);

        // Copies a game object with its children and components. References into the copied
        // hierarchy point at the copies, lists and events get their own copies, and references
        // outside it stay as they are.
        private static GameObject CloneTree(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            Collect(original, map);
            foreach (var copy in map.Values)
                for (var t = copy.GetType(); t != typeof(Il2CppObjectBase); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var value = f.GetValue(copy);
                        if (value is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(copy, mapped);
                        else if (value is Events.UnityEventBase e) f.SetValue(copy, e.Copy());
                        else if (value is IList list && !(value is Array))
                        {
                            var own = (IList)Activator.CreateInstance(value.GetType());
                            foreach (var item in list) own.Add(item is Object io && map.TryGetValue(io, out var m) ? m : item);
                            f.SetValue(copy, own);
                        }
                    }
            var root = (GameObject)map[original];
            root.transform.parentTransform = null;
            root.transform.SetParent(parent);
            return root;
        }

        private static void Collect(GameObject go, Dictionary<Object, Object> map)
        {
            map[go] = go.Copy();
            foreach (var c in go.components) map[c] = c.Copy();
            foreach (var child in go.transform.children) Collect(child.gameObject, map);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => Register(new T());
    }

    public class Sprite : Object
    {
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<RectTransform>();
        }

        public Transform transform { get; private set; }
        public bool activeSelf => active;

        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = Register(new T { gameObject = this });
            components.Add(c);
            c.Awake();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t) return t;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Gather(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Gather<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.active) return;
            foreach (var c in go.components) if (c is T t) found.Add(t);
            foreach (var child in go.transform.children) Gather(child.gameObject, includeInactive, found);
        }

        internal override void DestroyNow()
        {
            transform.SetParent(null);
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in components.ToArray()) c.DestroyNow();
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        protected internal virtual void Awake() { }
        protected internal virtual void OnDestroy() { }

        internal override void DestroyNow()
        {
            OnDestroy();
            base.DestroyNow();
            gameObject.components.Remove(this);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal List<Transform> children = new List<Transform>();

        public Transform parent => parentTransform;
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent)
        {
            if (!(parentTransform is null)) parentTransform.children.Remove(this);
            parentTransform = newParent;
            if (!(newParent is null)) newParent.children.Add(this);
        }

        // "a/b/c": each part names a child of the one before.
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.Find(c => c.gameObject.name == part);
                if (t is null) return null;
            }
            return t;
        }
    }

    public class RectTransform : Transform
    {
    }

    public static class Time
    {
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color white => new Color(1f, 1f, 1f, 1f);

        public static Color Lerp(Color from, Color to, float t)
        {
            t = Math.Clamp(t, 0f, 1f);
            return new Color(from.r + (to.r - from.r) * t, from.g + (to.g - from.g) * t, from.b + (to.b - from.b) * t, from.a + (to.a - from.a) * t);
        }
    }

    public static class ColorUtility
    {
        // "#RGB", "#RRGGBB" or "#RRGGBBAA"; any other text is not a colour.
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            if (htmlString == null || !htmlString.StartsWith("#")) return false;
            string hex = htmlString.Substring(1);
            // Unity also accepts the four-digit "#RGBA" form and colour names such as "red". This
            // stub treats both as not a colour.
            if (hex.Length == 3) hex = "" + hex[0] + hex[0] + hex[1] + hex[1] + hex[2] + hex[2];
            if (hex.Length == 6) hex += "FF";
            if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint v)) return false;
            color = new Color((v >> 24) / 255f, ((v >> 16) & 255) / 255f, ((v >> 8) & 255) / 255f, (v & 255) / 255f);
            return true;
        }
    }
}

namespace UnityEngine.Events
{
    public class UnityAction
    {
        private readonly Action call;

        public UnityAction(Action call) { this.call = call; }

        public void Invoke() => call();

        public static implicit operator UnityAction(Action call) => new UnityAction(call);
    }

    public class UnityAction<T0>
    {
        private readonly Action<T0> call;

        public UnityAction(Action<T0> call) { this.call = call; }

        public void Invoke(T0 arg0) => call(arg0);

        public static implicit operator UnityAction<T0>(Action<T0> call) => new UnityAction<T0>(call);
    }

    public abstract class UnityEventBase
    {
        protected List<object> calls = new List<object>();

        public void RemoveAllListeners() => calls.Clear();

        internal UnityEventBase Copy()
        {
            var copy = (UnityEventBase)MemberwiseClone();
            copy.calls = new List<object>(calls);
            return copy;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => calls.Add(call);
        /// <summary>
        /// Each conversion from an Action makes a new UnityAction, and removal here matches by
        /// reference. So removing with the same method or lambda that was added finds nothing,
        /// unlike Unity, where UnityAction is a delegate and equal delegates are removed.
        /// </summary>
        public void RemoveListener(UnityAction call) => calls.Remove(call);

        public void Invoke()
        {
            foreach (UnityAction call in calls.ToArray()) call.Invoke();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in calls.ToArray()) call.Invoke(arg0);
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
    }

    public class Text : Graphic
    {
        public string text = "";
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public UnityEvent onClick = new UnityEvent();
    }

    public class Dropdown : Selectable
    {
        public UnityEvent<int> onValueChanged = new UnityEvent<int>();
    }

    public static class LayoutRebuilder
    {
        // Layout is a renderer's concern; nothing is laid out here.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
