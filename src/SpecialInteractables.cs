/*
 * Registers a content pack provider that loads the base egg prefab through Addressables during
 * static loading. It builds the BossEgg and FlockPrinter prefabs from it, gives each a
 * deterministic network asset id, and supplies them as networked prefabs. SpecialTextures recolors
 * a prefab by swapping the main texture on mesh renderers for a generated striped texture, built
 * once per kind and cached.
 */
using RoR2;
using RoR2.ContentManagement;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace MelraBex;

internal sealed class SpecialInteractableContent : IContentPackProvider
{
    const string EggAddress = "RoR2/CU8/LemurianEgg/LemurianEgg.prefab";

    /// <summary>
    /// Writes NetworkIdentity's private asset id field directly, since prefabs built at runtime
    /// have no asset id of their own.
    /// </summary>
    static readonly AccessTools.FieldRef<NetworkIdentity, NetworkHash128> AssetId =
        AccessTools.FieldRefAccess<NetworkIdentity, NetworkHash128>("m_AssetId");

    /// <summary>
    /// Stays empty if the egg fails to load, so the content pack then receives no prefabs.
    /// </summary>
    GameObject[] networkPrefabs = Array.Empty<GameObject>();

    public string identifier => Plugin.Id;

    internal static void Install() =>
        ContentManager.collectContentPackProviders += add => add(new SpecialInteractableContent());

    public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
    {
        AsyncOperationHandle<GameObject> egg = Addressables.LoadAssetAsync<GameObject>(EggAddress);
        yield return egg;
        if (egg.Result)
        {
            List<GameObject> prefabs = [BossEgg.CreatePrefab(egg.Result)];
            yield return FlockPrinter.LoadPrefabs(egg.Result, prefabs);
            using MD5 md5 = MD5.Create();
            foreach (GameObject prefab in prefabs)
            {
                // Unity NetworkHash128.Parse requires Unity's real 32-character hexadecimal representation.
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(Plugin.Id + "/" + prefab.name));
                // Hashing the plugin id and prefab name gives every machine the same id, so spawn
                // messages resolve to the matching prefab. BitConverter writes 16 bytes as
                // hyphen-separated pairs; removing the hyphens leaves 32 hex characters.
                AssetId(prefab.GetComponent<NetworkIdentity>()) =
                    NetworkHash128.Parse(BitConverter.ToString(hash).Replace("-", ""));
            }
            networkPrefabs = prefabs.ToArray();
        }
        else Plugin.Log("Could not load the source egg for MelraBex special interactables.");
        // Progress is reported even after a failed load, so content loading can go on.
        args.ReportProgress(1f);
    }

    public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
    {
        args.output.networkedObjectPrefabs.Add(networkPrefabs);
        args.ReportProgress(1f);
        yield break;
    }

    public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1f); yield break; }
}

static class SpecialTextures
{
    static Texture2D egg, printer;
    static readonly int MainTex = Shader.PropertyToID("_MainTex");
    static readonly int ColorProperty = Shader.PropertyToID("_Color");

    internal static void Apply(GameObject prefab, bool isEgg)
    {
        // Headless instances with no graphics device skip recoloring entirely.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        Texture2D texture = isEgg ? egg ??= Create(isEgg:true) : printer ??= Create(isEgg:false);
        // One copy per source material within this prefab. Renderers that shared a material keep
        // sharing the copy, and the source material stays unchanged.
        Dictionary<Material, Material> replacements = [];
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is not MeshRenderer and not SkinnedMeshRenderer) continue; // Skip internal VFX/trail renderers.
            Material[] materials = renderer.sharedMaterials;
            for (int index = 0; index < materials.Length; ++index)
            {
                Material source = materials[index];
                // Only materials that already have a main texture are recolored. Untextured or
                // missing slots keep their material.
                if (!source || !source.HasProperty(MainTex) || !source.GetTexture(MainTex)) continue;
                if (!replacements.TryGetValue(source, out Material material))
                {
                    material = new Material(source) { name = source.name + " (MelraBex)" };
                    material.SetTexture(MainTex, texture);
                    // Color is reset to white so the source tint does not shift the new texture's
                    // colors.
                    if (material.HasProperty(ColorProperty)) material.SetColor(ColorProperty, Color.white);
                    replacements.Add(source, material);
                }
                materials[index] = material;
            }
            // The getter returns a copy of the array, so edits take effect only once the array is
            // assigned back.
            renderer.sharedMaterials = materials;
        }
    }

    static Texture2D Create(bool isEgg)
    {
        Color32 dark = isEgg ? new(43, 20, 33, 255) : new(24, 36, 65, 255);
        Color32 accent = isEgg ? new(133, 61, 37, 255) : new(37, 100, 116, 255);
        Color32 light = isEgg ? new(246, 186, 74, 255) : new(107, 239, 210, 255);
        Color32[] pixels = new Color32[64 * 64];
        for (int y = 0; y < 64; ++y) for (int x = 0; x < 64; ++x)
        {
            // Bands repeat every 32 pixels. For the egg, x=16,y=0 gives band 0 (light) and x=0,y=0
            // gives 16 (dark), forming chevrons. The printer uses diagonal (x+y) stripes.
            int band = isEgg ? (y + Math.Abs(x % 32 - 16)) % 32 : (x + y) % 32;
            // Bands 0–3 are light, 4–11 accent and 12–31 dark, so each period is 4/32 light and
            // 8/32 accent.
            pixels[y * 64 + x] = band < 4 ? light : band < 12 ? accent : dark;
        }
        Texture2D texture = new(64, 64, TextureFormat.RGBA32, true)
        {
            name = isEgg ? "MelraBex Gold Chevron Shell" : "MelraBex Teal Printer Stripes",
            wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear,
        };
        texture.SetPixels32(pixels);
        // Mipmaps are built before the CPU-side pixel copy is released. After this call the
        // texture can no longer be edited.
        texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return texture;
    }
}
