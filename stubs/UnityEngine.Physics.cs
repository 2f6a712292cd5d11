// Stand-in for Unity's physics queries, layers, Camera and Input. Not Unity: box colliders only, tested
// one by one; an orthographic camera on a 1920x1080 screen; input state that the host sets each frame.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        /// <summary>
        /// A collider that is not a BoxCollider is never hit by a ray here and has zero-size bounds
        /// at its position.
        /// </summary>
        internal virtual bool Intersect(Ray ray, out float distance) { distance = 0; return false; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        Vector3 Corner(int i) => transform.TransformPoint(center + Vector3.Scale(size / 2,
            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));

        public override Bounds bounds
        {
            get
            {
                Vector3[] c = Enumerable.Range(0, 8).Select(Corner).ToArray();
                var min = new Vector3(c.Min(p => p.x), c.Min(p => p.y), c.Min(p => p.z));
                var max = new Vector3(c.Max(p => p.x), c.Max(p => p.y), c.Max(p => p.z));
                return new Bounds((min + max) / 2, max - min);
            }
        }

        // The ray is taken into the box's own space, where the box is axis-aligned; a ray that starts
        // inside the box does not hit it.
        internal override bool Intersect(Ray ray, out float distance)
        {
            distance = 0;
            Vector3 o = transform.InverseTransformPoint(ray.origin);
            Vector3 d = transform.InverseTransformPoint(ray.origin + ray.direction) - o;
            Vector3 min = center - size / 2, max = center + size / 2;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                float oa = axis == 0 ? o.x : axis == 1 ? o.y : o.z;
                float da = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                float lo = axis == 0 ? min.x : axis == 1 ? min.y : min.z;
                float hi = axis == 0 ? max.x : axis == 1 ? max.y : max.z;
                if (Math.Abs(da) < 1e-9f)
                {
                    if (oa < lo || oa > hi) return false;
                    continue;
                }
                float t1 = (lo - oa) / da, t2 = (hi - oa) / da;
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            if (near > far || near < 0) return false;
            distance = near;
            return true;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
        public Transform transform => collider == null ? null : collider.transform;
    }

    public static class Physics
    {
        // Unity's default: every layer but "Ignore Raycast" (2).
        const int DefaultRaycastLayers = ~(1 << 2);

        static IEnumerable<Collider> Live(int layerMask) =>
            Engine.colliders.ToArray().Where(c => c != null && c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0);

        /// <summary>Every hit along the ray, nearest first.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            var ray = new Ray(origin, direction);
            var hits = new List<RaycastHit>();
            foreach (Collider c in Live(layerMask))
                if (c.Intersect(ray, out float d) && d <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = d, point = ray.origin + ray.direction * d });
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo)
        {
            RaycastHit[] hits = RaycastAll(origin, direction);
            hitInfo = hits.FirstOrDefault();
            return hits.Length > 0;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo) => Raycast(ray.origin, ray.direction, out hitInfo);

        /// <summary>
        /// Each collider is tested by its world axis-aligned bounds, so a rotated box can count as
        /// overlapping where Unity's exact test would not.
        /// </summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) =>
            Live(~0).Where(c =>
            {
                Bounds b = c.bounds;
                return Math.Abs(b.center.x - center.x) <= b.extents.x + halfExtents.x
                    && Math.Abs(b.center.y - center.y) <= b.extents.y + halfExtents.y
                    && Math.Abs(b.center.z - center.z) <= b.extents.z + halfExtents.z;
            }).ToArray();

        /// <summary>
        /// The sphere is likewise tested against the collider's axis-aligned bounds, not its exact
        /// shape as in Unity.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius) =>
            Live(~0).Where(c =>
            {
                Bounds b = c.bounds;
                var nearest = new Vector3(Mathf.Clamp(position.x, b.min.x, b.max.x), Mathf.Clamp(position.y, b.min.y, b.max.y), Mathf.Clamp(position.z, b.min.z, b.max.z));
                return (nearest - position).sqrMagnitude <= radius * radius;
            }).ToArray();
    }

    public struct LayerMask
    {
        static readonly List<string> names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null };

        /// <summary>A name not seen before gets the next free number from 8.</summary>
        public static int NameToLayer(string layerName)
        {
            lock (names)
            {
                // Unity returns -1 for a layer name that is not defined; here the name is added,
                // so it always gets a number.
                int i = names.IndexOf(layerName);
                if (i >= 0) return i;
                names.Add(layerName);
                return names.Count - 1;
            }
        }

        public static int GetMask(params string[] layerNames) => layerNames.Aggregate(0, (mask, n) => mask | 1 << NameToLayer(n));
    }

    public class Camera : Behaviour
    {
        const float Width = 1920, Height = 1080;
        /// <summary>
        /// Never read: both projections below are orthographic, whereas Unity projects in
        /// perspective when this is false.
        /// </summary>
        public bool orthographic;
        public float orthographicSize = 5;

        public static Camera main =>
            Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));

        float HalfWidth => orthographicSize * Width / Height;

        public Ray ScreenPointToRay(Vector3 pos)
        {
            Vector3 origin = transform.position
                + transform.right * ((pos.x / Width - 0.5f) * 2 * HalfWidth)
                + transform.up * ((pos.y / Height - 0.5f) * 2 * orthographicSize);
            return new Ray(origin, transform.forward);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 d = position - transform.position;
            return new Vector3((Vector3.Dot(d, transform.right) / (2 * HalfWidth) + 0.5f) * Width,
                (Vector3.Dot(d, transform.up) / (2 * orthographicSize) + 0.5f) * Height,
                Vector3.Dot(d, transform.forward));
        }
    }

    public enum KeyCode { Q, R, W }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static readonly bool[] buttons = new bool[3], buttonsDown = new bool[3];
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        public static Vector3 mousePosition { get; set; }
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetMouseButton(int button) => buttons[button];
        public static bool GetMouseButtonDown(int button) => buttonsDown[button];
        /// <summary>
        /// An axis name never set gives 0 here; Unity throws for an axis that is not set up.
        /// </summary>
        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out float v) ? v : 0;

        // The host's side: the state for the coming frame. Down and Up hold for that one frame.
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed && held.Add(key)) down.Add(key);
            if (!pressed && held.Remove(key)) up.Add(key);
        }

        public static void SetMouseButton(int button, bool pressed)
        {
            if (pressed && !buttons[button]) buttonsDown[button] = true;
            buttons[button] = pressed;
        }

        /// <summary>"Mouse ScrollWheel", "Mouse X" or "Mouse Y" for the coming frame only.</summary>
        public static void SetAxis(string axisName, float value) => axes[axisName] = value;

        internal static void EndFrame()
        {
            down.Clear();
            up.Clear();
            Array.Clear(buttonsDown, 0, buttonsDown.Length);
            axes.Clear();
        }

        internal static void Reset()
        {
            EndFrame();
            held.Clear();
            Array.Clear(buttons, 0, buttons.Length);
            mousePosition = Vector3.zero;
        }
    }
}
