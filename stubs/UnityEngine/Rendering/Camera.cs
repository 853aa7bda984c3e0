// Stand-in for the Unity engine (see README.md): Camera with Camera.main and the perspective projection maths; nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        /// <summary>Called for every camera before it culls, once a frame (raised by EngineHost.Step).</summary>
        public static CameraCallback onPreCull;

        /// <summary>Vertical field of view in degrees.</summary>
        public float fieldOfView { get; set; } = 60f;

        public float nearClipPlane { get; set; } = 0.3f;

        public float depth { get; set; }

        public int pixelWidth
        {
            get { return Screen.width; }
        }

        public int pixelHeight
        {
            get { return Screen.height; }
        }

        private float Aspect
        {
            get { return pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f; }
        }

        private float TanHalfFov
        {
            get { return Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad); }
        }

        /// <summary>The first enabled camera on an active object tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                foreach (Component c in World.components)
                {
                    if (c is Camera cam && cam.isActiveAndEnabled && cam.gameObjectValue.tagValue == "MainCamera")
                    {
                        return cam;
                    }
                }
                return null;
            }
        }

        /// <summary>Every enabled camera on an active object, in depth order (the order they draw in).</summary>
        internal static List<Camera> Rendering()
        {
            return World.components.OfType<Camera>().Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ToList();
        }

        // Viewport: (0,0) bottom left, (1,1) top right; z is the distance in front of the camera in world units.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 local = Quaternion.Inverse(t.rotation) * (position - t.position);
            float tan = TanHalfFov;
            float x = local.x / (local.z * tan * Aspect);
            float y = local.y / (local.z * tan);
            return new Vector3((x + 1f) * 0.5f, (y + 1f) * 0.5f, local.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float tan = TanHalfFov;
            var local = new Vector3(
                (position.x * 2f - 1f) * position.z * tan * Aspect,
                (position.y * 2f - 1f) * position.z * tan,
                position.z);
            Transform t = transform;
            return t.position + t.rotation * local;
        }

        // Screen: pixels from the bottom left; z is the distance in front of the camera in world units.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            return ViewportToWorldPoint(new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z));
        }

        /// <summary>A ray from the near plane through the screen point, away from the camera.</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            Vector3 origin = ScreenToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            return new Ray(origin, origin - transform.position);
        }
    }
}
