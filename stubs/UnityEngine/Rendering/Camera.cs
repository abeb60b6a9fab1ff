// Stand-in for Unity's Camera: draws nothing; maps between world and screen with an orthographic
// projection (no rotation) centred on the camera, orthographicSize world units from centre to top
// edge of a Screen.width x Screen.height screen. z of a screen point is the depth in front of the camera.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float orthographicSize { get; set; } = 5f;

        /// <summary>Where Render would draw (null: the screen).</summary>
        public RenderTexture targetTexture { get; set; }

        /// <summary>The first active and enabled camera (the stand-in has no tags).</summary>
        public static Camera main
        {
            get
            {
                foreach (var cam in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (cam.isActiveAndEnabled) return cam;
                return null;
            }
        }

        private float PixelsPerUnit => Screen.height / (2f * orthographicSize);

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 c = transform.position;
            return new Vector3((position.x - c.x) * PixelsPerUnit + Screen.width * 0.5f,
                (position.y - c.y) * PixelsPerUnit + Screen.height * 0.5f, position.z - c.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Vector3 c = transform.position;
            return new Vector3((position.x - Screen.width * 0.5f) / PixelsPerUnit + c.x,
                (position.y - Screen.height * 0.5f) / PixelsPerUnit + c.y, c.z + position.z);
        }

        /// <summary>Unity draws the view into targetTexture here; the stand-in draws nothing, so the target stays blank.</summary>
        public void Render()
        {
        }

        /// <summary>Orthographic: the ray starts on the camera plane under the screen point and looks along +z.</summary>
        public Ray ScreenPointToRay(Vector3 pos) =>
            new Ray(ScreenToWorldPoint(new Vector3(pos.x, pos.y, 0f)), new Vector3(0f, 0f, 1f));
    }
}
