// Stand-in for the game engine (UnityEngine): materials with named colour properties, meshes with bounds,
// renderers, lights and the search over loaded objects. Nothing is drawn. Written from what the mods and
// the stand-in games call; not the engine.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Shader.Find here makes and caches a shader for any name, where Unity returns null for a
    /// shader it cannot find.
    /// </summary>
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            if (!loaded.TryGetValue(name, out Shader shader) || !shader)
            {
                loaded[name] = shader = new Shader { name = name };
            }
            return shader;
        }
    }

    public class Texture : Object
    {
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors;

        public Material(Shader shader)
        {
            this.shader = shader;
            colors = new Dictionary<string, Color>();
        }

        /// <summary>A copy with the source's name, shader, texture and colours.</summary>
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            mainTexture = source.mainTexture;
            colors = new Dictionary<string, Color>(source.colors);
        }

        public Shader shader { get; set; }

        public Texture mainTexture { get; set; }

        /// <summary>
        /// True only for names set on this material or on its source, where in Unity the shader's
        /// properties decide.
        /// </summary>
        public bool HasProperty(string name) => colors.ContainsKey(name);

        public Color GetColor(string name) => colors.TryGetValue(name, out Color color) ? color : default;

        public void SetColor(string name, Color value) => colors[name] = value;
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];

        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value }.Concat(sharedMaterials.Skip(1)).ToArray();
        }

        /// <summary>The world-space box around the mesh of the object's MeshFilter.</summary>
        public Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                if (!filter || !filter.sharedMesh)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                Bounds local = filter.sharedMesh.bounds;
                Matrix4x4 toWorld = transform.localToWorldMatrix;
                var world = new Bounds(toWorld.MultiplyPoint3x4(local.min), Vector3.zero);
                for (int corner = 1; corner < 8; corner++)
                {
                    world.Encapsulate(toWorld.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3(
                        (corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1))));
                }
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class TrailRenderer : Renderer
    {
        public float widthMultiplier = 1f;
        public Gradient colorGradient = new Gradient();
    }

    public class LineRenderer : Renderer
    {
        public Gradient colorGradient = new Gradient();
    }

    public class Light : Behaviour
    {
        public float intensity = 1f;
        public Color color = Color.white;
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, prefabs, inactive objects and assets included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }
}
