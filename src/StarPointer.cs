/*
 * Turns a cloned Commando body into a passive support survivor: Awake reads clamped settings into
 * static fields, builds the body, skills, display and survivor, then starts helper systems and
 * game hooks. The hooks stop bodies with a PointerActor from taking pickups, taking damage before
 * their team is wiped, paying disallowed costs, or counting toward holdout zones. Update ticks the
 * network, camera relay and view every frame, and OnDestroy removes the same hooks and shuts the
 * helpers down. PointerActions aims along a ray cut short at the first world hit to root enemies,
 * pick an ally to heal and use interactables.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using PassivePlayers;
using Rewired;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.UI;

#pragma warning disable CS0618
namespace StarPointer
{
    /// <summary>
    /// The hard dependencies load before this plugin, and the compatibility attribute requires
    /// every player in a session to run this exact mod version.
    /// </summary>
    [BepInPlugin(Guid, "Star Pointer", "0.1.6")][BepInDependency("local.passiveplayers.api", BepInDependency.DependencyFlags.HardDependency)][BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)][BepInDependency(R2API.LanguageAPI.PluginGUID, BepInDependency.DependencyFlags.HardDependency)][BepInDependency(R2API.PrefabAPI.PluginGUID, BepInDependency.DependencyFlags.HardDependency)][NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "local.starpointer.survivor";
        internal static GameObject BodyPrefab;
        internal static ManualLogSource Log;
        /// <summary>
        /// These statics are written once in Awake and read by the other Star Pointer classes.
        /// </summary>
        internal static float ShotInterval, ShotDamage, OrbitSpeed, CameraDistance;
        internal static int BitsPerKill;
        SurvivorDef survivor;

        void Awake()
        {
            Log = Logger;
            // Each setting is clamped after binding, so a BitsPerEnemy of 0 becomes 1 and 50
            // becomes 20.
            BitsPerKill = Mathf.Clamp(Config.Bind("Balance", "BitsPerEnemy", 3, "Collectible Star Bits dropped per enemy death.").Value, 1, 20);
            ShotInterval = Mathf.Clamp(Config.Bind("Balance", "ShotInterval", 0.2f, "Seconds between two-shot bursts or free gray shots before the watched player's attack speed.").Value, 0.05f, 5f);
            ShotDamage = Mathf.Clamp(Config.Bind("Balance", "ShotDamage", 1f, "Damage coefficient of the watched player's damage stat. Proc coefficient is 1.").Value, 0.01f, 100f);
            OrbitSpeed = Mathf.Clamp(Config.Bind("Camera", "OrbitSpeed", 105f, "WASD orbit degrees per second.").Value, 10f, 360f);
            // An orbit speed at or very near 90 is replaced with the default 105, so 90 itself can
            // never take effect.
            if (Mathf.Approximately(OrbitSpeed, 90f)) OrbitSpeed = 105f;
            CameraDistance = Mathf.Clamp(Config.Bind("Camera", "Distance", 12f, "Distance from the watched player.").Value, 3f, 40f);
            // Assets must load first because Assets.Skins[0] is used as the portrait and skill
            // icon below.
            Assets.Load(); StarBitVisual.Initialize(); HealingFeedback.Initialize();
            var commando = Load<SurvivorDef>("RoR2/Base/Commando/Commando.asset");
            BodyPrefab = PrefabAPI.InstantiateClone(Load<GameObject>("RoR2/Base/Commando/CommandoBody.prefab"), "StarPointerBody");
            var body = BodyPrefab.GetComponent<CharacterBody>();
            body.baseNameToken = "SP_NAME"; body.subtitleNameToken = "SP_SUBTITLE"; body.portraitIcon = Assets.Skins[0].texture;
            // Health is fixed at 1 with no level growth, no regeneration, no shield and no
            // movement or jumping.
            body.baseMaxHealth = 1f; body.levelMaxHealth = 0f; body.baseRegen = 0f; body.levelRegen = 0f;
            body.baseMaxShield = 0f; body.baseMoveSpeed = 0f; body.baseJumpPower = 0f; body.hideCrosshair = true; body.preferredPodPrefab = null;
            PassivePlayerAPI.RegisterBodyPrefab(BodyPrefab);
            BodyPrefab.AddComponent<PointerActor>();
            // Only the state machine named "Body" gets PointerMain, an empty state, as its main
            // state.
            foreach (var machine in BodyPrefab.GetComponents<EntityStateMachine>()) if (machine.customName == "Body") machine.mainStateType = new SerializableEntityStateType(typeof(PointerMain));
            ContentAddition.AddEntityState<PointerMain>(out _);
            ContentAddition.AddEntityState<PointerSkill>(out _);
            var locator = BodyPrefab.GetComponent<SkillLocator>(); locator.passiveSkill.enabled = true; locator.passiveSkill.skillNameToken = "SP_PASSIVE"; locator.passiveSkill.skillDescriptionToken = "SP_PASSIVE_DESC"; locator.passiveSkill.icon = Assets.Skins[0];
            // Index i maps these names to primary, secondary, utility and special, and only HOLD
            // and SHOOT (i below 2) are marked as combat skills.
            var names = new[] { "HOLD", "SHOOT", "ALIGN", "CYCLE" };
            for (int i = 0; i < names.Length; i++)
            {
                // With one stock, zero recharge and zero stock consumed, each skill can be
                // activated at any time; activation enters PointerSkill on the "Weapon" machine.
                var def = ScriptableObject.CreateInstance<SkillDef>(); def.skillName = "StarPointer" + names[i]; def.name = def.skillName; def.skillNameToken = "SP_" + names[i]; def.skillDescriptionToken = def.skillNameToken + "_DESC"; def.icon = Assets.Skins[0]; def.activationState = new SerializableEntityStateType(typeof(PointerSkill)); def.activationStateMachineName = "Weapon"; def.baseMaxStock = 1; def.baseRechargeInterval = 0f; def.requiredStock = 1; def.stockToConsume = 0; def.isCombatSkill = i < 2;
                var family = ScriptableObject.CreateInstance<SkillFamily>(); family.name = def.skillName + "Family"; family.variants = new[] { new SkillFamily.Variant { skillDef = def } };
                // The family is written into GenericSkill's non-public _skillFamily field by
                // reflection; if that field is not found, GetField returns null and the SetValue
                // call throws, stopping Awake.
                typeof(GenericSkill).GetField("_skillFamily", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(new[] { locator.primary, locator.secondary, locator.utility, locator.special }[i], family);
                ContentAddition.AddSkillDef(def);
                ContentAddition.AddSkillFamily(family);
            }
            Assets.ConfigureSkins(BodyPrefab);
            // The false argument keeps this lobby display clone from being registered as a network
            // prefab.
            var display = PrefabAPI.InstantiateClone(commando.displayPrefab, "StarPointerDisplay", false);
            display.AddComponent<PointerDisplay>();
            survivor = ScriptableObject.CreateInstance<SurvivorDef>(); survivor.cachedName = "StarPointer"; survivor.bodyPrefab = BodyPrefab; survivor.displayPrefab = display; survivor.displayNameToken = "SP_NAME"; survivor.descriptionToken = "SP_DESC"; survivor.outroFlavorToken = "SP_OUTRO"; survivor.mainEndingEscapeFailureFlavorToken = "SP_FAIL"; survivor.primaryColor = new Color(1f, .6f, 0f); survivor.desiredSortPosition = 72f;
            // Language tokens are added before the body and survivor are handed to the content
            // system.
            AddLanguage(); ContentAddition.AddBody(BodyPrefab); ContentAddition.AddSurvivorDef(survivor);
            StarBit.RegisterPrefab(); PointerNetwork.Install(); PointerView.Install();
            TerrainView.Install();

            // Every handler attached here is detached again in OnDestroy.
            GlobalEventManager.onCharacterDeathGlobal += StarBit.OnDeath;
            On.RoR2.GenericPickupController.AttemptGrant += BlockPickup;
            On.RoR2.HealthComponent.TakeDamage += Damage;
            On.RoR2.PurchaseInteraction.OnInteractionBegin += Purchase;
            On.RoR2.HoldoutZoneController.IsBodyInChargingRadius_HoldoutZoneController_Vector3_float_CharacterBody += Holdout;
            On.RoR2.HoldoutZoneController.CountLivingPlayers += CountLiving;
            RoR2Application.onLoad += CatalogCheck; Logger.LogInfo("Star Pointer registered with Passive Players contract v1.");
        }
        /// <summary>
        /// Runs once catalogs have loaded and logs the indexes assigned to the body and survivor.
        /// </summary>
        void CatalogCheck() { Logger.LogInfo("Catalog: body=" + BodyCatalog.FindBodyIndex(BodyPrefab) + " survivor=" + survivor.survivorIndex); }
        static T Load<T>(string address) where T : Object => Addressables.LoadAssetAsync<T>(address).WaitForCompletion();

        /// <summary>
        /// A null body or a body without PointerActor goes to the original grant, so only pointer
        /// bodies are refused pickups.
        /// </summary>
        static void BlockPickup(On.RoR2.GenericPickupController.orig_AttemptGrant orig, GenericPickupController pickup, CharacterBody body)
        { if (!body || !body.GetComponent<PointerActor>()) orig(pickup, body); }
        static void Damage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent health, DamageInfo info)
        {
            var actor = health.body ? health.body.GetComponent<PointerActor>() : null;
            // Damage to a pointer body is rejected while its team is not wiped; once TeamWiped is
            // true it takes damage normally and can die.
            if (actor && !actor.TeamWiped) info.rejected = true; else orig(health, info);
        }
        /// <summary>
        /// Non-pointer interactors always pass through, and a pointer interactor passes only for
        /// costs that AllowedCost accepts.
        /// </summary>
        static void Purchase(On.RoR2.PurchaseInteraction.orig_OnInteractionBegin orig, PurchaseInteraction purchase, Interactor interactor)
        { if (!interactor || !interactor.GetComponent<PointerActor>() || PointerActions.AllowedCost(purchase.costType)) orig(purchase, interactor); }
        static bool Holdout(On.RoR2.HoldoutZoneController.orig_IsBodyInChargingRadius_HoldoutZoneController_Vector3_float_CharacterBody orig, HoldoutZoneController zone, Vector3 center, float radius, CharacterBody body)
        { return (!body || !body.GetComponent<PointerActor>()) && orig(zone, center, radius, body); }
        /// <summary>
        /// Removes pointer players from the original living count; for example 3 living with one
        /// pointer gives 2.
        /// </summary>
        static int CountLiving(On.RoR2.HoldoutZoneController.orig_CountLivingPlayers orig, TeamIndex team)
        {
            int living = orig(team);
            foreach (var member in TeamComponent.GetTeamMembers(team))
                if (member.body && member.body.isPlayerControlled && member.body.GetComponent<PointerActor>()) living--;
            // The Max keeps the count from going below 0 when the original count did not include
            // the pointers.
            return Mathf.Max(0, living);
        }
        static void AddLanguage()
        {
            LanguageAPI.Add("SP_NAME", "Star Pointer"); LanguageAPI.Add("SP_SUBTITLE", "Player Two");
            LanguageAPI.Add("SP_DESC", "Support living teammates with a free star cursor. <style=cIsUtility>WASD</style> orbits the watched player. Hover over Star Bits to collect <style=cIsUtility>$1</style> each. Shake over an ally for over 0.5 seconds to heal 1% of their maximum HP per second. No HP or item pickups. Dies when all non-passive players are dead.\n\nPrimary: hold enemies in place or use affordable interactables.\nSecondary: spend $1 for a two-round burst; fire gray quarter-damage singles when broke.\nUtility: toggle camera binding. Special: watch the next living player.");
            LanguageAPI.Add("SP_PASSIVE", "A Helping Star"); LanguageAPI.Add("SP_PASSIVE_DESC", "Enemies killed by anyone drop Star Bits. Hover over a bit to collect <style=cIsUtility>$1</style>. Shake over an ally for over 0.5 seconds to heal <style=cIsHealing>1% of their maximum HP per second</style> while shaking, with a forgiving radius and brief pauses. Cannot collect items or pay HP costs. Dies only when every connected non-passive teammate is dead, respecting pending revives.");
            LanguageAPI.Add("SP_HOLD", "Helping Hand"); LanguageAPI.Add("SP_HOLD_DESC", "Hold primary over an enemy to apply the <style=cIsUtility>lunar root effect</style> continuously. Click an interactable to use it and pay its normal cost. Health and item costs are unavailable.");
            LanguageAPI.Add("SP_SHOOT", "Star Bit"); LanguageAPI.Add("SP_SHOOT_DESC", "Spend <style=cIsUtility>$1</style> to fire a <style=cIsDamage>two-round burst</style>. With no money, fire single gray Star Bits for <style=cIsDamage>25% damage</style> at no cost. Uses the watched player's damage, attack speed, critical chance and on-hit effects. Fired bits cannot be collected.");
            LanguageAPI.Add("SP_ALIGN", "Align Camera"); LanguageAPI.Add("SP_ALIGN_DESC", "Toggle continuous binding to the watched player's camera. Toggle off to orbit freely.");
            LanguageAPI.Add("SP_CYCLE", "Next Player"); LanguageAPI.Add("SP_CYCLE_DESC", "Watch the next living, non-passive player on your team.");
            LanguageAPI.Add("SP_SKIN2", "Player 2"); LanguageAPI.Add("SP_SKIN1", "Player 1");
            LanguageAPI.Add("SP_OUTRO", "...and so they left, with a helping hand."); LanguageAPI.Add("SP_FAIL", "...and so they vanished, with their last friend.");
        }
        /// <summary>
        /// Runs every frame in this order: network first, then camera relay, then view.
        /// </summary>
        void Update() { PointerNetwork.Tick(); CameraRelay.Tick(); PointerView.Tick(); }
        void OnDestroy()
        {
            GlobalEventManager.onCharacterDeathGlobal -= StarBit.OnDeath; RoR2Application.onLoad -= CatalogCheck;
            // Helpers are shut down roughly in the reverse order they were installed in Awake.
            On.RoR2.GenericPickupController.AttemptGrant -= BlockPickup; On.RoR2.HealthComponent.TakeDamage -= Damage; On.RoR2.PurchaseInteraction.OnInteractionBegin -= Purchase; On.RoR2.HoldoutZoneController.IsBodyInChargingRadius_HoldoutZoneController_Vector3_float_CharacterBody -= Holdout; On.RoR2.HoldoutZoneController.CountLivingPlayers -= CountLiving; TerrainView.Uninstall(); PointerView.Uninstall(); PointerNetwork.Shutdown(); CameraRelay.Shutdown(); StarBitVisual.Shutdown();
        }
    }
    public sealed class PointerMain : BaseState { }
    /// <summary>
    /// On the authority the state returns to main on entry, so the Weapon machine is free again
    /// right away.
    /// </summary>
    public sealed class PointerSkill : BaseState { public override void OnEnter() { base.OnEnter(); if (isAuthority) outer.SetNextStateToMain(); } }
    internal static class PointerActions
    {
        /// <summary>
        /// Maximum reach, in world units, of every pointer action.
        /// </summary>
        internal const float Range = 120f;
        /// <summary>
        /// Returns the distance to the first solid world hit, ignoring triggers, or the full 120; a
        /// wall 30 units away gives 30.
        /// </summary>
        internal static float VisibleRange(Ray ray) { return Physics.Raycast(ray, out var hit, Range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? hit.distance : Range; }
        /// <summary>
        /// Money, lunar coin and void coin costs are allowed, as are interactables with no cost;
        /// health and item costs are refused.
        /// </summary>
        internal static bool AllowedCost(CostTypeIndex type) { return type == CostTypeIndex.None || type == CostTypeIndex.Money || type == CostTypeIndex.LunarCoin || type == CostTypeIndex.VoidCoin; }
        internal static void Root(PointerActor actor, Ray ray)
        {
            // A 0.55-radius sphere cast that stops at the visible range, so bodies behind a wall
            // are never reached.
            if (!Physics.SphereCast(ray, 0.55f, out var hit, VisibleRange(ray), LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore)) return;
            var hurtbox = hit.collider.GetComponent<HurtBox>();
            var body = hurtbox && hurtbox.healthComponent ? hurtbox.healthComponent.body : null;
            // Dead bodies, the pointer's own team and the neutral team are skipped.
            if (!body || !body.healthComponent.alive || body.teamComponent.teamIndex == actor.Body.teamComponent.teamIndex || body.teamComponent.teamIndex == TeamIndex.Neutral) return;
            // The root lasts 0.12 seconds, so it fades shortly after calls stop.
            body.AddTimedBuff(RoR2Content.Buffs.LunarSecondaryRoot, .12f);
        }
        internal static CharacterBody HealingAlly(PointerActor actor, Ray ray, CharacterBody previous)
        {
            var range = VisibleRange(ray);
            // An ally is valid if it is alive, is a different body on the same team, is not
            // passive, lies ahead of the ray within the visible range, sits close enough to the
            // ray line and has no world geometry between it and the ray origin.
            bool Valid(CharacterBody body)
            {
                if (!body || body == actor.Body || !body.healthComponent || !body.healthComponent.alive || body.teamComponent.teamIndex != actor.Body.teamComponent.teamIndex || PassivePlayerAPI.IsPassive(body)) return false;
                var offset = (Vector3)body.corePosition - ray.origin;
                // Projects the offset onto the ray, giving how far along the ray the body lies; a
                // negative value means it is behind the origin.
                var distance = Vector3.Dot(offset, ray.direction);
                // The tolerance is the body radius, at least 0.5, plus the healing halo of 3. For
                // example, a radius of 1 gives 4 units off the ray.
                var tolerance = Mathf.Max(.5f, body.radius) + Rules.HealingHalo;
                // The perpendicular distance is the offset minus its projection on the ray, and it
                // is compared squared against the squared tolerance.
                return distance >= 0f && distance <= range && (offset - ray.direction * distance).sqrMagnitude <= tolerance * tolerance && !Physics.Linecast(ray.origin, body.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            }
            // A still-valid previous target is kept even when another ally is closer, so healing
            // does not jump between allies.
            if (Valid(previous)) return previous;
            CharacterBody best = null; float bestDistance = float.MaxValue;
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (!Valid(body)) continue;
                var distance = Vector3.Dot(body.corePosition - ray.origin, ray.direction);
                // The closest ally along the ray direction wins, not the closest in straight-line
                // distance; no valid ally returns null.
                if (distance < bestDistance) { bestDistance = distance; best = body; }
            }
            return best;
        }
        internal static IInteractable FindInteractable(PointerActor actor, Ray ray)
        {
            // Triggers are included and the range gets 0.2 extra so that colliders just past the
            // visible wall hit can still be reached.
            var hits = Physics.SphereCastAll(ray, .75f, VisibleRange(ray) + .2f, LayerIndex.CommonMasks.interactable, QueryTriggerInteraction.Collide);
            // SphereCastAll returns hits in no set order, so they are sorted nearest first.
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var hit in hits)
            {
                var entity = EntityLocator.GetEntity(hit.collider.gameObject);
                // Components are searched from the located entity if there is one, otherwise from
                // the hit collider, in both cases including parents.
                MonoBehaviour[] behaviors = entity ? entity.GetComponentsInParent<MonoBehaviour>() : hit.collider.GetComponentsInParent<MonoBehaviour>();
                foreach (var behavior in behaviors)
                {
                    // Pickups, pickup pickers and vehicle seats are passed over in favour of later
                    // components and hits.
                    if (behavior is not IInteractable interactable || behavior is GenericPickupController || behavior is PickupPickerController || behavior is VehicleSeat) continue;
                    // The first purchase with a disallowed cost ends the whole search with null
                    // rather than trying farther hits.
                    if (behavior is PurchaseInteraction purchase && !AllowedCost(purchase.costType)) return null;
                    return interactable;
                }
            }
            return null;
        }
        internal static void Interact(PointerActor actor, Ray ray)
        {
            var interactor = actor.GetComponent<Interactor>();
            var interactable = FindInteractable(actor, ray);
            // The interaction starts only when the interactable reports Available for this
            // interactor; any other state does nothing.
            if (interactable != null && interactable.GetInteractability(interactor) == Interactability.Available) interactable.OnInteractionBegin(interactor);
        }
    }
}
#pragma warning restore CS0618
