// Stand-in for Unity (UnityEngine): meshes, renderers, materials, lights, LODs, textures, sprites and colliders as plain data; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine;

public sealed class Mesh : Object
{
    public Bounds bounds { get; set; }
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public class Renderer : Component
{
    private Material[] materialArray = new Material[0];
    private bool hasLocalBounds;
    private Bounds localBoundsValue;

    public bool enabled { get; set; } = true;
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public bool receiveShadows { get; set; } = true;
    public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
    public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
    public uint renderingLayerMask { get; set; } = 1u;

    public Material sharedMaterial
    {
        get { return materialArray.Length > 0 ? materialArray[0] : null; }
        set
        {
            Material[] m = materialArray.Length > 0 ? (Material[])materialArray.Clone() : new Material[1];
            m[0] = value;
            materialArray = m;
        }
    }

    // Like Unity, the getter hands out a copy of the array.
    public Material[] sharedMaterials
    {
        get { return (Material[])materialArray.Clone(); }
        set { materialArray = value != null ? (Material[])value.Clone() : new Material[0]; }
    }

    // Until set, the mesh's own bounds (MeshFilter's for a MeshRenderer, sharedMesh's for a skinned one).
    public Bounds localBounds
    {
        get { return hasLocalBounds ? localBoundsValue : MeshBounds(); }
        set { localBoundsValue = value; hasLocalBounds = true; }
    }

    internal virtual Bounds MeshBounds() => new Bounds(Vector3.zero, Vector3.zero);
}

public sealed class MeshRenderer : Renderer
{
    internal override Bounds MeshBounds()
    {
        MeshFilter f = GetComponent<MeshFilter>();
        return f && f.sharedMesh ? f.sharedMesh.bounds : base.MeshBounds();
    }
}

public sealed class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh { get; set; }

    internal override Bounds MeshBounds() => sharedMesh ? sharedMesh.bounds : base.MeshBounds();

    // No bones are simulated: the baked mesh is the shared mesh as it is.
    public void BakeMesh(Mesh mesh)
    {
        if (mesh == null) throw new ArgumentNullException(nameof(mesh));
        mesh.bounds = sharedMesh ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }
}

public class Shader : Object
{
    private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();

    /// <summary>
    /// Any non-empty name yields a Shader here, created and cached on first request. Unity's
    /// Shader.Find returns null when no shader of that name is available.
    /// </summary>
    public static Shader Find(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        if (!Shaders.TryGetValue(name, out Shader s) || !s) Shaders[name] = s = new Shader { name = name };
        return s;
    }
}

public class Material : Object
{
    private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
    private readonly HashSet<string> keywords = new HashSet<string>();

    public Material(Shader shader)
    {
        this.shader = shader;
    }

    public Material(Material source)
    {
        shader = source.shader;
        name = source.name;
        color = source.color;
        properties = new Dictionary<string, object>(source.properties);
        keywords = new HashSet<string>(source.keywords);
    }

    public Shader shader { get; set; }
    /// <summary>
    /// color and SetColor are kept apart here, so SetColor("_Color", c) leaves color unchanged. In
    /// Unity, color is shorthand for the "_Color" property, so a write through either one shows
    /// through the other.
    /// </summary>
    public Color color { get; set; } = Color.white;
    public void SetColor(string name, Color value) => properties[name] = value;
    public void EnableKeyword(string keyword) => keywords.Add(keyword);

    internal override Object CloneAsset() => new Material(this);
}

public enum LightType
{
    Spot = 0, Directional = 1, Point = 2, Area = 3,
}

public enum LightShadows
{
    None = 0, Hard = 1, Soft = 2,
}

public sealed class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float range { get; set; } = 10f;
    public float intensity { get; set; } = 1f;
    public LightShadows shadows { get; set; } = LightShadows.None;
}

public struct LOD
{
    public float screenRelativeTransitionHeight;
    public Renderer[] renderers;

    public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
    {
        this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
        this.renderers = renderers;
    }
}

public sealed class LODGroup : Component
{
    private LOD[] lods = new LOD[0];
    public LOD[] GetLODs() => Copy(lods);
    public void SetLODs(LOD[] value) => lods = Copy(value ?? new LOD[0]);

    private static LOD[] Copy(LOD[] source)
    {
        var copy = new LOD[source.Length];
        for (int i = 0; i < source.Length; i++)
        {
            copy[i] = new LOD(source[i].screenRelativeTransitionHeight, (Renderer[])source[i].renderers?.Clone() ?? new Renderer[0]);
        }
        return copy;
    }
}

public enum TextureFormat
{
    Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5,
}

public enum FilterMode
{
    Point = 0, Bilinear = 1, Trilinear = 2,
}

public enum TextureWrapMode
{
    Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3,
}

public class Texture : Object
{
    public int width { get; protected set; }
    public int height { get; protected set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
}

public sealed class Texture2D : Texture
{
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
    {
    }

    /// <summary>
    /// textureFormat and mipChain are ignored and no pixel data is stored; only width and height
    /// are kept. Unity's Texture2D keeps the format and allocates pixels and mip levels.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        this.width = width;
        this.height = height;
    }
}

public sealed class Sprite : Object
{
    /// <summary>
    /// rect and pivot are ignored and the Sprite keeps no link to texture. In Unity, the returned
    /// sprite covers that rect of the texture around that pivot.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
    {
        if (!texture) throw new ArgumentNullException(nameof(texture));
        return new Sprite();
    }
}

public class PhysicMaterial : Object
{
}

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public PhysicMaterial sharedMaterial { get; set; }
}

public sealed class BoxCollider : Collider
{
    public Vector3 center { get; set; } = Vector3.zero;
    public Vector3 size { get; set; } = Vector3.one;
}

public sealed class SphereCollider : Collider
{
    public Vector3 center { get; set; } = Vector3.zero;
    public float radius { get; set; } = 0.5f;
}

public sealed class CapsuleCollider : Collider
{
    public Vector3 center { get; set; } = Vector3.zero;
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public int direction { get; set; } = 1;
}

public sealed class MeshCollider : Collider
{
    public Mesh sharedMesh { get; set; }
    public bool convex { get; set; }
}

internal static class Primitives
{
    private static readonly Dictionary<PrimitiveType, Mesh> Meshes = new Dictionary<PrimitiveType, Mesh>();
    private static Material defaultMaterial;

    // Unity's built-in shapes: a shared mesh (cube and sphere 1 across, capsule and cylinder 2 high),
    // the default material and the matching collider.
    internal static GameObject Create(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        if (!Meshes.TryGetValue(type, out Mesh mesh) || !mesh)
        {
            Vector3 size = type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f)
                : type == PrimitiveType.Plane ? new Vector3(10f, 0f, 10f)
                : type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f)
                : Vector3.one;
            Meshes[type] = mesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
        }
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        if (!defaultMaterial) defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
        go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
        if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
        else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
        else if (type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder) go.AddComponent<CapsuleCollider>();
        else go.AddComponent<MeshCollider>().sharedMesh = mesh;
        return go;
    }
}
