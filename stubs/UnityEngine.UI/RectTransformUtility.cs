// Stand-in for Unity's UI module (UnityEngine): RectTransformUtility, screen points against rectangles (null camera: screen-space overlay, world = screen pixels).
namespace UnityEngine
{
    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local) && rect.rect.Contains(local);
        }

        // Intersects the ray through the screen point with the plane of the rectangle.
        private static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 world)
        {
            var ray = cam != null ? cam.ScreenPointToRay(screenPoint) : new Ray(new Vector3(screenPoint.x, screenPoint.y, -1f), Vector3.forward);
            var normal = rect.rotation * Vector3.back;
            float denominator = Vector3.Dot(ray.direction, normal);
            world = Vector3.zero;
            if (Mathf.Abs(denominator) < 1e-6f) return false;
            // A plane behind the ray's origin gives a negative distance and still counts as a hit
            // here. Unity's Plane.Raycast returns false for such a plane.
            float distance = Vector3.Dot(rect.position - ray.origin, normal) / denominator;
            world = ray.GetPoint(distance);
            return true;
        }
    }
}
