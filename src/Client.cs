/*
 * Gives a local keyboard player whose living body carries a PointerActor an orbit or follow camera
 * around that actor's Watched body, plus a spinning drawn cursor that aims, clicks and pings.
 * SetCameraState is the hub: once per frame it reads input, eases orbit speed and zoom, builds the
 * pose with Calculate, casts a ray from the cursor through that pose and hands it to the actor.
 * All state is static and shared with the cursor, ping and GUI hooks. Release clears it when the
 * actor is gone or dead. Install must run first, and Uninstall removes every hook before restoring
 * the cursor and health bar.
 */
using System;
using MonoMod.RuntimeDetour;
using Rewired;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace StarPointer;

internal static class PointerView
{
    static PointerActor local;
    static Hook visibilityHook;
    static CharacterBody lastWatched;
    static CameraRigController activeRig;
    static float yaw;
    static float pitch;
    static Vector3 viewOffset = new Vector3(0, 0, -12);
    static float viewFov = 60;
    static float zoomGoal = 12;
    static float yawVelocity;
    static float pitchVelocity;
    static bool cameraBound;
    static bool boundPoseReady;
    static int inputFrame = -1;
    static int blendFrame = -1;
    static bool haveMouse;
    static CameraState boundPose;
    static Vector2 previousMouse;
    static float pointerAngle;
    static float spinVelocity;
    static readonly ViewGUI gui = new();
    static Ray cursorRay;
    static bool haveCursorRay;
    static int lastPingFrame = -1;
    static bool waitingForPose;
    static bool primaryHeld;
    static bool utilityHeld;
    static bool specialHeld;
    static bool cursorOwned;
    static bool oldVisible;
    static CursorLockMode oldLock;
    static GameObject hiddenHealth;
    static bool oldHealthActive;

    internal static void Install()
    {
        // The getter is replaced by CursorVisible, which only widens the game's answer; the hook
        // is kept so Uninstall can dispose it.
        visibilityHook = new Hook(typeof(MPEventSystem).GetProperty(nameof(MPEventSystem.isCursorVisible)).GetGetMethod(false), CursorVisible);
        On.RoR2.CameraRigController.SetCameraState += SetCameraState;
        On.RoR2.UI.MPEventSystem.LateUpdate += CursorUpdate;
        On.RoR2.PingerController.AttemptPing += Ping;
        On.RoR2.CameraRigController.ModifyAimRayIfApplicable += PreserveCursorRay;
        // The object survives scene loads so PointerGUI keeps calling Draw every OnGUI pass.
        gui.Object = new GameObject("StarPointer UI");
        UnityEngine.Object.DontDestroyOnLoad(gui.Object);
        gui.Object.AddComponent<PointerGUI>();
    }

    internal static bool IsPointerCamera(Camera camera) => activeRig && activeRig.sceneCam == camera && local && local.Body.healthComponent.alive;
    internal static Vector3 Subject => local && local.Watched ? local.Watched.corePosition : Vector3.zero;
    internal static CharacterBody WatchedBody => local ? local.Watched : null;

    /// <summary>
    /// Returns null for viewers without a keyboard controller or a cached body, so those players
    /// keep the normal camera.
    /// </summary>
    static PointerActor For(CameraRigController rig)
    {
        var user = rig.localUserViewer;
        if (user == null || user.inputPlayer == null || !user.inputPlayer.controllers.hasKeyboard || !user.cachedBody) return null;
        return user.cachedBody.GetComponent<PointerActor>();
    }

    /// <summary>
    /// True while the window is unfocused, the game is paused or time is stopped, a menu holds the
    /// cursor open, or a text field has focus; every input read below is zeroed then.
    /// </summary>
    static bool Blocked(CameraRigController rig)
    {
        var user = rig.localUserViewer;
        if (!Application.isFocused || user == null || user.pauseScreenController || Time.timeScale == 0) return true;
        var events = MPEventSystem.FindByPlayer(user.inputPlayer);
        if (events && events.cursorOpenerCount > 0) return true;
        var selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
        return selected != null && selected && (selected.GetComponent<InputField>() || selected.GetComponent<TMP_InputField>());
    }

    static void SetCameraState(On.RoR2.CameraRigController.orig_SetCameraState orig, CameraRigController rig, CameraState state)
    {
        var actor = For(rig);
        // Checks both a C# null and a destroyed Unity object; state is released only if this rig
        // was the one in use, and the untouched state is published to CameraRelay.
        if (actor == null || !actor || !actor.Body.healthComponent.alive)
        {
            if (activeRig == rig) Release();
            orig(rig, state);
            CameraRelay.Publish(rig, state);
            return;
        }
        local = actor;
        activeRig = rig;
        HideHealth(rig);
        // With nothing watched the health bar stays hidden but the game's own pose is used.
        if (!actor.Watched)
        {
            orig(rig, state);
            return;
        }
        var watched = actor.Watched;
        // A new watched body restarts the follow blend and re-seeds the orbit.
        if (lastWatched != watched)
        {
            lastWatched = watched;
            boundPoseReady = false;
            Align(watched);
        }
        // Align fell back to the aim direction because no relayed pose existed; the first relayed
        // pose replaces that guess unless the wheel has since been used.
        if (waitingForPose && CameraRelay.Get(watched, out _)) Align(watched);
        var blocked = Blocked(rig);
        // The hook can run several times in a frame; input, smoothing and Send happen once, later
        // calls only rebuild the pose.
        if (inputFrame != Time.frameCount)
        {
            inputFrame = Time.frameCount;
            var input = rig.localUserViewer.inputPlayer;
            var primary = !blocked && input.GetButton(7);
            var secondary = !blocked && input.GetButton(8);
            var utility = !blocked && input.GetButton(9);
            var special = !blocked && input.GetButton(10);
            // Rising edge only: utility must be released and pressed again to toggle follow mode
            // back.
            if (utility && !utilityHeld)
            {
                cameraBound = !cameraBound;
                boundPoseReady = false;
                Align(watched);
            }
            // Capped at 0.1 s so a hitch cannot fling the camera, and unscaled so slow motion does
            // not slow orbiting.
            var delta = Mathf.Min(.1f, Time.unscaledDeltaTime);
            // A minus D gives 1, -1 or 0; it is 0 while blocked or following, so speed eases to
            // rest.
            var yawDirection = blocked || cameraBound ? 0 : (Input.GetKey(KeyCode.A) ? 1 : 0) - (Input.GetKey(KeyCode.D) ? 1 : 0);
            var pitchDirection = blocked || cameraBound ? 0 : (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0);
            // With a 0.18 s constant and a 16 ms frame, 1 - exp(-0.016 / 0.18) ≈ 0.085 of the gap
            // to target speed is closed.
            yawVelocity = Rules.Approach(yawVelocity, yawDirection * Plugin.OrbitSpeed, delta, .18f);
            pitchVelocity = Rules.Approach(pitchVelocity, pitchDirection * Plugin.OrbitSpeed, delta, .18f);
            if (!blocked && !cameraBound)
            {
                yaw += yawVelocity * delta;
                pitch = Mathf.Clamp(pitch + pitchVelocity * delta, -80, 80);
                // Speed is dropped at the limit so it does not keep building against the clamp.
                if (pitch is <= -80 or >= 80) pitchVelocity = 0;
                var wheel = Input.mouseScrollDelta.y;
                if (wheel != 0)
                {
                    zoomGoal = Rules.ZoomDistance(zoomGoal, wheel);
                    waitingForPose = false;
                }
                var offsetDistance = viewOffset.magnitude;
                // Only the length of the offset eases toward zoomGoal; e.g. length 12, goal 6,
                // delta 0.016, constant 0.12 closes 1 - exp(-0.133) ≈ 0.125 of the gap, giving
                // 11.25. A near-zero offset falls back to pointing backward instead of dividing by
                // zero.
                viewOffset = (offsetDistance > .001f ? viewOffset / offsetDistance : Vector3.back) * Rules.Approach(offsetDistance, zoomGoal, delta, .12f);
            }
            var position = (Vector2)Input.mousePosition;
            // The first frame after a reset has no previous position, so it yields no movement.
            var mouseMove = haveMouse && !blocked ? position - previousMouse : Vector2.zero;
            previousMouse = position;
            haveMouse = true;
            // Pixels per second scaled by 0.02; y is negated so its direction is flipped before it
            // reaches PointerSpin.
            if (delta > 0) spinVelocity = Rules.PointerSpin(spinVelocity, mouseMove.x / delta * .02f, -mouseMove.y / delta * .02f, delta);
            pointerAngle = Mathf.Repeat(pointerAngle + spinVelocity * delta, 360);
            // The pose must be final before the ray below is cast through it.
            Calculate(watched, ref state);
            var viewer = rig.sceneCam;
            var oldPosition = viewer.transform.position;
            var oldRotation = viewer.transform.rotation;
            var oldFov = viewer.fieldOfView;
            // The camera is moved to the new pose only long enough to cast the ray, then put back,
            // since orig applies the state itself.
            viewer.fieldOfView = state.fov;
            viewer.transform.SetPositionAndRotation(state.position, state.rotation);
            var ray = viewer.ScreenPointToRay(Input.mousePosition);
            cursorRay = ray;
            haveCursorRay = true;
            viewer.transform.SetPositionAndRotation(oldPosition, oldRotation);
            viewer.fieldOfView = oldFov;
            var cursor = Input.mousePosition;
            var view = viewer.pixelRect;
            // Both axes divide by height, so x runs up to the aspect ratio; a 1920x1080 view with
            // the cursor at its centre gives (0.889, 0.5).
            var viewport = new Vector2((cursor.x - view.x) / view.height, (cursor.y - view.y) / view.height);
            // Outside the view the actor gets a zeroed message with every flag false.
            if (view.Contains(cursor)) actor.Send(ray, viewport, primary, secondary, primary && !primaryHeld, special && !specialHeld, !blocked);
            else actor.Send(ray, Vector2.zero, false, false, false, false, false);
            // Middle mouse pings; the Ping hook still enforces one ping per frame.
            if (!blocked && view.Contains(cursor) && Input.GetMouseButtonDown(2) && actor.Body.master)
            {
                var pinger = actor.Body.master.GetComponent<PingerController>();
                if (pinger) pinger.AttemptPing(ray, actor.Body.gameObject);
            }
            // Kept for rising-edge detection on the next frame.
            primaryHeld = primary;
            utilityHeld = utility;
            specialHeld = special;
        }
        else Calculate(watched, ref state);
        orig(rig, state);
    }

    /// <summary>
    /// The bar's original active state is stored only the first time that bar is seen; any bar
    /// hidden earlier is restored first.
    /// </summary>
    static void HideHealth(CameraRigController rig)
    {
        if (!rig.hud || !rig.hud.healthBar) return;
        var bar = rig.hud.healthBar.gameObject;
        if (hiddenHealth != bar)
        {
            RestoreHealth();
            hiddenHealth = bar;
            oldHealthActive = bar.activeSelf;
        }
        bar.SetActive(false);
    }

    /// <summary>
    /// Only acts while the cursor is owned, releasing once the actor, rig or run is gone or the
    /// body is dead.
    /// </summary>
    internal static void Tick()
    {
        if (!cursorOwned) return;
        if (!local || !activeRig || !RoR2.Run.instance || !local.Body.healthComponent.alive) Release();
    }

    static void Calculate(CharacterBody watched, ref CameraState state)
    {
        // In follow mode the pose is eased toward the relayed one with a frame-rate-independent
        // rate of 18 per second, once per frame; further calls in the same frame reuse the pose.
        if (cameraBound && CameraRelay.Get(watched, out var exactPose))
        {
            if (!boundPoseReady)
            {
                boundPose = exactPose;
                boundPoseReady = true;
            }
            // At 60 fps, 1 - exp(-18 / 60) ≈ 0.26 of the gap is closed each frame.
            var blend = blendFrame == Time.frameCount ? 0 : 1 - Mathf.Exp(-18 * Time.unscaledDeltaTime);
            blendFrame = Time.frameCount;
            boundPose.position = Vector3.Lerp(boundPose.position, exactPose.position, blend);
            boundPose.rotation = Quaternion.Slerp(boundPose.rotation, exactPose.rotation, blend);
            boundPose.fov = Mathf.Lerp(boundPose.fov, exactPose.fov, blend);
            state = boundPose;
            return;
        }
        // Orbit mode: pitch 0, yaw 0 and offset (0, 0, -12) put the camera 12 units behind the
        // body along -z, facing +z.
        state.rotation = Quaternion.Euler(pitch, yaw, 0);
        state.position = watched.corePosition + state.rotation * viewOffset;
        state.fov = viewFov;
    }

    /// <summary>
    /// With a relayed pose, yaw, pitch and a local offset are taken from it so Calculate rebuilds
    /// that pose; otherwise it uses Plugin.CameraDistance behind the aim direction and sets
    /// waitingForPose.
    /// </summary>
    static void Align(CharacterBody watched)
    {
        yawVelocity = pitchVelocity = 0;
        if (CameraRelay.Get(watched, out var remote))
        {
            var direction = remote.rotation.eulerAngles;
            yaw = direction.y;
            // DeltaAngle turns 0..360 into -180..180; a pitch of 350 becomes -10 rather than being
            // clamped to 80.
            pitch = Mathf.Clamp(Mathf.DeltaAngle(0, direction.x), -80, 80);
            viewOffset = Quaternion.Inverse(Quaternion.Euler(pitch, yaw, 0)) * (remote.position - watched.corePosition);
            viewFov = remote.fov;
            zoomGoal = viewOffset.magnitude;
            waitingForPose = false;
            return;
        }
        waitingForPose = true;
        viewOffset = new Vector3(0, 0, -Plugin.CameraDistance);
        zoomGoal = Plugin.CameraDistance;
        viewFov = 60;
        var aim = watched.inputBank ? watched.inputBank.aimDirection : watched.transform.forward;
        // A near-zero aim would give LookRotation no direction, so the body's forward is used.
        if (aim.sqrMagnitude < .1f) aim = watched.transform.forward;
        var angles = Quaternion.LookRotation(aim).eulerAngles;
        yaw = angles.y;
        pitch = Mathf.Clamp(Mathf.DeltaAngle(0, angles.x), -80, 80);
    }

    /// <summary>
    /// Also reports the cursor visible for the rig's user, or the combined event system, while the
    /// pointer is active and not blocked.
    /// </summary>
    static bool CursorVisible(Func<MPEventSystem, bool> orig, MPEventSystem events)
        => orig(events) || (activeRig && local && local.Body.healthComponent.alive && !Blocked(activeRig)
            && (events.localUser == activeRig.localUserViewer || events.isCombinedEventSystem));

    /// <summary>
    /// Runs after the game's own update so its cursor settings are overridden; the prior lock and
    /// visibility are saved once for RestoreCursor, and the OS cursor is hidden because Draw paints
    /// it.
    /// </summary>
    static void CursorUpdate(On.RoR2.UI.MPEventSystem.orig_LateUpdate orig, MPEventSystem events)
    {
        orig(events);
        if (!activeRig || !local || !local.Body.healthComponent.alive || events.localUser != activeRig.localUserViewer) return;
        if (Blocked(activeRig))
        {
            RestoreCursor();
            return;
        }
        if (!cursorOwned)
        {
            oldLock = Cursor.lockState;
            oldVisible = Cursor.visible;
            cursorOwned = true;
        }
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = false;
    }

    /// <summary>
    /// GUI space has y downward, so the cursor's y is flipped; the matrix is restored in finally so
    /// the rotation cannot leak into other OnGUI drawing.
    /// </summary>
    internal static void Draw()
    {
        if (!local || !activeRig || !local.Body.healthComponent.alive || Blocked(activeRig)) return;
        var view = activeRig.sceneCam.pixelRect;
        var cursor = Input.mousePosition;
        if (!view.Contains(cursor)) return;
        var previousMatrix = GUI.matrix;
        var center = new Vector2(cursor.x, Screen.height - cursor.y);
        try
        {
            GUIUtility.RotateAroundPivot(pointerAngle, center);
            GUI.DrawTexture(new Rect(center.x - 16, center.y - 16, 32, 32), Assets.For(local.Body.skinIndex).texture);
        }
        finally
        {
            GUI.matrix = previousMatrix;
        }
    }

    /// <summary>
    /// Only the local master's pinger is changed: pings are dropped while blocked, before any
    /// cursor ray exists, or a second time in a frame, and the ray is this frame's cursor ray or a
    /// fresh one from the scene camera.
    /// </summary>
    static void Ping(On.RoR2.PingerController.orig_AttemptPing orig, PingerController pinger, Ray ray, GameObject body)
    {
        if (local && activeRig && local.Body.master && pinger.gameObject == local.Body.master.gameObject)
        {
            if (Blocked(activeRig) || !haveCursorRay || lastPingFrame == Time.frameCount) return;
            lastPingFrame = Time.frameCount;
            ray = inputFrame == Time.frameCount ? cursorRay : activeRig.sceneCam.ScreenPointToRay(Input.mousePosition);
            body = local.Body.gameObject;
        }
        orig(pinger, ray, body);
    }

    /// <summary>
    /// Bodies carrying a PointerActor keep their ray unchanged with no extra distance.
    /// </summary>
    static Ray PreserveCursorRay(On.RoR2.CameraRigController.orig_ModifyAimRayIfApplicable orig, Ray ray, GameObject body, out float extraDistance)
    {
        if (body && body.GetComponent<PointerActor>())
        {
            extraDistance = 0;
            return ray;
        }
        return orig(ray, body, out extraDistance);
    }

    static void RestoreCursor()
    {
        if (!cursorOwned) return;
        Cursor.lockState = oldLock;
        Cursor.visible = oldVisible;
        cursorOwned = false;
    }

    static void RestoreHealth()
    {
        if (hiddenHealth) hiddenHealth.SetActive(oldHealthActive);
        hiddenHealth = null;
    }

    /// <summary>
    /// Orbit angles and zoom are left as they are; clearing lastWatched makes the next active frame
    /// re-seed them through Align.
    /// </summary>
    static void Release()
    {
        RestoreCursor();
        RestoreHealth();
        local = null;
        activeRig = null;
        lastWatched = null;
        haveCursorRay = haveMouse = boundPoseReady = cameraBound = false;
        spinVelocity = pitchVelocity = yawVelocity = 0;
        specialHeld = utilityHeld = primaryHeld = false;
    }

    /// <summary>
    /// Hooks come off before Release so no callback can recapture state afterward.
    /// </summary>
    internal static void Uninstall()
    {
        On.RoR2.CameraRigController.SetCameraState -= SetCameraState;
        On.RoR2.UI.MPEventSystem.LateUpdate -= CursorUpdate;
        On.RoR2.PingerController.AttemptPing -= Ping;
        On.RoR2.CameraRigController.ModifyAimRayIfApplicable -= PreserveCursorRay;
        visibilityHook?.Dispose();
        visibilityHook = null;
        Release();
        if (gui.Object) UnityEngine.Object.Destroy(gui.Object);
    }

    sealed class ViewGUI { internal GameObject Object; }
}

/// <summary>
/// Forwards OnGUI to Draw and shows the OS cursor again when the window loses focus.
/// </summary>
public sealed class PointerGUI : MonoBehaviour
{
    void OnGUI() => PointerView.Draw();

    void OnApplicationFocus(bool focus)
    {
        if (!focus) Cursor.visible = true;
    }
}
