// Stand-in for Unity's Camera: renders nothing; a perspective camera (60° field of view) on a 1920x1080 screen whose projections use real math.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        const float FieldOfView = 60f, NearClipPlane = 0.3f;

        static float Width { get { return Screen.currentResolution.width; } }
        static float Height { get { return Screen.currentResolution.height; } }
        static float HalfHeight { get { return Mathf.Tan(FieldOfView * 0.5f * Mathf.Deg2Rad); } }

        public RenderTexture targetTexture { get; set; }

        public void Render() { }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = HalfHeight * local.z, w = h * Width / Height;
            return new Vector3(local.x / w * 0.5f + 0.5f, local.y / h * 0.5f + 0.5f, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 viewport = WorldToViewportPoint(position);
            return new Vector3(viewport.x * Width, viewport.y * Height, viewport.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float h = HalfHeight * position.z, w = h * Width / Height;
            var local = new Vector3((position.x / Width * 2f - 1f) * w, (position.y / Height * 2f - 1f) * h, position.z);
            return transform.position + transform.rotation * local;
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            Vector3 near = ScreenToWorldPoint(new Vector3(position.x, position.y, NearClipPlane));
            return new Ray(near, near - transform.position);
        }
    }
}
