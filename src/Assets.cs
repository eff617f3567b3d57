/*
 * Loads the two embedded skin images as sprites, builds two replacement skins on a body prefab,
 * and relays each player's camera pose over the network. Load must run before ConfigureSkins,
 * Sprite or For, since they all read the shared Skins array, whose index equals the skin index.
 * CameraRelay keeps its message handlers registered through Tick and sends the local player's
 * camera through Publish. The server checks each pose and rebroadcasts it, and Get returns a
 * body's latest pose shifted by how far that body has moved since.
 */
using System;
using System.IO;
using System.Reflection;
using PassivePlayers;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace StarPointer;
internal static partial class Assets
{
    /// <summary>
    /// Index 0 holds the image whose resource name ends in Player2.png and index 1 the Player1.png
    /// one; ConfigureSkins gives skin i the icon Skins[i].
    /// </summary>
    internal static readonly Sprite[] Skins = new Sprite[2];
    /// <summary>
    /// Indexes directly, so any skin value above 1 throws instead of falling back.
    /// </summary>
    internal static Sprite For(uint skin) => Skins[skin];
    internal static void Load()
    {
        for (int i = 0; i < 2; i++)
        {
            string suffix = i == 0 ? "Player2.png" : "Player1.png";
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Matches only the end of the manifest resource name; Array.Find gives null when no
            // name ends with the suffix, and the load then fails.
            string resource = Array.Find(assembly.GetManifestResourceNames(), x => x.EndsWith(suffix));
            using Stream stream = assembly.GetManifestResourceStream(resource);
            using MemoryStream memory = new();
            stream.CopyTo(memory);
            // The 2x2 size is only a starting size; LoadImage replaces it with the image's own
            // dimensions.
            Texture2D texture = new(2, 2, TextureFormat.RGBA32, false)
            {
                name = suffix,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            // LoadImage returns false when the bytes cannot be decoded, and that stops the whole
            // load.
            if (!ImageConversion.LoadImage(texture, memory.ToArray()))
            {
                throw new InvalidOperationException($"Cannot load {suffix}");
            }
            // Pixels per unit equals the width, so each sprite is one world unit wide before
            // scaling, pivoted at its centre; a 256-pixel-wide image becomes 1 unit wide.
            Skins[i] = UnityEngine.Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), texture.width);
        }
    }
    /// <summary>
    /// Replaces the prefab's skin list with exactly two clones of its first skin, so Load must have
    /// run. The prefab needs a ModelSkinController with at least one skin and a CharacterModel on
    /// the controller's own GameObject.
    /// </summary>
    internal static void ConfigureSkins(GameObject prefab)
    {
        ModelSkinController controller = prefab.GetComponentInChildren<ModelSkinController>(true);
        SkinDef template = controller.skins[0];
        SkinDef[] skins = new SkinDef[2];
        for (int i = 0; i < 2; i++)
        {
            // Cloning keeps every setting of the template that is not overwritten below.
            SkinDef skin = UnityEngine.Object.Instantiate(template);
            skin.name = i == 0 ? "StarPointer_Player2" : "StarPointer_Player1";
            Set(skin, "nameToken", i == 0 ? "SP_SKIN2" : "SP_SKIN1");
            Set(skin, "unlockableDef", null);
            Set(skin, "unlockableName", string.Empty);
            Set(skin, "rootObject", controller.gameObject);
            Set(skin, "baseSkins", Array.Empty<SkinDef>());
            Set(skin, "icon", Skins[i]);
            // Each of these address fields that exists on SkinDef gets a fresh instance built from
            // an empty string, so the clone does not keep the template's address; absent fields
            // are skipped.
            foreach (string fieldName in new[] { "skinDefParamsAddress", "optimizedSkinDefParamsAddress" })
            {
                FieldInfo field = typeof(SkinDef).GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    field.SetValue(skin, Activator.CreateInstance(field.FieldType, string.Empty));
                }
            }
            // The params type is looked up by name in the game assembly; without it no skin can be
            // built, and setup stops with an exception.
            Type paramsType = typeof(SkinDef).Assembly.GetType("RoR2.SkinDefParams");
            if (paramsType == null)
            {
                throw new InvalidOperationException("SkinDefParams API required");
            }
            ScriptableObject skinParams = ScriptableObject.CreateInstance(paramsType);
            // Every array field starts empty rather than null, so only the renderer infos set next
            // carry data.
            foreach (FieldInfo field in paramsType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.FieldType.IsArray)
                {
                    field.SetValue(skinParams, Array.CreateInstance(field.FieldType.GetElementType(), 0));
                }
            }
            // The params receive a reference to the model's own baseRendererInfos array; the array
            // is not copied.
            Set(skinParams, "rendererInfos", controller.GetComponent<CharacterModel>().baseRendererInfos);
            Set(skin, "skinDefParams", skinParams);
            // Both params fields point at the same object.
            Set(skin, "optimizedSkinDefParams", skinParams);
            Set(skin, "_runtimeSkin", null);
            skins[i] = skin;
        }
        // Assigned only after both clones are built, so an exception above leaves the original
        // list in place.
        controller.skins = skins;
    }
    /// <summary>
    /// Writes a field, or else a property with a setter of any visibility, looked up on the runtime
    /// type; when neither exists nothing happens, so a wrong name fails silently.
    /// </summary>
    private static void Set(object target, string field, object value)
    {
        FieldInfo f = target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (f != null) { f.SetValue(target, value); return; }
        PropertyInfo p = target.GetType().GetProperty(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (p?.GetSetMethod(true) != null) { p.SetValue(target, value); }
    }
    /// <summary>
    /// Creates a child object that shows the skin's sprite as a camera-facing billboard; with size
    /// 2.5 the one-unit sprite spans 2.5 units in the parent's space.
    /// </summary>
    internal static SpriteRenderer Sprite(string name, Transform parent, uint skin, float size)
    {
        GameObject go = new(name);
        go.transform.SetParent(parent, false);
        SpriteRenderer sprite = go.AddComponent<SpriteRenderer>();
        sprite.sprite = For(skin);
        go.transform.localScale = Vector3.one * size;
        sprite.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        go.AddComponent<Billboard>();
        return sprite;
    }
}
/// <summary>
/// All state is static and shared by the host and client roles; Tick must run regularly to keep
/// handlers registered and to drop poses once no Run exists.
/// </summary>
internal static class CameraRelay
{
    /// <summary>
    /// One stored pose, with the unscaled time it was stored and where the body was then.
    /// </summary>
    private sealed class Sample
    {
        internal CameraState State;
        internal float At;
        internal Vector3 BodyPosition;
    }
    /// <summary>
    /// The same id serves client-to-server and server-to-client messages; which handler receives it
    /// decides the direction.
    /// </summary>
    private const short MessageId = 29121;
    private static readonly System.Collections.Generic.Dictionary<NetworkInstanceId, Sample> poses = [];
    private static readonly System.Collections.Generic.Dictionary<NetworkInstanceId, float> sentAt = [];
    private static bool serverRegistered;
    private static NetworkClient clientRegistered;
    internal static void Tick()
    {
        // Registers once per server session; the flag resets whenever the server is inactive, so a
        // later host session registers again.
        if (NetworkServer.active && !serverRegistered)
        {
            NetworkServer.RegisterHandler(MessageId, ReceiveServer);
            serverRegistered = true;
        }
        if (!NetworkServer.active)
        {
            serverRegistered = false;
        }
        NetworkClient client = NetworkManager.singleton ? NetworkManager.singleton.client : null;
        // Moves the client handler whenever NetworkManager swaps or drops its client, so only the
        // current client holds it.
        if (client != clientRegistered)
        {
            clientRegistered?.UnregisterHandler(MessageId);
            clientRegistered = client;
            client?.RegisterHandler(MessageId, ReceiveClient);
        }
        if (!Run.instance)
        {
            poses.Clear();
            sentAt.Clear();
        }
    }
    /// <summary>
    /// Returns a pose only if it was stored within the last two seconds, moved by the body's travel
    /// since then. Example: stored with the body at (0,0,0) and the camera at (0,2,-5), a body now
    /// at (3,0,0) yields (3,2,-5).
    /// </summary>
    internal static bool Get(CharacterBody body, out CameraState state)
    {
        if (poses.TryGetValue(body.netId, out Sample pose) && Time.unscaledTime - pose.At < 2f)
        {
            state = pose.State;
            state.position += body.corePosition - pose.BodyPosition;
            return true;
        }
        state = default;
        return false;
    }
    internal static void Publish(CameraRigController rig, CameraState state)
    {
        CharacterBody body = rig.localUserViewer?.cachedBody;
        // Only a living, non-passive body that is both the local user's body and the rig's target
        // publishes.
        if (!body || rig.targetBody != body || PassivePlayerAPI.IsPassive(body) || !body.healthComponent.alive)
        {
            return;
        }
        // Throttles to one pose per body every 0.1 s of unscaled time, about ten per second.
        if (sentAt.TryGetValue(body.netId, out float last) && Time.unscaledTime - last < 0.1f)
        {
            return;
        }
        sentAt[body.netId] = Time.unscaledTime;
        CameraPoseMessage message = new()
        {
            BodyId = body.netId,
            Position = state.position,
            Rotation = state.rotation,
            Fov = state.fov
        };
        // A host validates and broadcasts directly; a client sends to the server, which does the
        // same through ReceiveServer.
        if (NetworkServer.active)
        {
            Accept(message);
            return;
        }
        if (clientRegistered != null && clientRegistered.isConnected)
        {
            clientRegistered.Send(MessageId, message);
        }
    }
    private static void ReceiveServer(NetworkMessage raw)
    {
        CameraPoseMessage message = raw.ReadMessage<CameraPoseMessage>();
        GameObject networkObject = Util.FindNetworkObject(message.BodyId);
        CharacterBody body = networkObject ? networkObject.GetComponent<CharacterBody>() : null;
        if (!body || !body.master)
        {
            return;
        }
        PlayerCharacterMasterController owner = body.master.GetComponent<PlayerCharacterMasterController>();
        // Dropped unless it came over the connection of the player who owns that body, so a client
        // can only set its own pose.
        if (!owner || !owner.networkUser || owner.networkUser.connectionToClient != raw.conn)
        {
            return;
        }
        Accept(message);
    }
    private static void Accept(CameraPoseMessage message)
    {
        GameObject networkObject = Util.FindNetworkObject(message.BodyId);
        CharacterBody body = networkObject ? networkObject.GetComponent<CharacterBody>() : null;
        // Rejects non-finite numbers and positions more than 50 units from the body, since 2500 is
        // 50 squared.
        if (!body || PassivePlayerAPI.IsPassive(body) || !body.healthComponent.alive || !Finite(message.Position) || !Rules.Finite(message.Rotation.x) || !Rules.Finite(message.Rotation.y) || !Rules.Finite(message.Rotation.z) || !Rules.Finite(message.Rotation.w) || !Rules.Finite(message.Fov) || (message.Position - body.corePosition).sqrMagnitude > 2500f)
        {
            return;
        }
        if (poses.TryGetValue(message.BodyId, out Sample current) && Time.unscaledTime - current.At < 0.075f)
        {
            return;
        }
        // A rotation passes only with squared length from 0.9 to 1.1; (0,0,0,1) gives 1 and
        // passes, (0,0,0,0.5) gives 0.25 and is dropped.
        float lengthSquared = message.Rotation.x * message.Rotation.x + message.Rotation.y * message.Rotation.y + message.Rotation.z * message.Rotation.z + message.Rotation.w * message.Rotation.w;
        if (lengthSquared < 0.9f || lengthSquared > 1.1f)
        {
            return;
        }
        Store(message);
        // Sent to every client, including the host's own, whose ReceiveClient skips it because the
        // pose is already stored here.
        NetworkServer.SendToAll(MessageId, message);
    }
    private static void ReceiveClient(NetworkMessage message)
    {
        if (!NetworkServer.active)
        {
            Store(message.ReadMessage<CameraPoseMessage>());
        }
    }
    /// <summary>
    /// Normalizes the rotation and clamps the field of view to 20–140, so a fov of 170 is stored as
    /// 140; the body position recorded here is what Get offsets from.
    /// </summary>
    private static void Store(CameraPoseMessage message)
    {
        GameObject networkObject = Util.FindNetworkObject(message.BodyId);
        CharacterBody body = networkObject ? networkObject.GetComponent<CharacterBody>() : null;
        poses[message.BodyId] = new Sample
        {
            State = new CameraState
            {
                position = message.Position,
                rotation = message.Rotation.normalized,
                fov = Mathf.Clamp(message.Fov, 20f, 140f)
            },
            At = Time.unscaledTime,
            BodyPosition = body ? body.corePosition : message.Position
        };
    }
    private static bool Finite(Vector3 v) => Rules.Finite(v.x) && Rules.Finite(v.y) && Rules.Finite(v.z);
    /// <summary>
    /// Unregisters both handlers and drops all poses and send times.
    /// </summary>
    internal static void Shutdown()
    {
        if (serverRegistered && NetworkServer.active)
        {
            NetworkServer.UnregisterHandler(MessageId);
        }
        clientRegistered?.UnregisterHandler(MessageId);
        serverRegistered = false;
        clientRegistered = null;
        poses.Clear();
        sentAt.Clear();
    }
}
