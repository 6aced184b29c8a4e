// Stand-in for Unity: cameras (perspective maths) and frustum tests. Written from the game's calls and Unity's documented behaviour.
using System;
namespace UnityEngine
{
    /// <summary>
    /// Renders nothing, but projects like a Unity perspective camera: it looks down its
    /// transform's +Z, with a vertical field of view and the screen's aspect.
    /// </summary>
    public class Camera : Behaviour
    {
        static Camera cachedMain;
        static int cachedFrame = -1;

        public float fieldOfView { get; set; } = 60f;
        internal float nearClipPlane = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float[] layerCullDistances { get; set; } = new float[32];

        /// <summary>The first enabled camera tagged "MainCamera" on an active object, or null.</summary>
        public static Camera main
        {
            get
            {
                if (cachedFrame == Time.frameCount && IsMain(cachedMain)) return cachedMain;
                cachedMain = null;
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (IsMain(c)) { cachedMain = c; cachedFrame = Time.frameCount; break; }
                return cachedMain;
            }
        }
        static bool IsMain(Camera c) => c && c.isActiveAndEnabled && c.CompareTag("MainCamera");

        float Aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;
        float TanHalf => MathF.Tan(fieldOfView * 0.5f * MathF.PI / 180f);

        /// <summary>Screen pixels (origin bottom-left) and, in z, the depth in world units in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var t = transform;
            var p = Quaternion.Inverse(t.rotation) * (position - t.position);
            float z = Mathf.Abs(p.z) < 1e-6f ? (p.z < 0f ? -1e-6f : 1e-6f) : p.z;
            float nx = p.x / (z * TanHalf * Aspect), ny = p.y / (z * TanHalf);
            return new Vector3((nx + 1f) * 0.5f * Screen.width, (ny + 1f) * 0.5f * Screen.height, p.z);
        }

        /// <summary>A ray from the near plane through the given screen pixel.</summary>
        public Ray ScreenPointToRay(Vector3 position)
        {
            var t = transform;
            float nx = position.x / Screen.width * 2f - 1f, ny = position.y / Screen.height * 2f - 1f;
            var d = t.rotation * new Vector3(nx * TanHalf * Aspect, ny * TanHalf, 1f);
            return new Ray(t.position + d * nearClipPlane, d);
        }

        /// <summary>Frustum corners at distance z along the view axis, in world space (bl, br, tl, tr).</summary>
        internal Vector3[] Corners(float z)
        {
            var t = transform; float h = z * TanHalf, w = h * Aspect;
            return new[] { t.TransformPoint(new Vector3(-w, -h, z)), t.TransformPoint(new Vector3(w, -h, z)), t.TransformPoint(new Vector3(-w, h, z)), t.TransformPoint(new Vector3(w, h, z)) };
        }
    }

    public static class GeometryUtility
    {
        /// <summary>Left, right, bottom, top, near and far planes, normals pointing into the frustum.</summary>
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes) => CalculateFrustumPlanes(camera).CopyTo(planes, 0);
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            var n = camera.Corners(camera.nearClipPlane); var f = camera.Corners(camera.farClipPlane);
            return new[]
            {
                new Plane(n[0], n[2], f[0]), new Plane(n[1], f[1], n[3]),
                new Plane(n[0], f[0], n[1]), new Plane(n[2], n[3], f[2]),
                new Plane(n[0], n[1], n[2]), new Plane(f[0], f[2], f[1]),
            };
        }

        /// <summary>True if the box is inside or crosses every plane.</summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (var p in planes)
            {
                var c = bounds.center; var e = bounds.extents; var nn = p.normal;
                float r = e.x * Mathf.Abs(nn.x) + e.y * Mathf.Abs(nn.y) + e.z * Mathf.Abs(nn.z);
                if (p.GetDistanceToPoint(c) + r < 0f) return false;
            }
            return true;
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None, FastApproximateAntialiasing }

    /// <summary>URP's per-camera settings, kept on the camera's object.</summary>
    public class UniversalAdditionalCameraData : Component
    {
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public AntialiasingMode antialiasing { get; set; }
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
            => camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
}
