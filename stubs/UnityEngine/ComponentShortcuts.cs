// Stand-in for the Unity engine: the shortcut properties (renderer, animation, collider, camera ...) that
// Component and GameObject had in Unity 4; each returns the attached component of that type or null.
namespace UnityEngine
{
    public partial class Component
    {
        public Renderer renderer { get { return owner != null ? owner.renderer : null; } }
        public Animation animation { get { return owner != null ? owner.animation : null; } }
        public Collider collider { get { return owner != null ? owner.collider : null; } }
        public Camera camera { get { return owner != null ? owner.camera : null; } }
        public Rigidbody rigidbody { get { return owner != null ? owner.rigidbody : null; } }
        public ParticleSystem particleSystem { get { return owner != null ? owner.particleSystem : null; } }
        public GUIText guiText { get { return owner != null ? owner.guiText : null; } }
    }

    public sealed partial class GameObject
    {
        public Renderer renderer { get { return GetComponent<Renderer>(); } }
        public Animation animation { get { return GetComponent<Animation>(); } }
        public Collider collider { get { return GetComponent<Collider>(); } }
        public Camera camera { get { return GetComponent<Camera>(); } }
        public Rigidbody rigidbody { get { return GetComponent<Rigidbody>(); } }
        public ParticleSystem particleSystem { get { return GetComponent<ParticleSystem>(); } }
        public GUIText guiText { get { return GetComponent<GUIText>(); } }
    }
}
