// Stand-in for the Unity engine (see README.md): RectTransform, the Transform of UI objects, and RectTransformUtility.
namespace UnityEngine
{
    /// <summary>
    /// A Transform with a rectangle: anchoredPosition is the local position's x and y (a plain model
    /// with the anchors' reference point at the parent's origin); the rectangle's size is the
    /// parent's size spread between the anchors plus sizeDelta.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 _sizeDelta = new Vector2(100f, 100f);
        private Vector2 _pivot = new Vector2(0.5f, 0.5f);

        private RectTransform()
        {
        }

        public Vector2 anchoredPosition
        {
            get
            {
                Vector3 p = localPosition;
                return new Vector2(p.x, p.y);
            }
            set { localPosition = new Vector3(value.x, value.y, localPosition.z); }
        }

        public Vector2 anchorMin
        {
            get { return _anchorMin; }
            set { _anchorMin = value; }
        }

        public Vector2 anchorMax
        {
            get { return _anchorMax; }
            set { _anchorMax = value; }
        }

        public Vector2 sizeDelta
        {
            get { return _sizeDelta; }
            set { _sizeDelta = value; }
        }

        public Vector2 pivot
        {
            get { return _pivot; }
            set { _pivot = value; }
        }

        /// <summary>The lower left corner relative to the lower left anchor.</summary>
        public Vector2 offsetMin
        {
            get
            {
                Vector2 a = anchoredPosition;
                return new Vector2(a.x - _sizeDelta.x * _pivot.x, a.y - _sizeDelta.y * _pivot.y);
            }
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta = _sizeDelta - change;
                Vector2 a = anchoredPosition;
                anchoredPosition = new Vector2(a.x + change.x * (1f - _pivot.x), a.y + change.y * (1f - _pivot.y));
            }
        }

        /// <summary>The upper right corner relative to the upper right anchor.</summary>
        public Vector2 offsetMax
        {
            get
            {
                Vector2 a = anchoredPosition;
                return new Vector2(a.x + _sizeDelta.x * (1f - _pivot.x), a.y + _sizeDelta.y * (1f - _pivot.y));
            }
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta = _sizeDelta + change;
                Vector2 a = anchoredPosition;
                anchoredPosition = new Vector2(a.x + change.x * _pivot.x, a.y + change.y * _pivot.y);
            }
        }

        /// <summary>The rectangle in local space, its origin at the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        internal Vector2 Size()
        {
            if (IsScreenCanvas())
            {
                return new Vector2(Screen.width, Screen.height);
            }
            Vector2 parentSize = parentValue is RectTransform parentRect ? parentRect.Size() : Vector2.zero;
            return new Vector2(parentSize.x * (_anchorMax.x - _anchorMin.x) + _sizeDelta.x,
                parentSize.y * (_anchorMax.y - _anchorMin.y) + _sizeDelta.y);
        }

        /// <summary>A root canvas that is not in world space: it covers the screen.</summary>
        private bool IsScreenCanvas()
        {
            Canvas canvas = gameObjectValue.GetComponent<Canvas>();
            if (canvas == null || canvas.renderMode == RenderMode.WorldSpace)
            {
                return false;
            }
            return parentValue == null || parentValue.gameObjectValue.GetComponentInParent<Canvas>(true) == null;
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// Turns a screen point into a point in the rectangle's local space: for an overlay canvas
        /// (camera null) the canvas lives in screen pixels, so the point is taken straight into the
        /// rectangle's space; with a camera, the camera's ray through the point meets the
        /// rectangle's plane. False when the ray misses the plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            Vector3 world;
            if (cam == null)
            {
                world = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
            }
            else
            {
                // The camera's ray through the point, from two points it sees at different depths.
                Vector3 near = cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, cam.nearClipPlane));
                Vector3 far = cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, cam.nearClipPlane + 1f));
                var ray = new Ray(near, far - near);
                Vector3 normal = rect.rotation * Vector3.back;
                float facing = Vector3.Dot(ray.direction, normal);
                if (Mathf.Abs(facing) < 1e-6f)
                {
                    return false;
                }
                float distance = Vector3.Dot(rect.position - ray.origin, normal) / facing;
                if (distance < 0f)
                {
                    return false;
                }
                world = ray.origin + ray.direction * distance;
            }
            Vector3 local = rect.InverseTransformPoint(world);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }
    }
}
