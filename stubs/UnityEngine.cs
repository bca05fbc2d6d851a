// A plain stand-in for the Unity engine: only the members that src/ and its callers use, so that the
// attachment runs outside the engine. Objects, a scene hierarchy with world poses, component lookups
// and the engine's "destroyed equals null" rule; nothing is rendered and no frame loop runs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
#pragma warning disable 660, 661
    public class Object
    {
        private string m_name;
        private bool m_destroyed;

        public virtual string name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        /// <summary>
        /// Marks the object destroyed at once. A component leaves its GameObject; a GameObject takes
        /// its components and children with it and leaves its parent.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // Unity, unlike this stub, defers destruction to the end of the current frame, so
            // until then the object still compares unequal to null. Unity also refuses to destroy
            // a Transform on its own.
            if (obj == null) return;

            Component comp = obj as Component;
            if (comp != null)
            {
                comp.gameObject.m_components.Remove(comp);
            }

            GameObject go = obj as GameObject;
            if (go != null)
            {
                go.transform.SetParent(null, false);
                for (int i = go.m_components.Count - 1; i >= 0; i--)
                {
                    go.m_components[i].m_destroyed = true;
                }
                for (int i = go.transform.childCount - 1; i >= 0; i--)
                {
                    Destroy(go.transform.GetChild(i).gameObject);
                }
            }
            obj.m_destroyed = true;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aIsNull = ReferenceEquals(a, null) || a.m_destroyed;
            bool bIsNull = ReferenceEquals(b, null) || b.m_destroyed;
            if (aIsNull || bIsNull) return aIsNull && bIsNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object obj)
        {
            return obj != null;
        }
    }
#pragma warning restore 660, 661

    public sealed class GameObject : Object
    {
        internal List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; private set; }

        public bool activeSelf
        {
            get { return m_activeSelf; }
        }

        public bool activeInHierarchy
        {
            get { return m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// Only stores the flag. In Unity a change of activity also calls OnEnable or OnDisable on
        /// the object's behaviours.
        /// </summary>
        public void SetActive(bool value)
        {
            m_activeSelf = value;
        }

        /// <summary>
        /// Only constructs and attaches the component. On an active object, Unity also runs Awake,
        /// and OnEnable for an enabled behaviour, at once.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T comp = new T();
            comp.gameObject = this;
            m_components.Add(comp);
            return comp;
        }

        public T GetComponent<T>()
        {
            return (T)(object)Find(typeof(T));
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            List<Component> found = new List<Component>();
            Collect(typeof(T), includeInactive, found);
            return found.Count > 0 ? (T)(object)found[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<Component> found = new List<Component>();
            Collect(typeof(T), includeInactive, found);
            T[] result = new T[found.Count];
            for (int i = 0; i < found.Count; i++)
            {
                result[i] = (T)(object)found[i];
            }
            return result;
        }

        internal Component Find(Type type)
        {
            for (int i = 0; i < m_components.Count; i++)
            {
                if (type.IsInstanceOfType(m_components[i])) return m_components[i];
            }
            return null;
        }

        internal Component FindInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                Component found = t.gameObject.activeInHierarchy ? t.gameObject.Find(type) : null;
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Depth first, this object before its children; inactive objects are passed over unless asked for.
        /// </summary>
        private void Collect(Type type, bool includeInactive, List<Component> found)
        {
            if (!includeInactive && !activeInHierarchy) return;
            for (int i = 0; i < m_components.Count; i++)
            {
                if (type.IsInstanceOfType(m_components[i])) found.Add(m_components[i]);
            }
            for (int i = 0; i < transform.childCount; i++)
            {
                transform.GetChild(i).gameObject.Collect(type, includeInactive, found);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInParent<T>()
        {
            return (T)(object)gameObject.FindInParent(typeof(T));
        }

        public Component GetComponentInParent(Type type)
        {
            return gameObject.FindInParent(type);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return gameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here. In Unity, enabled is a property whose change calls OnEnable or
        /// OnDisable.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only calls the constructor. Unity's CreateInstance also runs the object's Awake and
        /// OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            return new T();
        }
    }

    public class Transform : Component
    {
        private Transform m_parent;
        private List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent
        {
            get { return m_parent; }
        }

        public int childCount
        {
            get { return m_children.Count; }
        }

        /// <summary>
        /// Combines the parents' positions and rotations only. This stub has no scale, whereas
        /// Unity also applies each parent's scale.
        /// </summary>
        public Vector3 position
        {
            get { return m_parent == null ? localPosition : m_parent.position + m_parent.rotation * localPosition; }
            set { localPosition = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position); }
        }

        public Quaternion rotation
        {
            get { return m_parent == null ? localRotation : m_parent.rotation * localRotation; }
            set { localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        public Transform GetChild(int index)
        {
            return m_children[index];
        }

        public void SetParent(Transform newParent)
        {
            SetParent(newParent, true);
        }

        /// <summary>
        /// With worldPositionStays the world pose is kept, else the local one.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = newParent;
            if (m_parent != null) m_parent.m_children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t.m_parent)
            {
                if (t == ancestor) return true;
            }
            return false;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public override string ToString()
        {
            return "(" + x.ToString("0.00") + ", " + y.ToString("0.00") + ", " + z.ToString("0.00") + ")";
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity
        {
            get { return new Quaternion(0f, 0f, 0f, 1f); }
        }

        /// <summary>
        /// Degrees, applied about Z, then X, then Y, as the engine does.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            return Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);
        }

        public static Quaternion Inverse(Quaternion q)
        {
            float lengthSquared = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return new Quaternion(-q.x / lengthSquared, -q.y / lengthSquared, -q.z / lengthSquared, q.w / lengthSquared);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion p = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(p.x, p.y, p.z);
        }

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip)
        {
            this.tooltip = tooltip;
        }

        public string tooltip;
    }
}
