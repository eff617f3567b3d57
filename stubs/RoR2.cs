// Stand-in for the game (RoR2, RoR2.UI, RoR2.Skills, RoR2.Networking, EntityStates): bodies, masters, players and
// network users, teams, health with its death event, money, timed buffs, interactables and their costs, holdout
// zones, camera rigs, pings, effects (recorded), entity states and catalogs, as plain as their callers need.
// Methods that the plug-in hooks run their On.* hook chain around their own body.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2
{
    public enum BodyIndex { None = -1 }
    public enum SurvivorIndex { None = -1 }
    public enum TeamIndex { None = -1, Neutral, Player, Monster }
    public enum CostTypeIndex { None, Money, PercentHealth, LunarCoin, WhiteItem, VoidCoin }
    public enum DamageColorIndex { Default }
    public enum DamageType { Generic }
    public enum Interactability { Disabled, ConditionsNotMet, Available }
    public struct ProcChainMask { }

    public static class BodyCatalog
    {
        internal static readonly List<GameObject> bodies = new();
        public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => (BodyIndex)bodies.IndexOf(bodyPrefab);
    }
    public class BuffDef : ScriptableObject { }
    public static class RoR2Content
    {
        public static class Buffs { public static readonly BuffDef LunarSecondaryRoot = new() { name = "bdLunarSecondaryRoot" }; }
    }
    public class RoR2Application : MonoBehaviour { public static Action onLoad; }
    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
    }

    public struct CameraState { public Vector3 position; public Quaternion rotation; public float fov; }
    public class CameraRigController : MonoBehaviour
    {
        public LocalUser localUserViewer;
        public CharacterBody targetBody;
        public Camera sceneCam;
        public HUD hud;
        /// <summary>Each frame the rig looks along its target's aim from behind it.</summary>
        void LateUpdate()
        {
            if (!targetBody || !sceneCam) return;
            var rotation = Quaternion.LookRotation(targetBody.inputBank ? targetBody.inputBank.aimDirection : targetBody.transform.forward);
            SetCameraState(new CameraState { position = targetBody.corePosition + rotation * new Vector3(0, 1.5f, -8), rotation = rotation, fov = 60 });
        }
        public void SetCameraState(CameraState cameraState) => On.RoR2.CameraRigController.Invoke(this, cameraState);
        internal void Apply(CameraState state) { sceneCam.transform.SetPositionAndRotation(state.position, state.rotation); sceneCam.fieldOfView = state.fov; }
        public static Ray ModifyAimRayIfApplicable(Ray originalAimRay, GameObject target, out float extraRaycastDistance)
            => On.RoR2.CameraRigController.Invoke(originalAimRay, target, out extraRaycastDistance);
        /// <summary>Moves the aim ray's origin along the ray up to the target, so casts start beside it.</summary>
        internal static Ray Modify(Ray ray, GameObject target, out float extra)
        {
            extra = target ? Math.Max(0, Vector3.Dot(target.transform.position - ray.origin, ray.direction)) : 0;
            return new Ray(ray.origin + ray.direction * extra, ray.direction);
        }
    }

    public class CharacterBody : NetworkBehaviour
    {
        internal static readonly List<CharacterBody> instances = new();
        public static IEnumerable<CharacterBody> readOnlyInstancesList => instances;
        public string baseNameToken, subtitleNameToken;
        public Texture portraitIcon;
        public float baseMaxHealth = 100, levelMaxHealth, baseRegen, levelRegen, baseMaxShield, baseMoveSpeed = 7, baseJumpPower = 15;
        public bool hideCrosshair;
        public GameObject preferredPodPrefab;
        public float radius = 1, attackSpeed = 1, damage = 12, crit = 1;
        public uint skinIndex;
        public HurtBox mainHurtBox;
        Dictionary<BuffDef, float> buffs;
        public CharacterMaster master { get; internal set; }
        public Vector3 corePosition => transform.position;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public bool isPlayerControlled => master && master.GetComponent<PlayerCharacterMasterController>();
        /// <summary>
        /// Each buff keeps one end time, the later of the old and the new, so a repeat never adds a
        /// stack here, unlike the game for a stacking buff. At fixedTime 10, durations 3 then 1
        /// leave the end at 13.
        /// </summary>
        public void AddTimedBuff(BuffDef buffDef, float duration) => (buffs ??= new())[buffDef] = Math.Max(Time.fixedTime + duration, buffs.TryGetValue(buffDef, out var end) ? end : 0);
        internal bool HasBuff(BuffDef buffDef) => buffs != null && buffs.TryGetValue(buffDef, out var end) && Time.fixedTime < end;
        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
    }
    public class CharacterMaster : MonoBehaviour
    {
        internal CharacterBody body;
        public CharacterBody GetBody() => body;
        public uint money { get; set; }
        public void GiveMoney(uint amount) => money += amount;
    }
    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo { public Renderer renderer; }
        public RendererInfo[] baseRendererInfos;
    }
    public class CharacterMotor : MonoBehaviour { public Vector3 velocity; }
    public class InputBankTest : MonoBehaviour { public Vector3 aimDirection = new(0, 0, 1); }
    public class InteractionDriver : MonoBehaviour { }
    public class Interactor : MonoBehaviour { }
    public class HurtBox : MonoBehaviour { public HealthComponent healthComponent; }
    public class ModelSkinController : MonoBehaviour { public SkinDef[] skins; }
    public class NetworkUser : NetworkBehaviour { }
    public class PickupPickerController : MonoBehaviour { }
    public class VehicleSeat : MonoBehaviour { }

    public class TeamComponent : MonoBehaviour
    {
        static readonly List<TeamComponent> members = new();
        public TeamIndex teamIndex;
        public CharacterBody body => GetComponent<CharacterBody>();
        public static IEnumerable<TeamComponent> GetTeamMembers(TeamIndex teamIndex) => members.Where(m => m.teamIndex == teamIndex).ToList();
        void Awake() => members.Add(this);
        void OnDestroy() => members.Remove(this);
    }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient;
        public bool crit, rejected;
        public Vector3 position;
        public DamageType damageType;
        public DamageColorIndex damageColorIndex;
    }
    public class DamageReport
    {
        internal DamageReport(CharacterBody victim) { victimBody = victim; victimTeamIndex = victim.teamComponent.teamIndex; }
        public CharacterBody victimBody { get; }
        public TeamIndex victimTeamIndex { get; }
    }
    public class HealthComponent : MonoBehaviour
    {
        internal float health;
        public bool godMode { get; set; }
        public CharacterBody body => GetComponent<CharacterBody>();
        /// <summary>
        /// Only baseMaxHealth counts here; the game's full health adds level growth, items and
        /// shield.
        /// </summary>
        public float fullHealth => body.baseMaxHealth;
        public bool alive => health > 0;
        void Awake() => health = fullHealth;
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen)
        {
            if (!alive) return 0;
            var before = health;
            health = Math.Min(fullHealth, health + amount);
            return health - before;
        }
        public void TakeDamage(DamageInfo damageInfo) => On.RoR2.HealthComponent.Invoke(this, damageInfo);
        internal void Damage(DamageInfo info)
        {
            if (!alive || godMode) { info.rejected = true; return; }
            // Health drops by the raw damage, doubled on a crit; the game also applies armor and
            // takes shield and barrier first.
            health -= info.damage * (info.crit ? 2 : 1);
            if (health > 0) return;
            health = 0;
            GlobalEventManager.Death(new DamageReport(body));
        }
    }
    public class GlobalEventManager
    {
        public static GlobalEventManager instance;
        public static event Action<DamageReport> onCharacterDeathGlobal;
        internal readonly List<(string kind, DamageInfo info, GameObject victim)> hits = new();
        /// <summary>
        /// Hits are only recorded here; the game's handlers run on-hit item effects.
        /// </summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) => hits.Add(("enemy", damageInfo, victim));
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) => hits.Add(("all", damageInfo, hitObject));
        internal static void Death(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);
    }
    public static class Util
    {
        public static GameObject FindNetworkObject(NetworkInstanceId networkInstanceId)
            => (Net.World == null ? NetworkServer.objects : Net.World.replicas).TryGetValue(networkInstanceId.Value, out var found) && found ? found.gameObject : null;
        /// <summary>
        /// The master is ignored here; in the game its luck adds rerolls.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster) => UnityEngine.Random.value * 100 < percentChance;
    }

    public class EffectComponent : MonoBehaviour { public string soundName; }
    public class EffectData
    {
        public Vector3 origin;
        public float scale;
        internal HurtBox hurtBox;
        internal GameObject networkedObject;
        public void SetHurtBoxReference(HurtBox hurtBox) => this.hurtBox = hurtBox;
        public void SetNetworkedObjectReference(GameObject networkedObject) => this.networkedObject = networkedObject;
    }
    public static class EffectManager
    {
        internal static readonly List<(GameObject prefab, EffectData data, bool transmit)> spawned = new();
        /// <summary>
        /// Effects are only recorded: nothing is instantiated or sent to clients here.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) => spawned.Add((effectPrefab, effectData, transmit));
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => new() { value = 1 << intVal };
        public static LayerIndex world = new() { intVal = 11 }, entityPrecise = new() { intVal = 13 };
        internal static LayerIndex interactable = new() { intVal = 15 };
        public static class CommonMasks { public static LayerMask interactable = LayerIndex.interactable.mask; }
    }

    public class EntityLocator : MonoBehaviour
    {
        public GameObject entity;
        public static GameObject GetEntity(GameObject gameObject) { var locator = gameObject.GetComponent<EntityLocator>(); return locator ? locator.entity : null; }
    }
    public interface IInteractable
    {
        Interactability GetInteractability(Interactor activator);
        void OnInteractionBegin(Interactor activator);
    }
    public class PurchaseInteraction : MonoBehaviour, IInteractable
    {
        public CostTypeIndex costType;
        public int cost;
        internal Interactor buyer;
        public Interactability GetInteractability(Interactor activator) => buyer ? Interactability.Disabled : Interactability.Available;
        public void OnInteractionBegin(Interactor activator) => On.RoR2.PurchaseInteraction.Invoke(this, activator);
        /// <summary>Takes the money cost from the activator's master; other costs are not kept.</summary>
        internal void Purchase(Interactor activator)
        {
            var master = activator.GetComponent<CharacterBody>().master;
            if (costType == CostTypeIndex.Money) { if (!master || master.money < cost) return; master.money -= (uint)cost; }
            buyer = activator;
        }
    }
    public class GenericPickupController : MonoBehaviour, IInteractable
    {
        internal CharacterBody grantedTo;
        public Interactability GetInteractability(Interactor activator) => grantedTo ? Interactability.Disabled : Interactability.Available;
        public void OnInteractionBegin(Interactor activator) => AttemptGrant(activator.GetComponent<CharacterBody>());
        public void AttemptGrant(CharacterBody body) => On.RoR2.GenericPickupController.Invoke(this, body);
        /// <summary>
        /// Only the body is recorded; the game hands over the pickup and destroys this object.
        /// </summary>
        internal void Grant(CharacterBody body) => grantedTo = body;
    }
    public class HoldoutZoneController : MonoBehaviour
    {
        public static bool IsBodyInChargingRadius(HoldoutZoneController holdoutZoneController, Vector3 origin, float radius, CharacterBody characterBody)
            => On.RoR2.HoldoutZoneController.Invoke(holdoutZoneController, origin, radius, characterBody);
        internal static bool InRadius(HoldoutZoneController zone, Vector3 origin, float radius, CharacterBody body) => (body.corePosition - origin).sqrMagnitude <= radius * radius;
        public static int CountLivingPlayers(TeamIndex teamIndex) => On.RoR2.HoldoutZoneController.Invoke(teamIndex);
        internal static int Living(TeamIndex team) => PlayerCharacterMasterController.instances.Count(p => p.master.GetBody() is CharacterBody b && b && b.healthComponent.alive && b.teamComponent.teamIndex == team);
    }

    public class PingerController : MonoBehaviour
    {
        internal readonly List<(Ray ray, GameObject body)> pings = new();
        public void AttemptPing(Ray aimRay, GameObject bodyObject) => On.RoR2.PingerController.Invoke(this, aimRay, bodyObject);
        /// <summary>
        /// Only the ray and body are recorded; the game casts the ray and sets up a ping.
        /// </summary>
        internal void Ping(Ray aimRay, GameObject bodyObject) => pings.Add((aimRay, bodyObject));
    }
    public class PlayerCharacterMasterController : MonoBehaviour
    {
        static readonly List<PlayerCharacterMasterController> all = new();
        public static IEnumerable<PlayerCharacterMasterController> instances => all;
        public NetworkUser networkUser;
        public bool isConnected => networkUser;
        public CharacterMaster master => GetComponent<CharacterMaster>();
        void OnEnable() => all.Add(this);
        void OnDisable() => all.Remove(this);
    }

    public class LocalUser
    {
        public CharacterBody cachedBody { get; internal set; }
        public Rewired.Player inputPlayer { get; internal set; } = new();
        public UserProfile userProfile { get; } = new();
        public PauseScreenController pauseScreenController { get; internal set; }
    }
    public static class LocalUserManager
    {
        internal static readonly List<LocalUser> users = new();
        public static LocalUser GetFirstLocalUser() => users.FirstOrDefault();
    }
    public class UserProfile { public Loadout loadout { get; } = new(); }
    public class Loadout
    {
        public BodyLoadoutManager bodyLoadoutManager { get; } = new();
        public class BodyLoadoutManager
        {
            internal readonly Dictionary<BodyIndex, uint> skins = new();
            public uint GetSkinIndex(BodyIndex bodyIndex) => skins.TryGetValue(bodyIndex, out var skin) ? skin : 0;
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        public struct PassiveSkill { public bool enabled; public string skillNameToken, skillDescriptionToken; public Sprite icon; }
        public PassiveSkill passiveSkill;
        public GenericSkill primary, secondary, utility, special;
    }
    public class GenericSkill : MonoBehaviour
    {
        SkillFamily _skillFamily;
        internal SkillFamily skillFamily => _skillFamily;
    }
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType mainStateType;
        internal EntityState state;
        SerializableEntityStateType? next;
        public void SetNextStateToMain() => next = mainStateType;
        void Start() => SetNextStateToMain();
        /// <summary>
        /// This only enters states. The old state gets no OnExit and the current one no FixedUpdate
        /// or Update here, unlike the game.
        /// </summary>
        void FixedUpdate()
        {
            if (!(next is SerializableEntityStateType type) || type.stateType == null) return;
            next = null;
            state = (EntityState)Activator.CreateInstance(type.stateType);
            state.outer = this;
            state.OnEnter();
        }
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken, unlockableName;
        public object unlockableDef;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public Sprite icon;
        public SkinDefParams skinDefParams, optimizedSkinDefParams;
        object _runtimeSkin;
    }
    public class SkinDefParams : ScriptableObject { public CharacterModel.RendererInfo[] rendererInfos; }
    public class SurvivorDef : ScriptableObject
    {
        public GameObject displayPrefab, bodyPrefab;
        public string cachedName, displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
        public SurvivorIndex survivorIndex { get; internal set; } = SurvivorIndex.None;
    }

    /// <summary>The game's content: the assets the plug-in loads by address and a plain monster, built in code
    /// (prefabs are inactive GameObjects), and the catalogs that take them with what mods added.</summary>
    internal static class GameAssets
    {
        internal static readonly List<SurvivorDef> survivors = new();
        internal static GameObject monster;
        internal static void Register()
        {
            var commando = ScriptableObject.CreateInstance<SurvivorDef>();
            commando.cachedName = "Commando"; commando.bodyPrefab = Body("CommandoBody", TeamIndex.Player); commando.displayPrefab = Prefab("CommandoDisplay");
            Model(commando.displayPrefab, "mdlCommando");
            survivors.Add(commando); BodyCatalog.bodies.Add(commando.bodyPrefab);
            monster = Body("MonsterBody", TeamIndex.Monster);
            var effect = Prefab("MedkitHealEffect");
            effect.AddComponent<EffectComponent>().soundName = "Play_item_proc_medkit";
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "texSaleStar" };
            texture.SetPixels(new[] { new Color(1, .8f, .1f), new Color(1, .5f, 0), new Color(.9f, .9f, .2f), new Color(1, 1, 1) });
            var material = new Material("matSaleStar", "_MainTex", "_Color", "_EmColor", "_Fade");
            material.SetTexture("_MainTex", texture); material.SetColor("_Color", new Color(1, .8f, .2f));
            var star = Prefab("PickupSaleStar");
            star.AddComponent<SphereCollider>().isTrigger = true;
            Model(star, "mdlSaleStar", material);
            Addressables.catalog["RoR2/Base/Commando/Commando.asset"] = commando;
            Addressables.catalog["RoR2/Base/Commando/CommandoBody.prefab"] = commando.bodyPrefab;
            Addressables.catalog["RoR2/Base/Medkit/MedkitHealEffect.prefab"] = effect;
            Addressables.catalog["RoR2/DLC2/Items/LowerPricedChests/PickupSaleStar.prefab"] = star;
        }
        /// <summary>The game's catalogs take its own content and what mods added; then onLoad runs.</summary>
        internal static void Load()
        {
            BodyCatalog.bodies.AddRange(R2API.ContentAddition.added.OfType<GameObject>());
            var all = survivors.Concat(R2API.ContentAddition.added.OfType<SurvivorDef>()).ToList();
            for (int i = 0; i < all.Count; i++) all[i].survivorIndex = (SurvivorIndex)i;
            RoR2Application.onLoad?.Invoke();
        }
        static GameObject Prefab(string name) { var go = new GameObject(name); go.SetActive(false); return go; }
        static GameObject Model(GameObject parent, string name, Material material = null)
        {
            var model = new GameObject(name);
            model.transform.SetParent(parent.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
            model.AddComponent<MeshRenderer>().sharedMaterials = new[] { material ?? new Material("mat" + name, "_Color") };
            return model;
        }
        internal static GameObject Body(string name, TeamIndex team)
        {
            var go = Prefab(name);
            go.AddComponent<NetworkIdentity>().source = go;
            var body = go.AddComponent<CharacterBody>();
            var health = go.AddComponent<HealthComponent>();
            go.AddComponent<TeamComponent>().teamIndex = team;
            go.AddComponent<CharacterMotor>(); go.AddComponent<KinematicCharacterController.KinematicCharacterMotor>(); go.AddComponent<InputBankTest>();
            var skills = go.AddComponent<SkillLocator>();
            skills.primary = go.AddComponent<GenericSkill>(); skills.secondary = go.AddComponent<GenericSkill>();
            skills.utility = go.AddComponent<GenericSkill>(); skills.special = go.AddComponent<GenericSkill>();
            foreach (var machine in new[] { "Body", "Weapon" })
            {
                var m = go.AddComponent<EntityStateMachine>();
                m.customName = machine; m.mainStateType = new SerializableEntityStateType(typeof(BaseState));
            }
            go.AddComponent<InteractionDriver>(); go.AddComponent<Interactor>(); go.AddComponent<Networking.CharacterNetworkTransform>();
            var model = Model(go, "mdl" + name);
            model.AddComponent<CharacterModel>().baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = model.GetComponent<Renderer>() } };
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = name + "Default"; skin.nameToken = "DEFAULT_SKIN"; skin.unlockableName = "Skins." + name; skin.rootObject = model; skin.baseSkins = new SkinDef[0];
            model.AddComponent<ModelSkinController>().skins = new[] { skin };
            var box = new GameObject("HurtBox") { layer = LayerIndex.entityPrecise.intVal };
            box.transform.SetParent(model.transform, false);
            box.AddComponent<SphereCollider>().radius = 1;
            body.mainHurtBox = box.AddComponent<HurtBox>();
            body.mainHurtBox.healthComponent = health;
            return go;
        }
    }
}

namespace RoR2.UI
{
    public class MPEventSystem : UnityEngine.EventSystems.EventSystem
    {
        static readonly List<MPEventSystem> all = new();
        static readonly System.Reflection.MethodInfo cursorGetter = typeof(MPEventSystem).GetProperty(nameof(isCursorVisible)).GetGetMethod();
        internal Rewired.Player player;
        internal bool cursorShown;
        public bool isCursorVisible => MonoMod.RuntimeDetour.Hook.Apply<MPEventSystem, bool>(cursorGetter, e => e.cursorOpenerCount > 0)(this);
        public static MPEventSystem FindByPlayer(Rewired.Player player) => all.FirstOrDefault(e => e.player == player);
        public int cursorOpenerCount { get; internal set; }
        public LocalUser localUser { get; internal set; }
        public bool isCombinedEventSystem { get; internal set; }
        void Awake() => all.Add(this);
        void OnDestroy() => all.Remove(this);
        void LateUpdate() => On.RoR2.UI.MPEventSystem.Invoke(this);
        /// <summary>Shows the UI cursor while isCursorVisible says so.</summary>
        internal void ApplyCursor() => cursorShown = isCursorVisible;
    }
    public class HUD : MonoBehaviour { public HealthBar healthBar; }
    public class HealthBar : MonoBehaviour { }
    public class PauseScreenController : MonoBehaviour { }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken, activationStateMachineName;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public int baseMaxStock, requiredStock, stockToConsume;
        public float baseRechargeInterval;
        public bool isCombatSkill;
    }
    public class SkillFamily : ScriptableObject
    {
        public struct Variant { public SkillDef skillDef; }
        public Variant[] variants;
    }
}

namespace RoR2.Networking
{
    public class CharacterNetworkTransform : MonoBehaviour { }
}

namespace EntityStates
{
    public class EntityState
    {
        public RoR2.EntityStateMachine outer;
        protected bool isAuthority => outer.GetComponent<NetworkIdentity>() is NetworkIdentity identity && identity && identity.hasAuthority;
        public virtual void OnEnter() { }
    }
    public class BaseState : EntityState { }
    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType) => this.stateType = stateType;
        internal Type stateType;
    }
}
