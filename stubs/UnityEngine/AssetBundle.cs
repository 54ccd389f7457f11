// Stand-in for the Unity engine's AssetBundle (UnityEngine). It reads the stand-in's own text
// format, one record a line, fields split by '|', '#' starting a comment:
//   prefab|asset name|root node
//   node|name|parent node (empty for a root)|world position x,y,z|world rotation x,y,z,w[|HumanBodyBones name]
//   animator|node|human or generic        an Animator; a human one maps the nodes' human bones
//   material|name|shader|main texture name
//   skin|node|material|bone nodes a,b,...|vertices x,y,z@bone=weight,bone=weight;...   world positions at rest
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        /// <summary>Null when the file is missing.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            var nodes = new Dictionary<string, Transform>();
            var humanBones = new Dictionary<HumanBodyBones, Transform>();
            var materials = new Dictionary<string, Material>();
            foreach (string line in File.ReadAllLines(path))
            {
                string[] f = line.Split('#')[0].Split('|').Select(s => s.Trim()).ToArray();
                switch (f[0])
                {
                    case "node":
                        // Nodes are built with the constructor that leaves them out of
                        // Engine.scene, so loaded prefabs take no part in frames until they are
                        // instantiated.
                        var go = new GameObject(f[1], true);
                        if (f[2] != "") go.transform.SetParent(nodes[f[2]], false);
                        go.transform.position = Vector(f[3]);
                        float[] q = Floats(f[4]);
                        go.transform.rotation = new Quaternion(q[0], q[1], q[2], q[3]);
                        nodes[f[1]] = go.transform;
                        if (f.Length > 5) humanBones[Enum.Parse<HumanBodyBones>(f[5])] = go.transform;
                        break;
                    case "animator":
                        var animator = nodes[f[1]].gameObject.AddComponent<Animator>();
                        if (f[2] == "human")
                        {
                            animator.human = new Transform[(int)HumanBodyBones.LastBone];
                            foreach (var pair in humanBones) animator.human[(int)pair.Key] = pair.Value;
                        }
                        break;
                    case "material":
                        materials[f[1]] = new Material(Shader.Named(f[2])) { name = f[1], mainTexture = new Texture { name = f[3] } };
                        break;
                    case "skin":
                        Transform holder = nodes[f[1]];
                        var skin = holder.gameObject.AddComponent<SkinnedMeshRenderer>();
                        skin.sharedMaterial = materials[f[2]];
                        skin.bones = f[3].Split(',').Select(b => nodes[b]).ToArray();
                        Matrix4x4 toLocal = holder.worldToLocalMatrix;
                        var mesh = new Mesh { name = f[1] };
                        mesh.bindposes = skin.bones.Select(b => b.worldToLocalMatrix * holder.localToWorldMatrix).ToArray();
                        string[][] vertices = f[4].Split(';').Select(v => v.Split('@')).ToArray();
                        mesh.vertices = vertices.Select(v => toLocal.MultiplyPoint3x4(Vector(v[0]))).ToArray();
                        mesh.boneWeights = vertices.Select(v => Weights(v[1])).ToArray();
                        skin.sharedMesh = mesh;
                        break;
                    case "prefab":
                        bundle.assets[f[1]] = nodes[f[2]].gameObject;
                        break;
                }
            }
            return bundle;
        }

        /// <summary>Null for a name the bundle does not hold.</summary>
        public T LoadAsset<T>(string assetName) where T : Object => assets.TryGetValue(assetName, out Object asset) ? asset as T : null;

        static float[] Floats(string text) => text.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        static Vector3 Vector(string text) { float[] v = Floats(text); return new Vector3(v[0], v[1], v[2]); }
        static BoneWeight Weights(string text)
        {
            var pairs = text.Split(',').Select(p => p.Split('=')).Select(p => (int.Parse(p[0]), float.Parse(p[1], CultureInfo.InvariantCulture))).ToArray();
            var w = new BoneWeight();
            if (pairs.Length > 0) (w.boneIndex0, w.weight0) = pairs[0];
            if (pairs.Length > 1) (w.boneIndex1, w.weight1) = pairs[1];
            if (pairs.Length > 2) (w.boneIndex2, w.weight2) = pairs[2];
            if (pairs.Length > 3) (w.boneIndex3, w.weight3) = pairs[3];
            return w;
        }
    }
}
