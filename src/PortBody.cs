/*
 * Builds the suit's body replacement from the prefab prepared by Plugin. It sets the prefab's root
 * scale, swaps the eye meshes' materials for one shared HDRP Lit material, and returns a copy at
 * the original scale, which it destroys once the base class has added its scripts. It also
 * supplies GroundedAvatarUpdater as the avatar updater.
 */
using ModelReplacement;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
namespace MaugaPortDePaix;
public class PortBody:BodyReplacementBase
{
 /// <summary>
 /// eyeMaterial is static, so it is built once and shared by every instance.
 /// </summary>
 static Material eyeMaterial;GameObject sourceCopy;
 protected override AvatarBodyUpdater.AvatarUpdater GetAvatarUpdater() { return new GroundedAvatarUpdater(); }
 protected override void AddModelScripts() { base.AddModelScripts(); if(sourceCopy){Object.Destroy(sourceCopy);sourceCopy=null;} }
 protected override GameObject LoadAssetsAndReturnModel(){
  // Changes the prefab's own OffsetBuilder, replacing the Vector3.one set in Plugin.Awake, for
  // every model built afterwards.
  var animator=Plugin.Prefab.GetComponentInChildren<Animator>();animator.GetComponent<AvatarBodyUpdater.OffsetBuilder>().rootScale=Vector3.one*1.1169372f;
  foreach(var mesh in Plugin.Prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true)){
   if(mesh.name.IndexOf("Eyes",System.StringComparison.OrdinalIgnoreCase)<0)continue;var materials=mesh.sharedMaterials;
   for(int i=0;i<materials.Length;i++){
    // Built from the first eye slot's texture, and every eye slot of every matching mesh then
    // shares it; falls back to the player model's shader when HDRP/Lit is not found.
    if(!eyeMaterial){Texture eyes=materials[i].mainTexture;Shader shader=Shader.Find("HDRP/Lit");if(!shader)shader=controller.thisPlayerModel.sharedMaterial.shader;eyeMaterial=new Material(shader){name="Mauga Port Eyes"};
     eyeMaterial.SetTexture("_BaseColorMap",eyes);eyeMaterial.SetColor("_BaseColor",Color.white);eyeMaterial.SetFloat("_Metallic",0);eyeMaterial.SetFloat("_Smoothness",.35f);eyeMaterial.SetFloat("_AORemapMin",1);eyeMaterial.SetFloat("_AORemapMax",1);eyeMaterial.SetFloat("_NormalScale",0);eyeMaterial.SetFloat("_EnableSpecularOcclusion",0);eyeMaterial.SetFloat("_SupportDecals",0);eyeMaterial.SetFloat("_ReceivesSSR",0);eyeMaterial.SetFloat("_UseEmissiveIntensity",0);eyeMaterial.SetTexture("_EmissiveColorMap",eyes);eyeMaterial.SetColor("_EmissiveColor",new Color(.035f,.035f,.035f));eyeMaterial.SetFloat("_EmissiveExposureWeight",1);HDMaterial.ValidateMaterial(eyeMaterial);}
    materials[i]=eyeMaterial;}
   // Writes back to the prefab's renderer, so the copy made below inherits the swapped materials.
   mesh.sharedMaterials=materials;}
  sourceCopy=Object.Instantiate(Plugin.Prefab);sourceCopy.transform.localScale=Plugin.OriginalScale;return sourceCopy;}
}
