// Stand-in for the Unity engine: textures, materials, renderers and cameras. Nothing is drawn.
namespace UnityEngine
{
    public class Texture : Object
    {
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MeshRenderer : Renderer
    {
    }
}
