// Stand-in for the Unity engine's cameras and physics queries: a perspective/orthographic Camera
// (projection both ways), box colliders and Physics.Raycast/RaycastAll/Linecast over live colliders by layer.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Host;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        [SerializeField] private float m_FieldOfView = 60;
        [SerializeField] private bool m_Orthographic;
        [SerializeField] private float m_OrthographicSize = 5;
        [SerializeField] private float m_NearClip = 0.3f;
        [SerializeField] private float m_FarClip = 1000;

        public static Camera main => FindCached<Camera>(all => all.FirstOrDefault(c => c.CompareTag("MainCamera")));

        public float fieldOfView { get => m_FieldOfView; set => m_FieldOfView = value; }
        public bool orthographic { get => m_Orthographic; set => m_Orthographic = value; }
        public float orthographicSize { get => m_OrthographicSize; set => m_OrthographicSize = value; }
        /// <summary>
        /// Always the screen's width over height here, with no setter, and both projections below
        /// use it; Unity's Camera.aspect can also be assigned.
        /// </summary>
        public float aspect => (float)Screen.width / Screen.height;

        private float HalfHeightAt(float depth) =>
            m_Orthographic ? m_OrthographicSize : depth * (float)Math.Tan(m_FieldOfView * Mathf.Deg2Rad / 2);

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = HalfHeightAt(local.z);
            if (h == 0) return new Vector3(0, 0, local.z);
            return new Vector3((local.x / (h * aspect) + 1) / 2 * Screen.width, (local.y / h + 1) / 2 * Screen.height, local.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float h = HalfHeightAt(position.z);
            var local = new Vector3((position.x / Screen.width * 2 - 1) * h * aspect, (position.y / Screen.height * 2 - 1) * h, position.z);
            return transform.position + transform.rotation * local;
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            Vector3 near = ScreenToWorldPoint(new Vector3(position.x, position.y, m_NearClip));
            Vector3 far = ScreenToWorldPoint(new Vector3(position.x, position.y, m_FarClip));
            return new Ray(near, far - near);
        }
    }

    public struct Ray
    {
        private Vector3 dir;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; dir = direction.normalized; }
        public Vector3 origin { get; set; }
        public Vector3 direction { get => dir; set => dir = value.normalized; }
        public Vector3 GetPoint(float distance) => origin + dir * distance;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        internal virtual Vector3 Center => Vector3.zero;
        internal virtual Vector3 Size => Vector3.one;

        /// Distance along the ray to this collider's box (in its local frame), or null when the ray misses it.
        internal float? Intersect(Ray ray)
        {
            Vector3 o = transform.InverseTransformPoint(ray.origin) - Center;
            Vector3 d = transform.InverseTransformPoint(ray.origin + ray.direction) - Center - o;
            Vector3 half = Size / 2;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, hs = { half.x, half.y, half.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-9f)
                {
                    if (Math.Abs(os[i]) > hs[i]) return null;
                    continue;
                }
                float t1 = (-hs[i] - os[i]) / ds[i], t2 = (hs[i] - os[i]) / ds[i];
                tMin = Math.Max(tMin, Math.Min(t1, t2));
                tMax = Math.Min(tMax, Math.Max(t1, t2));
            }
            if (tMax < Math.Max(tMin, 0)) return null;
            // A ray whose origin lies inside the box hits it at distance 0 here; Unity's raycasts
            // do not report a collider that contains the ray's origin.
            float t = Math.Max(tMin, 0);
            return (transform.TransformPoint(o + Center + d * t) - ray.origin).magnitude;
        }
    }

    public class BoxCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private Vector3 m_Size = Vector3.one;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }
        internal override Vector3 Center => m_Center;
        internal override Vector3 Size => m_Size;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        private static IEnumerable<RaycastHit> Hits(Ray ray, float maxDistance, int layerMask) =>
            Object.FindObjectsOfType<Collider>()
                .Where(c => c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0)
                .Select(c => (c, d: c.Intersect(ray)))
                .Where(h => h.d.HasValue && h.d.Value <= maxDistance)
                .OrderBy(h => h.d.Value)
                .Select(h => new RaycastHit { collider = h.c, distance = h.d.Value, point = ray.GetPoint(h.d.Value) });

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Raycast(ray, out hitInfo, maxDistance, DefaultRaycastLayers);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            RaycastHit[] all = Hits(ray, maxDistance, layerMask).Take(1).ToArray();
            hitInfo = all.FirstOrDefault();
            return all.Length > 0;
        }
        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) =>
            Hits(ray, maxDistance, layerMask).Any();

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance) => RaycastAll(ray, maxDistance, DefaultRaycastLayers);
        /// <summary>
        /// Results come sorted nearest first here, because Hits orders them by distance; Unity's
        /// RaycastAll returns its hits in no guaranteed order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask) => Hits(ray, maxDistance, layerMask).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers) =>
            Raycast(new Ray(start, end - start), (end - start).magnitude, layerMask);
    }
}
