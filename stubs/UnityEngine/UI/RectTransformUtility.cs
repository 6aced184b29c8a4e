// Stand-in for Unity: RectTransformUtility. Written from the game's calls and Unity's documented behaviour.
namespace UnityEngine
{
    public static class RectTransformUtility
    {
        /// <summary>
        /// Casts the screen point (a ray from cam, or straight along +z in screen-pixel world space when
        /// cam is null, as for overlay canvases) onto the rect's plane and returns it in rect-local space.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            var canvas = rect.GetComponentInParent<Canvas>();
            if (canvas != null) canvas.rootCanvas.Refresh();
            var ray = cam != null ? cam.ScreenPointToRay(screenPoint)
                : new Ray(new Vector3(screenPoint.x, screenPoint.y, rect.position.z - 100f), Vector3.forward);
            var plane = new Plane(rect.rotation * Vector3.back, rect.position);
            if (!plane.Raycast(ray, out float distance)) return false;
            localPoint = rect.InverseTransformPoint(ray.GetPoint(distance));
            return true;
        }
    }
}
