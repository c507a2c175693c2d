// Stand-in for the Unity engine: Camera. It renders nothing, but keeps its settings and projects points
// between world, viewport and screen with a real perspective or orthographic projection from its transform.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    [Flags]
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2 }

    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2 }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public bool orthographic;
        public float orthographicSize = 5f;
        public float depth;
        public int cullingMask = -1;
        public int eventMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.192f, 0.302f, 0.475f, 0.02f);
        public Rect rect = new Rect(0f, 0f, 1f, 1f);
        public RenderTexture targetTexture;
        public bool useOcclusionCulling = true;
        public bool hdr;
        public DepthTextureMode depthTextureMode;
        public RenderingPath renderingPath = RenderingPath.UsePlayerSettings;
        public float[] layerCullDistances = new float[32];
        public bool layerCullSpherical;

        float m_Aspect = -1f;

        // Old name of orthographic.
        public bool isOrthoGraphic { get { return orthographic; } set { orthographic = value; } }

        public static Camera current { get; private set; }

        static List<Camera> ActiveCameras()
        {
            List<Camera> list = new List<Camera>();
            foreach (Object o in FindObjectsOfType(typeof(Camera)))
            {
                Camera c = o as Camera;
                if (c != null && c.isActiveAndEnabled) list.Add(c);
            }
            list.Sort((a, b) => a.depth.CompareTo(b.depth));
            return list;
        }

        // The first enabled camera tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Camera c in ActiveCameras())
                    if (c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        // Old name of main.
        public static Camera mainCamera { get { return main; } }

        public static Camera[] allCameras { get { return ActiveCameras().ToArray(); } }

        float TargetWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }
        float TargetHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }

        public Rect pixelRect
        {
            get
            {
                float w = TargetWidth, h = TargetHeight;
                return new Rect(rect.x * w, rect.y * h, rect.width * w, rect.height * h);
            }
            set
            {
                float w = TargetWidth, h = TargetHeight;
                rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h);
            }
        }

        public float pixelWidth { get { return pixelRect.width; } }
        public float pixelHeight { get { return pixelRect.height; } }

        public float aspect
        {
            get
            {
                if (m_Aspect > 0f) return m_Aspect;
                float h = pixelHeight;
                return h > 0f ? pixelWidth / h : 1f;
            }
            set { m_Aspect = value; }
        }

        // Half the view's height at distance z in front of the camera.
        float HalfHeightAt(float z)
        {
            if (orthographic) return orthographicSize;
            return (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f) * z;
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float z = local.z;
            float hh = HalfHeightAt(z);
            float hw = hh * aspect;
            if (hh == 0f) return new Vector3(0.5f, 0.5f, z);
            return new Vector3(local.x / (2f * hw) + 0.5f, local.y / (2f * hh) + 0.5f, z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float z = position.z;
            float hh = HalfHeightAt(z);
            float hw = hh * aspect;
            Vector3 local = new Vector3((position.x - 0.5f) * 2f * hw, (position.y - 0.5f) * 2f * hh, z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect r = pixelRect;
            float x = r.width != 0f ? (position.x - r.x) / r.width : 0f;
            float y = r.height != 0f ? (position.y - r.y) / r.height : 0f;
            return new Vector3(x, y, position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) { return ViewportToScreenPoint(WorldToViewportPoint(position)); }
        public Vector3 ScreenToWorldPoint(Vector3 position) { return ViewportToWorldPoint(ScreenToViewportPoint(position)); }

        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 origin = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            if (orthographic) return new Ray(origin, transform.rotation * Vector3.forward);
            return new Ray(origin, origin - transform.position);
        }

        public Ray ScreenPointToRay(Vector3 position) { return ViewportPointToRay(ScreenToViewportPoint(position)); }

        public void CopyFrom(Camera other)
        {
            if (other == null) return;
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            orthographic = other.orthographic;
            orthographicSize = other.orthographicSize;
            depth = other.depth;
            cullingMask = other.cullingMask;
            eventMask = other.eventMask;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            rect = other.rect;
            targetTexture = other.targetTexture;
            useOcclusionCulling = other.useOcclusionCulling;
            hdr = other.hdr;
            depthTextureMode = other.depthTextureMode;
            renderingPath = other.renderingPath;
            layerCullDistances = (float[])other.layerCullDistances.Clone();
            layerCullSpherical = other.layerCullSpherical;
            m_Aspect = other.m_Aspect;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
        }

        // Nothing is drawn by the stand-in.
        public void Render() { }
        /// <summary>
        /// Also empty, unlike Unity, which renders the view with the replacement shader.
        /// </summary>
        public void RenderWithShader(Shader shader, string replacementTag) { }
    }
}
