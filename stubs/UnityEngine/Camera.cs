// Stand-in for the Unity engine (UnityEngine): Camera with real projection math (screen to ray, world to screen); nothing is rendered, for running the mod outside the game.
namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4,
    }

    /// <summary>
    /// A camera looks down its transform's +z. Its projection is the perspective one from fieldOfView
    /// (vertical, degrees), the aspect of its target (render texture or screen) and the clip planes,
    /// unless the mod set projectionMatrix.
    /// </summary>
    public class Camera : Behaviour
    {
        Matrix4x4? customProjection;

        /// <summary>The first enabled camera, on an active object tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsOfType<Camera>())
                    if (c.enabled && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;

        /// <summary>Width over height of the target (render texture or screen).</summary>
        public float aspect => PixelHeight > 0 ? (float)PixelWidth / PixelHeight : 1f;

        int PixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int PixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (customProjection.HasValue) return customProjection.Value;
                float top = nearClipPlane * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                float right = top * aspect;
                return Matrix4x4.Frustum(-right, right, -top, top, nearClipPlane, farClipPlane);
            }
            set => customProjection = value;
        }

        /// <summary>World to camera space: camera space looks down -z, as in Unity (and OpenGL).</summary>
        Matrix4x4 WorldToCamera =>
            Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

        /// <summary>Copies the other camera's settings, and its position, rotation and layer.</summary>
        public void CopyFrom(Camera other)
        {
            if (other == null) return;
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            depth = other.depth;
            cullingMask = other.cullingMask;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture;
            allowHDR = other.allowHDR;
            allowMSAA = other.allowMSAA;
            customProjection = other.customProjection;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
            gameObject.layer = other.gameObject.layer;
        }

        /// <summary>Viewport x, y in 0..1 from the bottom left; z is the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = WorldToCamera.MultiplyPoint3x4(position);
            Matrix4x4 p = projectionMatrix;
            float cx = p.m00 * view.x + p.m01 * view.y + p.m02 * view.z + p.m03;
            float cy = p.m10 * view.x + p.m11 * view.y + p.m12 * view.z + p.m13;
            float cw = p.m30 * view.x + p.m31 * view.y + p.m32 * view.z + p.m33;
            if (cw == 0f) cw = 1E-7f;
            return new Vector3((cx / cw + 1f) * 0.5f, (cy / cw + 1f) * 0.5f, -view.z);
        }

        /// <summary>Pixels from the bottom left of the target; z is the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 vp = WorldToViewportPoint(position);
            return new Vector3(vp.x * PixelWidth, vp.y * PixelHeight, vp.z);
        }

        /// <summary>The ray from the near plane through the given pixel (from the bottom left).</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float nx = PixelWidth > 0 ? pos.x / PixelWidth * 2f - 1f : 0f;
            float ny = PixelHeight > 0 ? pos.y / PixelHeight * 2f - 1f : 0f;
            Matrix4x4 clipToWorld = (projectionMatrix * WorldToCamera).inverse;
            Vector3 near = clipToWorld.MultiplyPoint(new Vector3(nx, ny, -1f));
            Vector3 far = clipToWorld.MultiplyPoint(new Vector3(nx, ny, 1f));
            return new Ray(near, far - near);
        }
    }
}
