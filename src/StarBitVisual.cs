/*
 * Builds the client-side look of star shards. Initialize copies the mesh hierarchy of an
 * addressable pickup into a hidden half-scale template whose materials are cached clones with
 * grayscale textures and white colours, so a property block can tint each copy; it must run before
 * Create. Create instantiates the template under a shard with a palette or gray tint plus a point
 * light and records it. BeginCamera fades and limits those visuals for one camera and returns a
 * scope whose Dispose restores them; Shutdown frees the template and caches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
namespace StarPointer;
internal static class StarBitVisual
{
    internal const string ModelAddress = "RoR2/DLC2/Items/LowerPricedChests/PickupSaleStar.prefab";
    static GameObject template;
    static readonly List<Visual> visuals = new();
    /// <summary>
    /// Keyed by source material so each is cloned once and reused across renderers; textures below
    /// are cached the same way.
    /// </summary>
    static readonly Dictionary<Material, Material> materials = new();
    static readonly Dictionary<Texture, Texture2D> textures = new();
    static readonly Color[] palette =
    {
        new(1f,.06f,.06f), new(1f,.45f,.02f), new(1f,.95f,.04f), new(.08f,1f,.15f),
        new(.05f,.25f,1f), new(.29f,0f,.51f), new(.65f,.08f,1f)
    };
    internal static void Initialize()
    {
        // Headless runs build no template; StarBit skips Create there too.
        if (Application.isBatchMode) return;
        // Blocks until the addressable has loaded.
        GameObject source = Addressables.LoadAssetAsync<GameObject>(ModelAddress).WaitForCompletion();
        template = new GameObject("Star Bit Sale Star model");
        template.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(template);
        Copy(source.transform, template.transform);
        template.transform.localScale = source.transform.localScale * .5f;
        // Fails at startup if the copied hierarchy ended up with no renderer.
        if (template.GetComponentsInChildren<Renderer>(true).Length == 0)
            throw new InvalidOperationException("Sale Star pickup has no supported render meshes.");
    }
    /// <summary>
    /// Rebuilds the hierarchy with bare GameObjects that keep only meshes and local transforms; a
    /// skinned mesh becomes a plain MeshRenderer of its shared mesh, and every other component is
    /// left behind.
    /// </summary>
    static void Copy(Transform source, Transform destination)
    {
        MeshFilter filter = source.GetComponent<MeshFilter>();
        MeshRenderer renderer = source.GetComponent<MeshRenderer>();
        if (filter && renderer)
        {
            destination.gameObject.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            Configure(destination.gameObject.AddComponent<MeshRenderer>(), renderer);
        }
        SkinnedMeshRenderer skinned = source.GetComponent<SkinnedMeshRenderer>();
        if (skinned && skinned.sharedMesh)
        {
            destination.gameObject.AddComponent<MeshFilter>().sharedMesh = skinned.sharedMesh;
            Configure(destination.gameObject.AddComponent<MeshRenderer>(), skinned);
        }
        foreach (Transform child in source)
        {
            Transform childCopy = new GameObject(child.name).transform;
            childCopy.SetParent(destination, false);
            childCopy.localPosition = child.localPosition;
            childCopy.localRotation = child.localRotation;
            childCopy.localScale = child.localScale;
            Copy(child, childCopy);
        }
    }
    static void Configure(MeshRenderer copy, Renderer source)
    {
        Material[] sourceMaterials = source.sharedMaterials;
        Material[] clones = new Material[sourceMaterials.Length];
        for (int i = 0; i < sourceMaterials.Length; i++)
        {
            if (!materials.TryGetValue(sourceMaterials[i], out Material material))
            {
                material = new Material(sourceMaterials[i]) { name = "Star Bit " + sourceMaterials[i].name };
                // Textures become grayscale copies and colours white, so the per-renderer tint set
                // in Create alone decides the hue.
                foreach (string slot in new[] { "_MainTex", "_EmTex" })
                    if (material.HasProperty(slot))
                    {
                        Texture texture = material.GetTexture(slot);
                        if (texture) material.SetTexture(slot, Neutral(texture));
                    }
                foreach (string slot in new[] { "_Color", "_EmColor", "_EmissionColor" })
                    if (material.HasProperty(slot)) material.SetColor(slot, Color.white);
                // Dithering on and _Fade at 1 give BeginCamera a fade value to override per
                // renderer.
                material.EnableKeyword("DITHER");
                if (material.HasProperty("_DitherOn")) material.SetFloat("_DitherOn", 1f);
                if (material.HasProperty("_Fade")) material.SetFloat("_Fade", 1f);
                materials.Add(sourceMaterials[i], material);
            }
            clones[i] = material;
        }
        copy.sharedMaterials = clones;
        copy.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        copy.receiveShadows = false;
    }
    static Texture2D Neutral(Texture source)
    {
        if (textures.TryGetValue(source, out Texture2D value)) return value;
        RenderTexture previous = RenderTexture.active;
        // Blitting through a temporary render texture and reading it back works whether or not the
        // source is CPU-readable.
        RenderTexture buffer = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
        // The finally block restores the previous active render texture and releases the temporary
        // one even if the conversion throws.
        try
        {
            Graphics.Blit(source, buffer);
            RenderTexture.active = buffer;
            value = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false)
                { name = "Neutral " + source.name, filterMode = source.filterMode, wrapMode = source.wrapMode };
            value.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
            Color[] pixels = value.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                float brightness = pixels[i].grayscale;
                // Example: a pixel (1, 0.5, 0) with alpha 0.8 becomes about (0.59, 0.59, 0.59)
                // with alpha still 0.8.
                pixels[i] = new Color(brightness, brightness, brightness, pixels[i].a);
            }
            value.SetPixels(pixels);
            value.Apply();
            textures.Add(source, value);
            return value;
        }
        finally { RenderTexture.active = previous; RenderTexture.ReleaseTemporary(buffer); }
    }
    internal static Transform Create(Transform parent, byte colorIndex, bool gray)
    {
        GameObject model = UnityEngine.Object.Instantiate(template, parent, false);
        model.name = "Star Bit model";
        // colorIndex wraps modulo the seven-entry palette; gray shots use flat 60% gray.
        Color color = gray ? new Color(.6f, .6f, .6f) : palette[colorIndex % palette.Length];
        MaterialPropertyBlock block = new();
        // One block carries the tint for every slot the materials might use.
        foreach (string slot in new[] { "_Color", "_EmColor", "_EmissionColor", "_TintColor" }) block.SetColor(slot, color);
        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true)) renderer.SetPropertyBlock(block);
        GameObject emitter = new("Star Bit glow");
        emitter.transform.SetParent(model.transform, false);
        Light light = emitter.AddComponent<Light>();
        // Intensity 2 is the unfaded level that BeginCamera scales.
        light.type = LightType.Point; light.color = color; light.range = 4.5f; light.intensity = 2f;
        light.shadows = LightShadows.None; light.renderMode = LightRenderMode.ForcePixel; light.cullingMask = -1;
        visuals.Add(new Visual { Root = model.transform, Renderers = model.GetComponentsInChildren<Renderer>(true), Light = light });
        model.SetActive(true);
        return model.transform;
    }
    internal static IDisposable BeginCamera(Camera camera, bool pointer)
    {
        CameraScope scope = new();
        // Prunes models destroyed along with their shards.
        visuals.RemoveAll(visual => !visual.Root);
        List<Visual> ordered = new(visuals);
        // Nearest first, so the light cap below keeps the 32 closest visuals.
        ordered.Sort((a, b) => (a.Root.position - camera.transform.position).sqrMagnitude.CompareTo(
            (b.Root.position - camera.transform.position).sqrMagnitude));
        // If anything throws midway, the changes made so far are undone before rethrowing.
        try
        {
            for (int i = 0; i < ordered.Count; i++)
            {
                Visual visual = ordered[i];
                // Depth is measured along the camera's forward axis and is negative behind it;
                // only pointer cameras fade by it.
                float depth = Vector3.Dot(camera.transform.forward, visual.Root.position - camera.transform.position);
                float fade = pointer ? Rules.BitOpacity(depth) : 1f;
                foreach (Renderer renderer in visual.Renderers)
                    if (renderer)
                    {
                        // The current block is saved for Dispose, then a second copy gets _Fade,
                        // so the tint survives and only the fade changes.
                        MaterialPropertyBlock block = new();
                        renderer.GetPropertyBlock(block);
                        scope.Renderers.Add((renderer, block));
                        MaterialPropertyBlock fadeBlock = new();
                        renderer.GetPropertyBlock(fadeBlock);
                        fadeBlock.SetFloat("_Fade", fade);
                        renderer.SetPropertyBlock(fadeBlock);
                    }
                Light light = visual.Light;
                if (light)
                {
                    // Original enabled state and intensity are recorded before being overridden.
                    scope.Lights.Add((light, light.enabled, light.intensity));
                    // Lights stay off past the 32 nearest or when nearly invisible; for example
                    // fade 0.5 halves intensity to 1.
                    light.enabled = i < 32 && fade > .01f;
                    light.intensity = 2f * fade;
                }
            }
            return scope;
        }
        catch { scope.Dispose(); throw; }
    }
    /// <summary>
    /// Destroys the template and all cached clones and empties the lists; models already created
    /// are forgotten, not destroyed.
    /// </summary>
    internal static void Shutdown()
    {
        if (template) UnityEngine.Object.Destroy(template);
        foreach (Material material in materials.Values) if (material) UnityEngine.Object.Destroy(material);
        foreach (Texture2D texture in textures.Values) if (texture) UnityEngine.Object.Destroy(texture);
        materials.Clear(); textures.Clear(); visuals.Clear();
    }
    sealed class Visual { internal Transform Root; internal Renderer[] Renderers; internal Light Light; }
    /// <summary>
    /// Dispose puts each surviving renderer's saved block and each light's enabled flag and
    /// intensity back.
    /// </summary>
    sealed class CameraScope : IDisposable
    {
        internal readonly List<(Renderer Renderer, MaterialPropertyBlock Block)> Renderers = new();
        internal readonly List<(Light Light, bool Enabled, float Intensity)> Lights = new();
        public void Dispose()
        {
            foreach ((Renderer renderer, MaterialPropertyBlock block) in Renderers) if (renderer) renderer.SetPropertyBlock(block);
            foreach ((Light light, bool enabled, float intensity) in Lights) if (light) { light.enabled = enabled; light.intensity = intensity; }
        }
    }
}
