// Stand-in for the Unity engine's renderers, meshes, materials and cameras (UnityEngine,
// UnityEngine.Rendering, UnityEngine.Rendering.HighDefinition), and the CharacterController.
// Nothing is drawn: a camera's render marks each shown renderer visible; skins are skinned on the CPU.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// CPU-only imitations of Unity rendering types. Unlike Unity, nothing here checks mesh
    /// readability. SkinnedMeshRenderer bounds and BakeMesh skin every vertex on each call.
    /// HDMaterial validation sets only four keywords, where HDRP derives many more.
    /// </summary>
    public class Texture : Object { }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();
        internal static Shader Named(string name)
        {
            if (!loaded.TryGetValue(name, out Shader shader)) loaded[name] = shader = new Shader { name = name };
            return shader;
        }
        /// <summary>A shader that something loaded has used, else null.</summary>
        public static Shader Find(string name) => loaded.TryGetValue(name, out Shader shader) ? shader : null;
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader;

        public Material(Shader shader) => this.shader = shader;
        public Material(Material source) : this(source.shader)
        {
            name = source.name;
            properties = new Dictionary<string, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
        }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void SetFloat(string property, float value) => properties[property] = value;
        public float GetFloat(string property) => properties.TryGetValue(property, out object v) ? (float)v : 0f;
        public void SetTexture(string property, Texture value) => properties[property] = value;
        public Texture GetTexture(string property) => properties.TryGetValue(property, out object v) ? (Texture)v : null;
        public void SetColor(string property, Color value) => properties[property] = value;
        public bool HasProperty(string property) => properties.ContainsKey(property);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        /// <summary>
        /// Always true in this stub; Unity reports false for meshes imported without read/write
        /// access.
        /// </summary>
        public bool isReadable => true;
    }

    public class Renderer : Behaviour
    {
        Material[] materials = new Material[0];
        public bool forceRenderingOff;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public uint renderingLayerMask = 1;
        public bool isVisible { get; internal set; }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public Material sharedMaterial { get => materials.FirstOrDefault(); set => materials = new[] { value }; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public bool updateWhenOffscreen;

        /// <summary>Linear blend skinning of every vertex, in world space.</summary>
        Vector3[] Skin()
        {
            Matrix4x4[] pose = bones.Select((b, i) => b.localToWorldMatrix * sharedMesh.bindposes[i]).ToArray();
            return sharedMesh.vertices.Select((v, i) =>
            {
                BoneWeight w = sharedMesh.boneWeights[i];
                return pose[w.boneIndex0].MultiplyPoint3x4(v) * w.weight0 + pose[w.boneIndex1].MultiplyPoint3x4(v) * w.weight1 +
                       pose[w.boneIndex2].MultiplyPoint3x4(v) * w.weight2 + pose[w.boneIndex3].MultiplyPoint3x4(v) * w.weight3;
            }).ToArray();
        }
        public void BakeMesh(Mesh mesh)
        {
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            // Only vertices are written here, while Unity's BakeMesh also fills normals, triangles
            // and the rest of the mesh.
            mesh.vertices = Skin().Select(toLocal.MultiplyPoint3x4).ToArray();
        }
        /// <summary>
        /// Tight bounds of the skinned vertices on every read, ignoring updateWhenOffscreen; an
        /// empty mesh gives a zero box at the origin.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                Vector3[] skinned = Skin();
                var b = new Bounds(skinned.FirstOrDefault(), Vector3.zero);
                foreach (Vector3 v in skinned) b.Encapsulate(v);
                return b;
            }
        }
    }

    public class Camera : Behaviour { }

    public class CharacterController : Component
    {
        public Vector3 center;
        public float height = 2f, radius = 0.5f;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        internal static void Begin(Camera camera) => beginCameraRendering?.Invoke(default, camera);
        internal static void End(Camera camera) => endCameraRendering?.Invoke(default, camera);
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public static class HDMaterial
    {
        /// <summary>Sets the keywords that follow from the surface properties.</summary>
        public static void ValidateMaterial(Material material)
        {
            Toggle(material, "_DISABLE_DECALS", material.HasProperty("_SupportDecals") && material.GetFloat("_SupportDecals") == 0f);
            Toggle(material, "_DISABLE_SSR", material.HasProperty("_ReceivesSSR") && material.GetFloat("_ReceivesSSR") == 0f);
            Toggle(material, "_SPECULAR_OCCLUSION_NONE", material.HasProperty("_EnableSpecularOcclusion") && material.GetFloat("_EnableSpecularOcclusion") == 0f);
            Toggle(material, "_EMISSIVE_COLOR_MAP", material.GetTexture("_EmissiveColorMap") != null);
        }
        static void Toggle(Material material, string keyword, bool on)
        {
            if (on) material.EnableKeyword(keyword); else material.DisableKeyword(keyword);
        }
    }
}
