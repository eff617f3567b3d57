/*
 * Drives a simulated game host through whole frames to check the local pointer player's view.
 * Tests set up commandos and a pointer, feed keys, mouse and player buttons, step Host.Frame, then
 * read back camera poses, cursor and HUD state, GUI draws and render state. Camera.onPreCull hooks
 * capture each camera mid-frame, so the pointer's camera can be compared with a plain second
 * camera.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameHost;
using RoR2;
using RoR2.UI;
using StarPointer;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>Jobs 2 and 15 to 19: the local pointer player's view.</summary>
public class ViewTests : Game
{
    /// <summary>A commando at the origin watched by a local pointer player with its camera rig.</summary>
    (Player, Player, Transform) Setup(bool commandoView = false)
    {
        Run();
        var a = Commando(new Vector3(0, 1, 0), view: commandoView);
        var p = Pointer();
        return (a, p, p.Rig.sceneCam.transform);
    }
    static float Distance(Transform camera, Player watched) => (camera.position - watched.Body.corePosition).magnitude;
    static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, $"{expected} != {actual}");

    [Fact]
    public void DisplayShowsTheChosenSkinFacingTheRenderingCamera()
    {
        var display = Object.Instantiate(Host.Survivor("StarPointer").displayPrefab);
        display.SetActive(true);
        var camera = new GameObject("Camera").AddComponent<Camera>();
        camera.transform.rotation = Quaternion.Euler(10, 30, 0);
        // Skin 1 is chosen in the user's loadout only after the display exists, so the display
        // must pick it up during the frame.
        Host.User.userProfile.loadout.bodyLoadoutManager.skins[BodyCatalog.FindBodyIndex(Plugin.BodyPrefab)] = 1;
        Host.Frame();
        var sprite = display.GetComponentInChildren<SpriteRenderer>(true);
        Assert.Equal(Assets.Skins[1], sprite.sprite);
        Assert.All(display.GetComponentsInChildren<MeshRenderer>(true), r => Assert.True(r.forceRenderingOff));
        // The sprite's forward matching the camera's means it turns to face the camera, while
        // every mesh of the body stays unrendered.
        Near(camera.transform.forward, sprite.transform.forward);
    }

    [Fact]
    public void KeysOrbitThePointerCameraWithinThePitchLimitAndTheWheelZooms()
    {
        var (a, _, camera) = Setup();
        // The default orbit sits 12 units behind the commando at (0, 1, 0).
        Near(new Vector3(0, 1, -12), camera.position);
        Input.keys.Add(KeyCode.A);
        Host.Frame(25);
        Assert.True(camera.position.x < -2);
        Assert.Equal(12, Distance(camera, a), 3);
        Input.keys.Clear();
        Input.keys.Add(KeyCode.W);
        Host.Frame(150);
        Assert.Equal(80, camera.rotation.eulerAngles.x, 2);
        Input.keys.Clear();
        foreach (var (wheel, distance) in new[] { (-5f, 40f), (5f, 2f) })
        {
            // A hundred frames of wheel -5 push the radius out to 40, and a hundred of +5 pull it
            // in to 2.
            for (int i = 0; i < 100; i++) { Input.mouseScrollDelta = new Vector2(0, wheel); Host.Frame(); }
            Assert.Equal(distance, Distance(camera, a), 1);
        }
    }

    [Fact]
    public void ANewWatchedPlayerAlignsTheOrbitAndUtilityFollowsItsView()
    {
        var (a, p, camera) = Setup(commandoView: true);
        // Aiming a along +x means its own camera need not match the pointer's default orbit, so
        // the later equality checks are not trivially true.
        a.Body.inputBank.aimDirection = new Vector3(1, 0, 0);
        Commando(new Vector3(20, 1, 0));
        // Button 10 is pressed for one frame, released, then pressed again 12 frames later, and
        // afterwards the pointer's camera sits exactly on a's own camera position.
        p.User.inputPlayer.buttons.Add(10);
        Host.Frame();
        p.User.inputPlayer.buttons.Clear();
        Host.Frame(12);
        p.User.inputPlayer.buttons.Add(10);
        Host.Frame(2);
        Near(a.Rig.sceneCam.transform.position, camera.position);
        Input.keys.Add(KeyCode.A);
        Host.Frame(10);
        Assert.True((a.Rig.sceneCam.transform.position - camera.position).magnitude > 1);
        // After A has turned the orbit off a's view, holding button 9 for 60 frames brings both
        // position and facing back onto a's camera.
        p.User.inputPlayer.buttons.Add(9);
        Host.Frame(60);
        Near(a.Rig.sceneCam.transform.position, camera.position);
        Near(a.Rig.sceneCam.transform.forward, camera.forward);
    }

    [Fact]
    public void InputIsBlockedWhileUnfocusedPausedStoppedInAMenuOrTyping()
    {
        var (_, p, camera) = Setup();
        var field = new GameObject("Field");
        // Holds D for 10 frames under one blocking condition and checks that the camera did not
        // move and the cursor stayed locked. It then lifts the condition and runs a frame so the
        // next case starts unblocked.
        void Blocked(Action block, Action unblock)
        {
            var before = camera.position;
            block();
            Input.keys.Add(KeyCode.D);
            Host.Frame(10);
            Input.keys.Clear();
            Assert.Equal((before, CursorLockMode.Locked), (camera.position, Cursor.lockState));
            unblock();
            Host.Frame();
        }
        Blocked(() => Host.Focus(false), () => Host.Focus(true));
        Blocked(() => p.User.pauseScreenController = field.AddComponent<PauseScreenController>(), () => p.User.pauseScreenController = null);
        Blocked(() => Time.timeScale = 0, () => Time.timeScale = 1);
        Blocked(() => p.Events.cursorOpenerCount = 1, () => p.Events.cursorOpenerCount = 0);
        // The focused object is set before its input field is added, and destroying it ends the
        // block; the TMP case needs a fresh object because the first one was destroyed.
        EventSystem.current.currentSelectedGameObject = field;
        Blocked(() => field.AddComponent<UnityEngine.UI.InputField>(), () => Object.Destroy(field));
        EventSystem.current.currentSelectedGameObject = field = new GameObject("Text");
        Blocked(() => field.AddComponent<TMPro.TMP_InputField>(), () => Object.Destroy(field));
    }

    [Fact]
    public void CursorAndHealthBarAreTakenAndGivenBackOnDeathAndRunEnd()
    {
        var (a, p, _) = Setup();
        // With a live commando to watch, the pointer hides the health bar, unlocks the cursor and
        // hides the system cursor, whose place is taken by its own drawn skin cursor.
        Assert.Equal((false, CursorLockMode.None, false), (p.Rig.hud.healthBar.gameObject.activeSelf, Cursor.lockState, Cursor.visible));
        // Killing the only commando gives both back within two frames.
        Kill(a.Body);
        Host.Frame(2);
        Assert.Equal((true, CursorLockMode.Locked), (p.Rig.hud.healthBar.gameObject.activeSelf, Cursor.lockState));
        // A new commando and pointer take them again, and destroying the run and that pointer's
        // body gives them back after one frame.
        Commando(new Vector3(0, 1, 0));
        var q = Pointer();
        Assert.Equal((false, CursorLockMode.None), (q.Rig.hud.healthBar.gameObject.activeSelf, Cursor.lockState));
        Object.Destroy(RoR2.Run.instance.gameObject);
        Object.Destroy(q.Body.gameObject);
        Host.Frame();
        Assert.Equal((true, CursorLockMode.Locked), (q.Rig.hud.healthBar.gameObject.activeSelf, Cursor.lockState));
    }

    [Fact]
    public void TheSkinCursorSpinsWithTheMouseAndMiddleClickPingsAlongIt()
    {
        var (a, p, camera) = Setup();
        Input.mousePosition = new Vector3(1000, 600, 0);
        Host.Frame(2);
        var draw = GUI.drawn.Single();
        // The skin texture is drawn 16 pixels up and left of the mouse, with y flipped for GUI
        // space on a 1080-high screen: 1000-16 = 984 and 1080-600-16 = 464.
        Assert.Equal((Assets.Skins[0].texture, 984f, 464f), (draw.image, draw.position.x, draw.position.y));
        Host.Frame();
        // Without mouse motion the angle holds; moving the mouse 100 pixels changes it, and a new
        // skin index swaps the texture in the same frame.
        Assert.Equal(draw.matrix.angle, GUI.drawn.Single().matrix.angle);
        Input.mousePosition = new Vector3(1100, 600, 0);
        p.Body.skinIndex = 1;
        Host.Frame();
        Assert.NotEqual(draw.matrix.angle, GUI.drawn.Single().matrix.angle);
        Assert.Equal(Assets.Skins[1].texture, GUI.drawn.Single().image);
        Assert.True(p.Events.isCursorVisible);
        Input.clicked.Add(2);
        Host.Frame();
        var ping = p.Master.GetComponent<PingerController>().pings.Single();
        Assert.Equal(p.Body.gameObject, ping.body);
        Near(camera.GetComponent<Camera>().ScreenPointToRay(Input.mousePosition).direction, ping.ray.direction);
        var aim = new Ray(new Vector3(0, 1, -10), new Vector3(0, 0, 1));
        // The rig's aim-ray adjustment leaves the pointer's own body alone, while for the commando
        // it moves the origin to (0, 1, 0) and reports the 10 units skipped from (0, 1, -10).
        Assert.Equal((aim.origin, 0f), (CameraRigController.ModifyAimRayIfApplicable(aim, p.Body.gameObject, out var extra).origin, extra));
        Assert.Equal((new Vector3(0, 1, 0), 10f), (CameraRigController.ModifyAimRayIfApplicable(aim, a.Body.gameObject, out extra).origin, extra));
    }

    [Fact]
    public void StarBitsCopyTheSaleStarMeshesWithGrayTexturesAndTheirOwnColours()
    {
        Run();
        Commando(new Vector3(0, 1, 0));
        var p = Pointer(view: false);
        Kill(Host.SpawnMonster(new Vector3(0, 1, 10)));
        Drive(Actor(p), new Vector3(0, 40, 0), 1, secondary: true);
        Host.Frame();
        // Every bit has one mesh renderer, and they all share one white, dithered material with a
        // grayscale texture, so each bit's colour must come from its own property block.
        var renderers = StarBit.All.Select(b => b.GetComponentsInChildren<MeshRenderer>(true).Single()).ToList();
        var material = renderers[0].sharedMaterials.Single();
        Assert.All(renderers, r => Assert.Same(material, r.sharedMaterials.Single()));
        Assert.Equal((Color.white, true), (material.values["_Color"], material.keywords.Contains("DITHER")));
        Assert.All(((Texture2D)material.GetTexture("_MainTex")).GetPixels(), c => Assert.True(c.r == c.g && c.g == c.b));
        Assert.Equal(.5f, renderers[0].transform.parent.localScale.x);
        Assert.All(StarBit.All, b => Assert.Empty(b.GetComponentsInChildren<Collider>(true)));
        var colours = renderers.Select(r => { var block = new MaterialPropertyBlock(); r.GetPropertyBlock(block); return (Color)block.values["_Color"]; }).ToList();
        // Each bit's block colour matches its light, and the fourth bit is gray.
        Assert.Equal(colours, StarBit.All.Select(b => b.gameObject.GetComponentInChildren<Light>(true).color));
        Assert.Equal(new Color(.6f, .6f, .6f), colours[3]);
    }

    [Fact]
    public void ThePointerCameraFadesNearBitsAndEveryCameraKeepsTheNearest32Lights()
    {
        var (_, _, camera) = Setup();
        Input.mousePosition = new Vector3(-10, -10, 0);
        Host.Frame(3);
        Plugin.BitsPerKill = 20;
        for (int i = 0; i < 3; i++) Kill(Host.SpawnMonster(new Vector3(0, 1, 10)));
        Host.Frame();
        // Half a unit in front of the camera, matching Rules.BitOpacity(.5) = 0, the first bit
        // should be fully faded, but for the pointer's camera only.
        StarBit.All[0].transform.position = camera.position + camera.forward * .5f;
        var seen = new List<(bool pointer, float[] fades, int lights)>();
        var plain = new GameObject("Other camera").AddComponent<Camera>();
        Camera.onPreCull += c => seen.Add((c != plain, StarBit.All.Select(b =>
        {
            var block = new MaterialPropertyBlock();
            b.gameObject.GetComponentInChildren<MeshRenderer>(true).GetPropertyBlock(block);
            return (float)block.values["_Fade"];
        }).ToArray(), StarBit.All.Count(b => b.gameObject.GetComponentInChildren<Light>(true).enabled)));
        Host.Frame();
        var (pointer, other) = (seen.Single(s => s.pointer), seen.Single(s => !s.pointer));
        // The pointer's camera fades only the near bit and lights 31 bits, the plain camera fades
        // none and lights 32, and after rendering all 60 lights are on again.
        Assert.Equal((0f, 1f, 31), (pointer.fades[0], pointer.fades.Skip(1).Min(), pointer.lights));
        Assert.Equal((1f, 32), (other.fades.Min(), other.lights));
        Assert.Equal(60, StarBit.All.Count(b => b.gameObject.GetComponentInChildren<Light>(true).enabled));
    }

    [Fact]
    public void ThePointerCameraDrawsTheTerrainFadedAroundTheWatchedPlayerOnly()
    {
        var (_, _, camera) = Setup();
        var ground = Object.FindObjectsOfType<MeshRenderer>().Single(r => r.gameObject.layer == LayerIndex.world.intVal);
        var plain = new GameObject("Other camera").AddComponent<Camera>();
        var seen = new List<(Camera camera, UnityEngine.Rendering.CommandBuffer[] buffers, bool hidden)>();
        Camera.onPreCull += c => seen.Add((c, c.buffers.Select(b => b.Item2).ToArray(), ground.forceRenderingOff));
        Host.Frame();
        var (mine, other) = (seen.Single(s => s.camera != plain), seen.Single(s => s.camera == plain));
        // For the pointer's camera the ground's own renderer is off and a single command buffer
        // draws it in scissored pieces; the plain camera gets no buffers.
        Assert.True(mine.hidden);
        Assert.Empty(other.buffers);
        var draws = mine.buffers.Single().draws;
        // The one draw with a different material is the faded window: _Fade .35, a square scissor,
        // and the screen centre inside it.
        var faded = draws.Single(d => d.material != ground.sharedMaterials[0]);
        Assert.Equal(.35f, faded.material.values["_Fade"]);
        Assert.True(faded.scissor.Value.Contains(new Vector2(960, 540)));
        Assert.Equal(faded.scissor.Value.width, faded.scissor.Value.height, 0);
        // The scissor pieces tile the 1920 by 1080 screen, like the regions
        // TerrainRegions.Partition returns, with a little slack for rounding.
        Assert.InRange(draws.Sum(d => d.scissor.Value.width * d.scissor.Value.height), 1920 * 1080 - 10, 1920 * 1080 + 10);
        Assert.Equal((false, 0), (ground.forceRenderingOff, camera.GetComponent<Camera>().buffers.Count));
    }

    [Fact]
    public void UnloadingRemovesEveryHookAndGivesEverythingBack()
    {
        var (a, p, _) = Setup();
        Kill(Host.SpawnMonster(new Vector3(0, 1, 10)));
        Host.Frame();
        var material = StarBit.All[0].gameObject.GetComponentInChildren<MeshRenderer>(true).sharedMaterials[0];
        Object.Destroy(Host.Plugin.gameObject);
        Assert.Equal((true, CursorLockMode.Locked, false), (p.Rig.hud.healthBar.gameObject.activeSelf, Cursor.lockState, p.Events.isCursorVisible));
        // The check !material uses Unity's destroyed-object test, so the bit material is gone
        // along with both camera hooks and the PointerGUI.
        Assert.True(Camera.onPreCull == null && Camera.onPostRender == null && !material && Object.FindObjectsOfType<PointerGUI>().Length == 0);
        Host.Frame();
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        CameraRigController.ModifyAimRayIfApplicable(new Ray(new Vector3(0, 1, -10), new Vector3(0, 0, 1)), p.Body.gameObject, out var extra);
        Assert.Equal(10, extra);
        // Pickups, the living-player count, bits on kill and damage to the pointer's body all go
        // back to the game's own handling.
        var pickup = Host.Interactable<GenericPickupController>(Vector3.zero);
        pickup.AttemptGrant(p.Body);
        Assert.Equal(p.Body, pickup.grantedTo);
        Assert.Equal(2, HoldoutZoneController.CountLivingPlayers(TeamIndex.Player));
        int bits = StarBit.All.Count;
        Kill(Host.SpawnMonster(new Vector3(0, 1, 10)));
        Assert.Equal(bits, StarBit.All.Count);
        p.Body.healthComponent.godMode = false;
        var hit = new DamageInfo { damage = 1 };
        p.Body.healthComponent.TakeDamage(hit);
        Assert.False(hit.rejected);
    }
}
