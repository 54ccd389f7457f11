/*
 * Raises the replacement model so its lowest foot vertex rests just above the bottom of the
 * player's CharacterController. On the first update it scans the replacement's readable skinned
 * meshes and keeps only the vertices weighted at least half to foot or toe bones. On each grounded
 * update it skins those vertices on the CPU, takes the lowest world height, and turns the gap to
 * the controller bottom into a lift. Every update, grounded or not, adds the last lift to the
 * model's position after the base update.
 */
using ModelReplacement;
using System.Collections.Generic;
using UnityEngine;
namespace MaugaPortDePaix;

public class GroundedAvatarUpdater : AvatarBodyUpdater.AvatarUpdater
{
  /// <summary>
  /// Cached foot data for one mesh; Pose is indexed like Bones and Bind, but only the indices
  /// listed in Used are ever filled.
  /// </summary>
  private sealed class FootMesh
  {
    internal Transform[] Bones;
    internal Matrix4x4[] Bind;
    internal Matrix4x4[] Pose;
    internal Vector3[] Vertices;
    internal BoneWeight[] Weights;
    internal int[] Used;
  }

  private readonly List<FootMesh> feet = new List<FootMesh>();
  private bool initialized;
  private bool reported;
  private CharacterController capsule;
  private float lastLift;

  /// <summary>
  /// Matches the lowercased name exactly against four foot and toe names; a null or destroyed bone
  /// counts as not a foot.
  /// </summary>
  private static bool IsFoot(Transform bone) { if (!bone) return false; string name = bone.name.ToLowerInvariant(); return name == "leg left foot" || name == "leg right foot" || name == "leg left toes" || name == "leg right toes"; }
  /// <summary>
  /// Sums only the influences that land on foot bones, e.g. 0.4 foot + 0.3 toes + 0.3 lower leg
  /// gives 0.7, so the vertex is kept.
  /// </summary>
  private static float FootWeight(BoneWeight w, Transform[] b) { float total = 0f; if (w.weight0 > 0f && IsFoot(b[w.boneIndex0])) total += w.weight0; if (w.weight1 > 0f && IsFoot(b[w.boneIndex1])) total += w.weight1; if (w.weight2 > 0f && IsFoot(b[w.boneIndex2])) total += w.weight2; if (w.weight3 > 0f && IsFoot(b[w.boneIndex3])) total += w.weight3; return total; }
  private void InitializeFeet() 
  {
    // Set first so the scan runs only once; if nothing qualifies, feet stays empty and UpdateModel
    // returns early from then on.
    initialized = true; 
    capsule = player.GetComponent<CharacterController>(); 

    foreach (SkinnedMeshRenderer renderer in replacement.GetComponentsInChildren<SkinnedMeshRenderer>())
    {
      Mesh shared = renderer.sharedMesh;
      if (!shared || !shared.isReadable)
        continue;
      
      Transform[] bones = renderer.bones; 
      BoneWeight[] weights = shared.boneWeights; 
      Vector3[] vertices = shared.vertices; 
      
      // Each vertex needs its own weight entry; meshes without matching skin weights are skipped.
      if (weights.Length != vertices.Length)
        continue; 
      
      List<Vector3> footVertices = new List<Vector3>(); 
      List<BoneWeight> footWeights = new List<BoneWeight>(); 
      HashSet<int> used = new HashSet<int>(); 

      for (int i = 0; i < vertices.Length; i++)
      {
        var w = weights[i]; 
        if (FootWeight(w, bones) < 0.5f)
          continue; 

        footVertices.Add(vertices[i]); 
        footWeights.Add(w); 
        
        // Every bone influencing a kept vertex is recorded, not only foot bones, because skinning
        // the vertex needs all of its influences.
        if (w.weight0 > 0f) used.Add(w.boneIndex0);
        if (w.weight1 > 0f) used.Add(w.boneIndex1);
        if (w.weight2 > 0f) used.Add(w.boneIndex2);
        if (w.weight3 > 0f) used.Add(w.boneIndex3);
      }

      if (footVertices.Count == 0)
        continue; 

      int[] usedBones = new int[used.Count]; 
      used.CopyTo(usedBones); 

      feet.Add(new FootMesh{
        Bones = bones, 
          Bind = shared.bindposes, 
          Pose = new Matrix4x4[bones.Length], 
          Vertices = footVertices.ToArray(), 
          Weights = footWeights.ToArray(), 
          Used = usedBones 
      }); 
    }
  }
  protected override void UpdateModel() 
  {
    base.UpdateModel(); 

    if (!replacement)
      return; 

    if (!initialized)
      InitializeFeet(); 

    if (!capsule || !capsule.enabled || feet.Count == 0)
      return; 
    
    if (capsule.isGrounded)
    {
      float soleY = float.PositiveInfinity; 

      //Compute lowest foot point based on bone weights
      foreach (FootMesh foot in feet)
      {
        // Skinning matrix: the bone's world matrix times its bind pose maps a mesh-space vertex
        // into world space.
        foreach (int bi in foot.Used)
          foot.Pose[bi] = foot.Bones[bi].localToWorldMatrix * foot.Bind[bi]; 

        for (int i = 0; i < foot.Vertices.Length; i++)
        {
          var w = foot.Weights[i]; 
          var v = foot.Vertices[i]; 
          float y = 0f; 

          if (w.weight0 > 0f)
          {
            y += foot.Pose[w.boneIndex0].MultiplyPoint3x4(v).y * w.weight0;
          }
          if (w.weight1 > 0f)
          {
            y += foot.Pose[w.boneIndex1].MultiplyPoint3x4(v).y * w.weight1;
          }
          if (w.weight2 > 0f)
          {
            y += foot.Pose[w.boneIndex2].MultiplyPoint3x4(v).y * w.weight2;
          }
          if (w.weight3 > 0f)
          {
            y += foot.Pose[w.boneIndex3].MultiplyPoint3x4(v).y * w.weight3;
          }

          soleY = Mathf.Min(soleY, y); 
        }
      }

      // Example: a capsule bottom of 10.0 gives 10.002; a soleY of 9.95 lifts 0.052, a soleY of
      // 10.1 clamps to 0 so the model is never lowered, and a soleY of 9.3 clamps to 0.5.
      float bottom = capsule.bounds.min.y + 0.002f; 
      lastLift = Mathf.Clamp(bottom - soleY, 0f, 0.5f); 

      if (!reported)
      {
        Debug.LogWarning("Mauga sole placement: meshes=" + feet.Count + ", soleY=" + soleY + ", controllerBottom=" + bottom + ", lift=" + lastLift); 
        reported = true; 
      }
    }
    
      // Outside the grounded check, so while airborne the last grounded lift keeps being applied.
      replacement.transform.position += Vector3.up * lastLift; 
    }
  }
