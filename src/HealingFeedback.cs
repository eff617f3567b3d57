/*
 * Plays the game's medkit heal effect on a body from the server, at most once per second per body.
 * Initialize must run first: it loads the effect and requires it to carry a sound.
 */
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
namespace StarPointer;
/// <summary>
/// Added to a body on its first heal effect; holds the fixed time before which further effects are
/// skipped.
/// </summary>
public sealed class ShakeHealFeedbackCooldown : MonoBehaviour
{
    internal float NextAt;
}
internal static class HealingFeedback
{
    internal const string EffectAddress = "RoR2/Base/Medkit/MedkitHealEffect.prefab";
    private static GameObject effect;
    internal static void Initialize()
    {
        effect = Addressables.LoadAssetAsync<GameObject>(EffectAddress).WaitForCompletion();
        EffectComponent component = effect.GetComponent<EffectComponent>();
        if (!component || string.IsNullOrEmpty(component.soundName))
        {
            throw new System.InvalidOperationException("Native healing effect is missing its positional sound.");
        }
    }
    internal static void Show(CharacterBody target)
    {
        // Only the server spawns the effect, and EffectManager sends it on to clients.
        if (!NetworkServer.active || !target)
        {
            return;
        }
        ShakeHealFeedbackCooldown cooldown = target.GetComponent<ShakeHealFeedbackCooldown>();
        if (!cooldown)
        {
            cooldown = target.gameObject.AddComponent<ShakeHealFeedbackCooldown>();
        }
        // A second call within one second of fixed time shows nothing.
        if (Time.fixedTime < cooldown.NextAt)
        {
            return;
        }
        cooldown.NextAt = Time.fixedTime + 1f;
        EffectData data = new()
        {
            origin = target.corePosition,
            scale = Mathf.Clamp(target.radius, 0.5f, 2f)
        };
        // Follows the main hurt box when there is one, otherwise the body's networked object.
        if (target.mainHurtBox)
        {
            data.SetHurtBoxReference(target.mainHurtBox);
        }
        else
        {
            data.SetNetworkedObjectReference(target.gameObject);
        }
        EffectManager.SpawnEffect(effect, data, true);
    }
}
