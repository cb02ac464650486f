/*
 * Loads the embedded asset bundle once at startup and provides the helpers that the equipment
 * classes use to pull models, icons and game assets. Load must run before any other member.
 * LoadBundleAsset reads Bundle, and LoadModel swaps shaders only after _hgStandard has been
 * fetched through Addressables. LoadModel edits shared materials in place, and PrepareDisplayModel
 * attaches renderer info so the model can be shown on characters. FindChild and GetRenderer look
 * up parts of game prefabs and log instead of throwing when something is missing.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace GroovyEquipment
{
    internal static class Assets
    {
        /// <summary>
        /// Stays null until Load runs.
        /// </summary>
        internal static AssetBundle Bundle;
        static Shader _hgStandard;

        internal static void Load()
        {
            // The stream is copied into memory because LoadFromMemory takes a byte array, not a
            // stream.
            using var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("GroovyEquipment.groovyequipment_assets");
            using var memoryStream = new MemoryStream();
            resourceStream.CopyTo(memoryStream);
            Bundle = AssetBundle.LoadFromMemory(memoryStream.ToArray());
            // Bundle is built with Standard shader so we have to find the corresponding HG shader in the game to fix materials
            _hgStandard = Load<Shader>(RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Shaders.HGStandard_shader);
        }

        internal static T LoadBundleAsset<T>(string path) where T : Object
        {
            var asset = Bundle.LoadAsset<T>(path);
            // Unity's bool conversion also treats destroyed objects as missing; the null result is
            // still returned, so callers must handle it.
            if (!asset)
            {
                Log.Error($"Missing asset {path} in the GroovyEquipment asset bundle.");
            }
            return asset;
        }

        internal static GameObject LoadModel(string path, bool keepBundledShaders=false)
        {
            var model = LoadBundleAsset<GameObject>(path);
            // If the HG shader could not be loaded, every material keeps its bundled shader.
            if (model && _hgStandard)
            {
                foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (var material in renderer.sharedMaterials)
                    {
                        // With keepBundledShaders false, every material is switched. With true,
                        // only materials whose shader is absent or unsupported on this platform
                        // are switched. The shared material asset is changed, so every user of it
                        // sees the new shader.
                        if (material && (!keepBundledShaders || !material.shader || !material.shader.isSupported))
                        {
                            material.shader = _hgStandard;
                        }
                    }
                }
            }
            return model;
        }

        internal static GameObject PrepareDisplayModel(GameObject model)
        {
            var itemDisplay = model.GetComponent<ItemDisplay>() ?? model.AddComponent<ItemDisplay>();
            // Includes renderers on inactive children, so they are listed even while hidden.
            itemDisplay.rendererInfos = model.GetComponentsInChildren<Renderer>(true).Select(
                renderer => new CharacterModel.RendererInfo
                {
                    renderer = renderer,
                    defaultMaterial = renderer.sharedMaterial
                }
            ).ToArray();
            return model;
        }

        /// <summary>
        /// Blocks until the Addressables load finishes, which makes this a synchronous call.
        /// </summary>
        internal static T Load<T>(string assetGuid) => UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<T>(assetGuid).WaitForCompletion();

        internal static Material Tint(Material material, Color color)
        {
            if (!material) return null;

            // Tints a copy so the shared source material stays unchanged.
            var tinted = new Material(material);
            tinted.SetColor("_TintColor", color);
            return tinted;
        }

        internal static Transform FindChild(GameObject root, string path)
        {
            var child = root.transform.Find(path);
            if (!child)
            {
                Log.Warning($"Could not find {path} in {root.name}, it was probably changed by a game update.");
            }
            return child;
        }

        internal static Renderer GetRenderer(GameObject root, int index)
        {
            // Renderers on inactive objects are found, then dropped unless every object from the
            // renderer up to root is active. For example, with renderers A (active), B (under an
            // inactive child) and C (active), index 1 returns C.
            var renderers = root.GetComponentsInChildren<Renderer>(true)
                .Where(renderer => IsActiveUpTo(renderer.transform, root.transform)).ToArray();
            if (index >= renderers.Length)
            {
                Log.Warning($"{root.name} only has {renderers.Length} renderers, could not get renderer {index}.");
                return null;
            }

            return renderers[index];
        }

        /// <summary>
        /// Walks up from transform, stopping at root or at a null parent. The activeSelf of root
        /// and of anything above it is never checked.
        /// </summary>
        private static bool IsActiveUpTo(Transform transform, Transform root)
        {
            // Also would have included parent objects, so we make sure we don't include those
            for (; transform && transform != root; transform = transform.parent)
            {
                if (!transform.gameObject.activeSelf)
                    return false;
            }
            return true;
        }
    }
}
