// Stand-in for the generated hook events (MMHOOK's On.RoR2.*) and MonoMod's runtime Hook. Nothing is patched: each
// hooked method of the game's stand-in runs its own chain, the last hook added outermost and its own body innermost.
using System;
using System.Collections.Generic;
using System.Reflection;
using G = global::RoR2;
using UnityEngine;

namespace MonoMod.RuntimeDetour
{
    public class Hook : IDisposable
    {
        static readonly Dictionary<MethodBase, List<Delegate>> hooks = new();
        readonly MethodBase from;
        readonly Delegate to;
        public Hook(MethodBase from, Delegate to)
        {
            (this.from, this.to) = (from, to);
            if (!hooks.TryGetValue(from, out var list)) hooks[from] = list = new();
            list.Add(to);
        }
        public void Dispose() { if (hooks.TryGetValue(from, out var list)) list.Remove(to); }
        /// <summary>The method's body wrapped in the hooks on it; each hook takes the next as its first argument.</summary>
        internal static Func<T, R> Apply<T, R>(MethodBase method, Func<T, R> body)
        {
            if (hooks.TryGetValue(method, out var list))
                foreach (var hook in list) { var next = body; body = self => (R)hook.DynamicInvoke(next, self); }
            return body;
        }
        internal static T Chain<T, H>(T body, H hooks, Func<H, T, T> wrap) where H : Delegate
        {
            if (hooks != null) foreach (H hook in hooks.GetInvocationList()) body = wrap(hook, body);
            return body;
        }
    }
}

namespace On.RoR2
{
    using static MonoMod.RuntimeDetour.Hook;

    public static class CameraRigController
    {
        public delegate void orig_SetCameraState(G.CameraRigController self, G.CameraState cameraState);
        public delegate void hook_SetCameraState(orig_SetCameraState orig, G.CameraRigController self, G.CameraState cameraState);
        public static event hook_SetCameraState SetCameraState;
        internal static void Invoke(G.CameraRigController self, G.CameraState state)
            => Chain<orig_SetCameraState, hook_SetCameraState>((s, c) => s.Apply(c), SetCameraState, (h, next) => (s, c) => h(next, s, c))(self, state);

        public delegate Ray orig_ModifyAimRayIfApplicable(Ray originalAimRay, GameObject target, out float extraRaycastDistance);
        public delegate Ray hook_ModifyAimRayIfApplicable(orig_ModifyAimRayIfApplicable orig, Ray originalAimRay, GameObject target, out float extraRaycastDistance);
        public static event hook_ModifyAimRayIfApplicable ModifyAimRayIfApplicable;
        internal static Ray Invoke(Ray ray, GameObject target, out float extra)
            => Chain<orig_ModifyAimRayIfApplicable, hook_ModifyAimRayIfApplicable>(G.CameraRigController.Modify, ModifyAimRayIfApplicable,
                (h, next) => (Ray r, GameObject t, out float e) => h(next, r, t, out e))(ray, target, out extra);
    }

    public static class PingerController
    {
        public delegate void orig_AttemptPing(G.PingerController self, Ray aimRay, GameObject bodyObject);
        public delegate void hook_AttemptPing(orig_AttemptPing orig, G.PingerController self, Ray aimRay, GameObject bodyObject);
        public static event hook_AttemptPing AttemptPing;
        internal static void Invoke(G.PingerController self, Ray ray, GameObject body)
            => Chain<orig_AttemptPing, hook_AttemptPing>((s, r, b) => s.Ping(r, b), AttemptPing, (h, next) => (s, r, b) => h(next, s, r, b))(self, ray, body);
    }

    public static class GenericPickupController
    {
        public delegate void orig_AttemptGrant(G.GenericPickupController self, G.CharacterBody body);
        public delegate void hook_AttemptGrant(orig_AttemptGrant orig, G.GenericPickupController self, G.CharacterBody body);
        public static event hook_AttemptGrant AttemptGrant;
        internal static void Invoke(G.GenericPickupController self, G.CharacterBody body)
            => Chain<orig_AttemptGrant, hook_AttemptGrant>((s, b) => s.Grant(b), AttemptGrant, (h, next) => (s, b) => h(next, s, b))(self, body);
    }

    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(G.HealthComponent self, G.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, G.HealthComponent self, G.DamageInfo damageInfo);
        public static event hook_TakeDamage TakeDamage;
        internal static void Invoke(G.HealthComponent self, G.DamageInfo info)
            => Chain<orig_TakeDamage, hook_TakeDamage>((s, d) => s.Damage(d), TakeDamage, (h, next) => (s, d) => h(next, s, d))(self, info);
    }

    public static class PurchaseInteraction
    {
        public delegate void orig_OnInteractionBegin(G.PurchaseInteraction self, G.Interactor activator);
        public delegate void hook_OnInteractionBegin(orig_OnInteractionBegin orig, G.PurchaseInteraction self, G.Interactor activator);
        public static event hook_OnInteractionBegin OnInteractionBegin;
        internal static void Invoke(G.PurchaseInteraction self, G.Interactor activator)
            => Chain<orig_OnInteractionBegin, hook_OnInteractionBegin>((s, a) => s.Purchase(a), OnInteractionBegin, (h, next) => (s, a) => h(next, s, a))(self, activator);
    }

    public static class HoldoutZoneController
    {
        public delegate bool orig_IsBodyInChargingRadius_HoldoutZoneController_Vector3_float_CharacterBody(G.HoldoutZoneController holdoutZoneController, Vector3 origin, float radius, G.CharacterBody characterBody);
        public delegate bool hook_IsBodyInChargingRadius_HoldoutZoneController_Vector3_float_CharacterBody(orig_IsBodyInChargingRadius_HoldoutZoneController_Vector3_float_CharacterBody orig, G.HoldoutZoneController holdoutZoneController, Vector3 origin, float radius, G.CharacterBody characterBody);
        public static event hook_IsBodyInChargingRadius_HoldoutZoneController_Vector3_float_CharacterBody IsBodyInChargingRadius_HoldoutZoneController_Vector3_float_CharacterBody;
        internal static bool Invoke(G.HoldoutZoneController zone, Vector3 origin, float radius, G.CharacterBody body)
            => Chain<orig_IsBodyInChargingRadius_HoldoutZoneController_Vector3_float_CharacterBody, hook_IsBodyInChargingRadius_HoldoutZoneController_Vector3_float_CharacterBody>(
                G.HoldoutZoneController.InRadius, IsBodyInChargingRadius_HoldoutZoneController_Vector3_float_CharacterBody, (h, next) => (z, o, r, b) => h(next, z, o, r, b))(zone, origin, radius, body);

        public delegate int orig_CountLivingPlayers(G.TeamIndex teamIndex);
        public delegate int hook_CountLivingPlayers(orig_CountLivingPlayers orig, G.TeamIndex teamIndex);
        public static event hook_CountLivingPlayers CountLivingPlayers;
        internal static int Invoke(G.TeamIndex team)
            => Chain<orig_CountLivingPlayers, hook_CountLivingPlayers>(G.HoldoutZoneController.Living, CountLivingPlayers, (h, next) => t => h(next, t))(team);
    }
}

namespace On.RoR2.UI
{
    using static MonoMod.RuntimeDetour.Hook;

    public static class MPEventSystem
    {
        public delegate void orig_LateUpdate(G.UI.MPEventSystem self);
        public delegate void hook_LateUpdate(orig_LateUpdate orig, G.UI.MPEventSystem self);
        public static event hook_LateUpdate LateUpdate;
        internal static void Invoke(G.UI.MPEventSystem self)
            => Chain<orig_LateUpdate, hook_LateUpdate>(s => s.ApplyCursor(), LateUpdate, (h, next) => s => h(next, s))(self);
    }
}
