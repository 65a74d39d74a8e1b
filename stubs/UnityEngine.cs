// Stand-in for the Unity engine, which can't be had here: the math types, a component model whose
// world is the list of live GameObjects, and a small physics of axis-aligned boxes. No rendering;
// the host runs the frames. Written from the plug-in's callers, with a few members the host needs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public void Normalize()
        {
            float m = magnitude;
            this = m > 1e-5f ? this * (1 / m) : new Vector3();
        }

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static float Angle(Vector3 from, Vector3 to)
        {
            float d = from.magnitude * to.magnitude;
            if (d < 1e-15f)
            {
                return 0;
            }
            float cos = (from.x * to.x + from.y * to.y + from.z * to.z) / d;
            return (float)(Math.Acos(Math.Clamp(cos, -1f, 1f)) * 180 / Math.PI);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        // Equal when closer than 1e-5, as in Unity.
        public static bool operator ==(Vector3 a, Vector3 b) => Distance(a, b) < 1e-5f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        // Rotates about z, then x, then y (degrees), as Unity does: a positive y turns (0,0,1) toward (1,0,0).
        public static Quaternion Euler(float x, float y, float z)
        {
            return Axis(0, 1, 0, y) * Axis(1, 0, 0, x) * Axis(0, 0, 1, z);
        }

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            float half = (float)(degrees * Math.PI / 360), s = (float)Math.Sin(half);
            return new Quaternion { x = ax * s, y = ay * s, z = az * s, w = (float)Math.Cos(half) };
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion
        {
            x = a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            y = a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            z = a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            w = a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z,
        };

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion { x = v.x, y = v.y, z = v.z } * new Quaternion { x = -q.x, y = -q.y, z = -q.z, w = q.w };
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color black => new Color(0, 0, 0);
        public static Color green => new Color(0, 1, 0);
        public static Color red => new Color(1, 0, 0);
        public static Color magenta => new Color(1, 0, 1);
        public static Color blue => new Color(0, 0, 1);
        public static Color yellow => new Color(1, 0.92f, 0.016f);
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp01(float f) => Math.Clamp(f, 0f, 1f);
    }

    public static class Time
    {
        /// <summary>
        /// It is settable so that the host can fix the step, whereas in Unity it is read-only and
        /// measured by the engine each frame.
        /// </summary>
        public static float deltaTime { get; set; }
        // Counted by the host, one a frame; Input.GetKeyDown is true only in the frame of a press.
        public static int frameCount { get; set; }
    }

    public enum KeyCode
    {
        LeftShift,
    }

    public static class Input
    {
        private static readonly Dictionary<KeyCode, int> pressed = new Dictionary<KeyCode, int>();

        // The host's key press: the key goes down in the current frame.
        public static void PressKey(KeyCode key) => pressed[key] = Time.frameCount;

        /// <summary>
        /// It sees only presses recorded by PressKey, never a device, and has no key release.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => pressed.TryGetValue(key, out int frame) && frame == Time.frameCount;
    }

    public static class LayerMask
    {
        private static readonly string[] layers = { "Default", "", "", "", "", "", "", "", "", "character", "piece", "terrain", "", "", "character_net", "static_solid", "piece_nonsolid", "", "", "", "", "", "", "", "", "", "", "", "vehicle", "", "", "pathblocker" };

        public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(layers, name);

        public static int GetMask(params string[] names)
        {
            return names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
        }
    }

    public class Object
    {
        // The world: every GameObject from its creation until it is destroyed.
        private static readonly List<GameObject> world = new List<GameObject>();

        public string name;

        internal static void Enter(GameObject go) => world.Add(go);

        // Takes a GameObject, with its components, or one component out of the world, running OnDestroy.
        public static void Destroy(Object obj)
        {
            // Destruction takes effect at once and leaves the transform's children in the world,
            // whereas Unity defers destruction to the end of the frame and destroys the whole
            // hierarchy.
            if (obj is GameObject go && world.Remove(go))
            {
                foreach (Component c in go.components.ToList())
                {
                    Destroy(c);
                }
            }
            else if (obj is Component c && c.gameObject.components.Remove(c))
            {
                c.Send("OnDestroy");
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return world.SelectMany(go => go.components.Prepend<Object>(go)).OfType<T>().ToArray();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public int layer;
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            Enter(this);
            transform = AddComponent<Transform>();
        }

        // Creates the component on this object and runs its Awake, as Unity does.
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            // Only Awake runs here, whereas in Unity a component added to an active object also
            // gets OnEnable at once and Start before its first Update.
            c.Send("Awake");
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null)
                {
                    return c;
                }
            }
            return default;
        }

        public T GetComponentInChildren<T>()
        {
            return transform.children.Select(t => t.gameObject.GetComponentInChildren<T>()).Prepend(GetComponent<T>()).FirstOrDefault(c => c != null);
        }

        // Calls the method of that name on each component of this object that has one.
        public void SendMessage(string methodName)
        {
            // A message that no component takes is passed over silently here, whereas Unity's
            // default of requiring a receiver logs an error.
            foreach (Component c in components.ToList())
            {
                c.Send(methodName);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        internal void Send(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
        }
    }

    // Positions are world positions; a parent only links objects for GetComponentIn(Parent|Children).
    public class Transform : Component
    {
        private Transform m_parent;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 m_forward = Vector3.forward;

        public Vector3 position { get; set; }

        public Vector3 forward
        {
            get => m_forward;
            set
            {
                m_forward = value;
                m_forward.Normalize();
            }
        }

        public Transform parent
        {
            get => m_parent;
            set
            {
                m_parent?.children.Remove(this);
                m_parent = value;
                m_parent?.children.Add(this);
            }
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Collider : Component
    {
    }

    // An axis-aligned box around transform.position + center, in the world while its GameObject is.
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1, 1, 1);

        /// <summary>
        /// Only position counts here, whereas Unity turns the box with its object's rotation and
        /// sizes it with its scale.
        /// </summary>
        internal Vector3 Min => transform.position + center - size * 0.5f;
        internal Vector3 Max => transform.position + center + size * 0.5f;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        private static IEnumerable<BoxCollider> Boxes(int layerMask)
        {
            return Object.FindObjectsOfType<BoxCollider>().Where(b => (layerMask & 1 << b.gameObject.layer) != 0);
        }

        // The nearest box on a masked layer that the ray enters within maxDistance; a box that
        // holds the origin is not hit.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            direction.Normalize();
            float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z };
            foreach (BoxCollider box in Boxes(layerMask))
            {
                Vector3 min = box.Min, max = box.Max;
                float[] lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
                float enter = 0, exit = maxDistance;
                bool inside = true;
                for (int i = 0; i < 3 && enter <= exit; i++)
                {
                    inside &= o[i] > lo[i] && o[i] < hi[i];
                    if (Math.Abs(d[i]) < 1e-9f)
                    {
                        exit = o[i] < lo[i] || o[i] > hi[i] ? -1 : exit;
                        continue;
                    }
                    float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                    enter = Math.Max(enter, Math.Min(t1, t2));
                    exit = Math.Min(exit, Math.Max(t1, t2));
                }
                if (!inside && enter <= exit && (hitInfo.collider == null || enter < hitInfo.distance))
                {
                    hitInfo = new RaycastHit { point = origin + direction * enter, distance = enter, collider = box };
                }
            }
            return hitInfo.collider != null;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
        {
            return Boxes(layerMask).Where(b =>
            {
                Vector3 min = b.Min, max = b.Max;
                Vector3 nearest = new Vector3(Math.Clamp(position.x, min.x, max.x), Math.Clamp(position.y, min.y, max.y), Math.Clamp(position.z, min.z, max.z));
                return Vector3.Distance(position, nearest) <= radius;
            }).ToArray<Collider>();
        }
    }

    public class Shader
    {
        public string name;

        /// <summary>
        /// It gives a new shader for any name, whereas Unity returns null when no shader of that
        /// name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;

        public Material(Shader shader) => this.shader = shader;
    }

    // Holds what it is given; nothing is drawn.
    public class LineRenderer : Component
    {
        private Vector3[] positions = new Vector3[0];
        public Material material;
        public Color startColor, endColor;
        public float startWidth, endWidth;
        public bool useWorldSpace;

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }
}
