// Stand-in for the Unity engine: a plain object hierarchy with components, active state and
// cloning, the math types, and the frame clock that the stand-in game advances. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static int _lastId;
        private int _id = ++_lastId;

        public string name { get; set; }

        public int GetInstanceID() => _id;

        internal void TakeNewId() => _id = ++_lastId;

        /// <summary>A deep copy of the object, its components and children, under parent.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            GameObject copy = original.CloneTree(parent);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>
        /// A destroyed object still compares unequal to null in this stub, unlike Unity, where it
        /// equals null afterwards. A destroyed GameObject also keeps its components.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            if (obj is GameObject go)
                go.Destroy();
            else if (obj is Component c && c.gameObject != null)
                c.gameObject.Components.Remove(c);
        }

        /// <summary>The first component of type T on a live, active object.</summary>
        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (GameObject go in GameObject.Live)
            {
                if (!go.activeInHierarchy) continue;
                T found = go.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name) : this(name, new Transform()) { }

        internal GameObject(string name, Transform transform)
        {
            this.name = name;
            Live.Add(this);
            Attach(transform);
        }

        /// <summary>
        /// Only sets the flag; Unity would also run OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        /// <summary>
        /// No Awake or OnEnable runs on the new component here, unlike Unity's AddComponent.
        /// </summary>
        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

        public T GetComponent<T>() where T : Object
        {
            foreach (Component c in Components)
                if (c is T t) return t;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive) where T : Object
        {
            if (!includeInactive && !activeInHierarchy) return null;
            T own = GetComponent<T>();
            if (own != null) return own;
            for (int i = 0; i < transform.childCount; i++)
            {
                T found = transform.GetChild(i).gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return null;
        }

        private Component Attach(Component c)
        {
            c.gameObject = this;
            Components.Add(c);
            if (c is Transform t) transform = t;
            return c;
        }

        internal GameObject CloneTree(Transform parent)
        {
            var copy = new GameObject(name, (Transform)transform.CloneFor());
            copy._active = _active;
            foreach (Component c in Components)
                if (!(c is Transform)) copy.Attach(c.CloneFor());
            copy.transform.SetParent(parent);
            foreach (Transform child in transform.Children)
                child.gameObject.CloneTree(copy.transform);
            return copy;
        }

        internal void Destroy()
        {
            foreach (Transform child in transform.Children.ToArray())
                child.gameObject.Destroy();
            transform.SetParent(null);
            Live.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Object => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive) where T : Object =>
            gameObject.GetComponentInChildren<T>(includeInactive);

        // A copy for a cloned object; the clone attaches it.
        internal virtual Component CloneFor()
        {
            var c = (Component)MemberwiseClone();
            c.TakeNewId();
            return c;
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal List<Transform> Children = new List<Transform>();

        public Transform parent { get; private set; }
        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        /// <summary>The descendant at a path of child names such as "A/B", or null.</summary>
        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                at = at.Children.Find(c => c.gameObject.name == part);
                if (at == null) return null;
            }
            return at;
        }

        public void SetParent(Transform newParent)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }

        internal override Component CloneFor()
        {
            var t = (Transform)base.CloneFor();
            t.Children = new List<Transform>();
            t.parent = null;
            return t;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static int RoundToInt(float f) => (int)Math.Round(f);

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            if (Math.Abs(target - current) <= maxDelta) return target;
            return current + Math.Sign(target - current) * maxDelta;
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }

        // Called by the frame loop with its clock's seconds at the start of each frame.
        internal static void Advance(float now)
        {
            unscaledDeltaTime = now - unscaledTime;
            unscaledTime = now;
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        public float waitTime { get; set; }

        public WaitForSecondsRealtime(float time) => waitTime = time;
    }
}
