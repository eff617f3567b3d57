using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
namespace StarPointer;
/// <summary>
/// The per-camera pass. Every camera gets the Star Bit fades and light limits while it renders; the pointer
/// camera also draws the terrain dithered inside the zone where the pointer heals the watched player, so no wall
/// hides that player, and as it is everywhere else. All of it is undone after the camera has rendered.
/// </summary>
internal static class TerrainView
{
    private const float Fade = 0.35f;
    private static readonly Dictionary<Camera, IDisposable> scopes = new();
    private static readonly Dictionary<Material, Material> faded = new();
    private static readonly List<Renderer> terrain = new();
    private static CommandBuffer buffer;
    private static Camera bufferCamera;
    internal static void Install()
    {
        Camera.onPreCull += Begin;
        Camera.onPostRender += End;
    }
    internal static void Uninstall()
    {
        Camera.onPreCull -= Begin;
        Camera.onPostRender -= End;
        foreach (Camera camera in new List<Camera>(scopes.Keys))
        {
            End(camera);
        }
        foreach (Material material in faded.Values)
        {
            if (material) UnityEngine.Object.Destroy(material);
        }
        faded.Clear();
    }
    private static void Begin(Camera camera)
    {
        End(camera);
        bool pointer = PointerView.IsPointerCamera(camera);
        scopes[camera] = StarBitVisual.BeginCamera(camera, pointer);
        CharacterBody body = PointerView.WatchedBody;
        if (!pointer || !body)
        {
            return;
        }
        // The window is the viewport rectangle of the sphere in which the pointer heals the watched player.
        // There is none while that player is behind the camera.
        Vector3 center = camera.WorldToViewportPoint(PointerView.Subject);
        if (center.z <= 0f)
        {
            return;
        }
        float radius = Mathf.Max(.5f, body.radius) + Rules.HealingHalo;
        Vector3 edge = camera.WorldToViewportPoint(PointerView.Subject + camera.transform.rotation * Vector3.up * radius);
        Rect view = camera.pixelRect;
        float height = Math.Abs(edge.y - center.y), width = height * view.height / view.width;
        // Viewport y points up, while the unit space of Partition points down.
        TerrainRegions.Region[] windows = { new(center.x - width, 1f - center.y - height, center.x + width, 1f - center.y + height) };
        foreach (Renderer renderer in UnityEngine.Object.FindObjectsOfType<Renderer>())
        {
            if (renderer.gameObject.layer == LayerIndex.world.intVal && !renderer.forceRenderingOff) terrain.Add(renderer);
        }
        buffer = new CommandBuffer { name = "Star Pointer terrain" };
        bufferCamera = camera;
        foreach (TerrainRegions.Region region in TerrainRegions.Partition(windows))
        {
            buffer.EnableScissorRect(new Rect(view.x + region.Left * view.width, view.y + (1f - region.Bottom) * view.height, (region.Right - region.Left) * view.width, (region.Bottom - region.Top) * view.height));
            foreach (Renderer renderer in terrain)
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    buffer.DrawRenderer(renderer, region.Faded ? Faded(materials[i]) : materials[i], i);
                }
            }
        }
        buffer.DisableScissorRect();
        camera.AddCommandBuffer(CameraEvent.AfterForwardOpaque, buffer);
        // The buffer draws the terrain for this camera, so the renderers' own drawing is off until it has rendered.
        foreach (Renderer renderer in terrain)
        {
            renderer.forceRenderingOff = true;
        }
    }
    /// <summary>
    /// One dithered clone for each terrain material, kept until Uninstall.
    /// </summary>
    private static Material Faded(Material source)
    {
        if (!faded.TryGetValue(source, out Material material))
        {
            material = new Material(source) { name = "Faded " + source.name };
            material.EnableKeyword("DITHER");
            if (material.HasProperty("_DitherOn")) material.SetFloat("_DitherOn", 1f);
            material.SetFloat("_Fade", Fade);
            faded.Add(source, material);
        }
        return material;
    }
    private static void End(Camera camera)
    {
        if (scopes.TryGetValue(camera, out IDisposable scope))
        {
            scopes.Remove(camera);
            scope.Dispose();
        }
        if (bufferCamera != camera)
        {
            return;
        }
        if (camera) camera.RemoveCommandBuffer(CameraEvent.AfterForwardOpaque, buffer);
        foreach (Renderer renderer in terrain)
        {
            if (renderer) renderer.forceRenderingOff = false;
        }
        terrain.Clear();
        buffer = null;
        bufferCamera = null;
    }
}
