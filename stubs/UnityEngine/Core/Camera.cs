// Stand-in for Unity's Camera: values only, with orthographic screen/world/viewport conversions (rotation ignored).
using System.Linq;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        // The first enabled camera tagged "MainCamera", as in Unity.
        public static Camera main => FindObjectsOfType<Camera>().Where(c => c.enabled).FirstOrDefault(c => c.CompareTag("MainCamera"));

        /// <summary>
        /// Starts orthographic, whereas a camera newly created in Unity is perspective; the
        /// conversions below stay orthographic even when this is false, while Unity then projects
        /// in perspective.
        /// </summary>
        public bool orthographic { get; set; } = true;
        public float orthographicSize { get; set; } = 5f;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        float m_Aspect = -1;
        public float aspect { get => m_Aspect > 0 ? m_Aspect : (float)pixelWidth / pixelHeight; set => m_Aspect = value; }
        public void ResetAspect() => m_Aspect = -1;

        Vector2 HalfExtents => new Vector2(orthographicSize * aspect, orthographicSize);

        public Vector3 ScreenToWorldPoint(Vector3 p) => ViewportToWorldPoint(ScreenToViewportPoint(p));
        public Vector3 WorldToScreenPoint(Vector3 p) => ViewportToScreenPoint(WorldToViewportPoint(p));
        public Vector3 ScreenToViewportPoint(Vector3 p) => new Vector3(p.x / pixelWidth, p.y / pixelHeight, p.z);
        public Vector3 ViewportToScreenPoint(Vector3 p) => new Vector3(p.x * pixelWidth, p.y * pixelHeight, p.z);
        public Vector3 ViewportToWorldPoint(Vector3 p)
        {
            var c = transform.position; var h = HalfExtents;
            return new Vector3(c.x + (p.x - 0.5f) * 2f * h.x, c.y + (p.y - 0.5f) * 2f * h.y, c.z + p.z);
        }
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var c = transform.position; var h = HalfExtents;
            return new Vector3((p.x - c.x) / (2f * h.x) + 0.5f, (p.y - c.y) / (2f * h.y) + 0.5f, p.z - c.z);
        }
    }
}
