/*
 * Hides a model's renderers and shows a billboard sprite of the first local user's chosen skin
 * instead, keeping each billboard facing whichever camera renders it.
 */
using RoR2;
using UnityEngine;
namespace StarPointer;
public sealed class PointerDisplay : MonoBehaviour
{
    private SpriteRenderer sprite;
    private void Start()
    {
        // Runs before the sprite is added, so only the original renderers, inactive ones included,
        // are hidden.
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
        {
            renderer.forceRenderingOff = true;
        }
        sprite = Assets.Sprite("Player 2", transform, 0, 2.5f);
        sprite.transform.localPosition = Vector3.up * 1.3f;
    }
    private void Update()
    {
        if (!sprite)
        {
            return;
        }
        LocalUser user = LocalUserManager.GetFirstLocalUser();
        if (user != null && Plugin.BodyPrefab)
        {
            // Read every frame, so a loadout skin change shows at once.
            sprite.sprite = Assets.For(user.userProfile.loadout.bodyLoadoutManager
                .GetSkinIndex(BodyCatalog.FindBodyIndex(Plugin.BodyPrefab)));
        }
    }
}
public sealed class Billboard : MonoBehaviour
{
    /// <summary>
    /// Called for each camera that renders this object, so every camera sees it face-on.
    /// </summary>
    private void OnWillRenderObject()
    {
        if (Camera.current)
        {
            transform.rotation = Camera.current.transform.rotation;
        }
    }
}
