// The stand-in host: plays the mod loader and the game around a plug-in. It loads the plug-in as BepInEx does (its
// GameObject, Awake, then the game's onLoad), starts a run, adds players (local, or remote on their own client),
// monsters, ground and interactables, and runs the game's frames: fixed steps, Update, LateUpdate, network
// delivery, each camera's render and OnGUI, for the server's world and then for each remote client's.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace GameHost
{
    public sealed class Player
    {
        public CharacterBody Body;
        public CharacterMaster Master;
        public NetworkClient Client;
        /// <summary>The player's own machine: its user, the body as that machine sees it, its camera rig and event system.</summary>
        public LocalUser User;
        public CharacterBody View;
        public CameraRigController Rig;
        public MPEventSystem Events;
    }

    public sealed class Host : IDisposable
    {
        public const float FrameTime = .02f;
        public BaseUnityPlugin Plugin { get; }
        public LocalUser User => LocalUserManager.GetFirstLocalUser();
        float pending;

        public Host(Type plugin, string gameFolder = null)
        {
            Reset();
            Paths.ConfigPath = Path.Combine(gameFolder ?? Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N")), "BepInEx", "config");
            GlobalEventManager.instance = new GlobalEventManager();
            GameAssets.Register();
            new GameObject("NetworkManager").AddComponent<NetworkManager>();
            LocalUserManager.users.Add(new LocalUser());
            // BepInEx adds every plug-in as a component of one shared manager object; here each
            // plug-in gets a GameObject of its own, named after its type.
            Plugin = (BaseUnityPlugin)new GameObject(plugin.Name) { everywhere = true }.AddComponent(plugin);
            GameAssets.Load();
        }

        public SurvivorDef Survivor(string name) => GameAssets.survivors.Concat(R2API.ContentAddition.added.OfType<SurvivorDef>()).First(s => s.cachedName == name);

        /// <summary>Hosts a run: the server is active and the host's own client is connected.</summary>
        public void StartRun()
        {
            Net.serverStarted = true;
            Net.clients.Add(new NetworkClient { isConnected = true });
            Net.Enter(null);
            new GameObject("Run").AddComponent<Run>();
        }

        public Player AddPlayer(GameObject bodyPrefab, Vector3 position, bool remote = false, bool view = true)
        {
            var client = Net.clients[0];
            if (remote)
            {
                Net.clients.Add(client = new NetworkClient { isConnected = true, remote = true });
                foreach (var identity in NetworkServer.objects.Values.ToList()) client.Replicate(identity);
            }
            var networkUser = new GameObject("NetworkUser");
            networkUser.AddComponent<NetworkIdentity>().owner = client.connection;
            var master = new GameObject("PlayerMaster").AddComponent<CharacterMaster>();
            master.gameObject.AddComponent<PlayerCharacterMasterController>().networkUser = networkUser.AddComponent<NetworkUser>();
            master.gameObject.AddComponent<PingerController>();
            var player = new Player { Master = master, Client = client, Body = Spawn(bodyPrefab, position, TeamIndex.Player, client.connection) };
            player.Body.master = master;
            master.body = player.Body;
            if (!view) return player;
            Net.Enter(remote ? client : null);
            player.View = remote ? client.replicas[player.Body.netId.Value].GetComponent<CharacterBody>() : player.Body;
            player.User = remote ? new LocalUser() : LocalUserManager.users.FirstOrDefault(u => !u.cachedBody);
            if (player.User == null) LocalUserManager.users.Add(player.User = new LocalUser());
            player.User.cachedBody = player.View;
            player.Rig = new GameObject("CameraRig").AddComponent<CameraRigController>();
            player.Rig.localUserViewer = player.User;
            player.Rig.targetBody = player.View;
            player.Rig.sceneCam = new GameObject("SceneCamera").AddComponent<Camera>();
            player.Rig.hud = new GameObject("HUD").AddComponent<HUD>();
            player.Rig.hud.healthBar = new GameObject("HealthBar").AddComponent<HealthBar>();
            player.Rig.hud.healthBar.transform.SetParent(player.Rig.hud.transform, false);
            player.Events = new GameObject("MPEventSystem").AddComponent<MPEventSystem>();
            player.Events.localUser = player.User;
            player.Events.player = player.User.inputPlayer;
            if (!EventSystem.current) EventSystem.current = player.Events;
            Net.Enter(null);
            return player;
        }

        public CharacterBody SpawnMonster(Vector3 position) => Spawn(GameAssets.monster, position, TeamIndex.Monster, null);

        static CharacterBody Spawn(GameObject prefab, Vector3 position, TeamIndex team, NetworkConnection owner)
        {
            var body = Object.Instantiate(prefab, position, Quaternion.identity);
            body.GetComponent<TeamComponent>().teamIndex = team;
            body.GetComponent<NetworkIdentity>().owner = owner;
            body.SetActive(true);
            NetworkServer.Spawn(body);
            return body.GetComponent<CharacterBody>();
        }

        /// <summary>World geometry: a box on the world layer with a terrain renderer.</summary>
        public GameObject Ground(Vector3 center, Vector3 size)
        {
            var ground = new GameObject("Terrain") { layer = LayerIndex.world.intVal };
            ground.transform.position = center;
            ground.AddComponent<BoxCollider>().size = size;
            ground.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            ground.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material("matTerrain", "_Color", "_Fade") };
            return ground;
        }

        /// <summary>An interactable entity with its trigger collider on the interactable layer.</summary>
        public T Interactable<T>(Vector3 position) where T : MonoBehaviour
        {
            var root = new GameObject(typeof(T).Name);
            root.transform.position = position;
            var collider = new GameObject("Collider") { layer = LayerIndex.interactable.intVal };
            collider.transform.SetParent(root.transform, false);
            collider.AddComponent<BoxCollider>().isTrigger = true;
            collider.AddComponent<EntityLocator>().entity = root;
            return root.AddComponent<T>();
        }

        public void Frame(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                Time.frameCount++;
                // Unlike Unity, time never follows the clock: each frame advances exactly
                // FrameTime (0.02 s), scaled by timeScale for the game clock.
                Time.unscaledDeltaTime = FrameTime; Time.unscaledTime += FrameTime;
                Time.deltaTime = FrameTime * Time.timeScale; Time.time += Time.deltaTime;
                var worlds = new NetworkClient[] { null }.Concat(Net.clients.Where(c => c.remote)).ToList();
                // With the default 0.02 s fixed step and timeScale 1 this gives one fixed step per
                // frame; the 1e-5 slack keeps float rounding from skipping one.
                for (pending += Time.deltaTime; pending >= Time.fixedDeltaTime - 1e-5f; pending -= Time.fixedDeltaTime)
                {
                    Time.fixedTime += Time.fixedDeltaTime;
                    foreach (var world in worlds) { Net.Enter(world); Engine.Run("FixedUpdate"); }
                }
                GUI.drawn.Clear();
                foreach (var world in worlds)
                {
                    Net.Enter(world);
                    Engine.Run("Update");
                    Engine.Run("LateUpdate");
                    if (world != null) world.Deliver();
                    else { NetworkServer.Deliver(); Net.clients.FirstOrDefault()?.Deliver(); }
                    // Cameras render in the order FindObjectsOfType returns, not sorted by depth
                    // as in Unity, and each world's cameras render right after that world's
                    // LateUpdate and delivery.
                    foreach (var camera in Object.FindObjectsOfType<Camera>()) if (camera.enabled) camera.Render();
                    Engine.Run("OnGUI");
                }
                Net.Enter(null);
                Input.clicked.Clear();
                Input.mouseScrollDelta = default;
            }
        }

        public void Focus(bool focused)
        {
            Application.isFocused = focused;
            Engine.Run("OnApplicationFocus", focused);
        }

        public void Dispose()
        {
            Net.Enter(null);
            Object.Destroy(Plugin.gameObject);
            Reset();
        }

        /// <summary>Destroys every object, empties every static collection of the stand-ins, clears their other static
        /// references and puts the engine's plain state back to its defaults.</summary>
        static void Reset()
        {
            foreach (var go in GameObject.all.ToList()) Object.Destroy(go);
            foreach (var type in typeof(Host).Assembly.GetTypes().Where(t => !t.IsGenericTypeDefinition))
                foreach (var field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(f => !f.IsLiteral))
                {
                    var value = field.GetValue(null);
                    var clear = value?.GetType().GetMethod("Clear", Type.EmptyTypes);
                    if (clear != null) clear.Invoke(value, null);
                    else if (!field.IsInitOnly && !field.FieldType.IsValueType) field.SetValue(null, null);
                }
            Time.unscaledTime = Time.fixedTime = Time.time = 0;
            Time.frameCount = 0; Time.fixedDeltaTime = FrameTime; Time.timeScale = 1;
            // The screen is always reset to 1920 by 1080, the window to focused, the mouse to its
            // centre and the cursor to locked and hidden.
            Screen.width = 1920; Screen.height = 1080; Application.isFocused = true;
            Input.mousePosition = new Vector3(960, 540, 0); Input.mouseScrollDelta = default;
            Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; GUI.matrix = default;
            NetworkServer.active = Net.serverStarted = false; NetworkServer.lastId = 0;
        }
    }
}
