// Stand-ins for three small outside libraries: Rewired (a player's buttons and controllers), the kinematic
// character controller (motors and their registry) and PassivePlayers, the other plug-in: a small working
// replacement whose registered bodies are passive and die once their team has no living active player left.
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Rewired
{
    public class Player
    {
        internal readonly HashSet<int> buttons = new();
        public ControllerHelper controllers { get; } = new();
        public bool GetButton(int actionId) => buttons.Contains(actionId);
        public class ControllerHelper { public bool hasKeyboard { get; internal set; } = true; }
    }
}

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public void SetPosition(Vector3 position, bool bypassInterpolation) => transform.position = position;
        void OnEnable() => KinematicCharacterSystem.CharacterMotors.Add(this);
        void OnDisable() => KinematicCharacterSystem.CharacterMotors.Remove(this);
    }
    public static class KinematicCharacterSystem { public static List<KinematicCharacterMotor> CharacterMotors = new(); }
}

namespace PassivePlayers
{
    public static class PassivePlayerAPI
    {
        static readonly Dictionary<CharacterMaster, bool> cannotRevive = new();
        public static bool IsPassive(CharacterBody body) => body && body.GetComponent<PassivePlayer>();
        public static void SetCannotRevive(CharacterMaster master, bool value) => cannotRevive[master] = value;
        public static void RegisterBodyPrefab(GameObject bodyPrefab) => bodyPrefab.AddComponent<PassivePlayer>();
    }
    public class PassivePlayer : MonoBehaviour
    {
        public bool WipeInProgress { get; private set; }
        /// <summary>On the server: once no connected, living, non-passive player of its team is left, the body dies.</summary>
        void FixedUpdate()
        {
            var body = GetComponent<CharacterBody>();
            if (!NetworkServer.active || WipeInProgress || !body.healthComponent.alive) return;
            if (PlayerCharacterMasterController.instances.Any(p => p.isConnected && p.master.GetBody() is CharacterBody b && b && b.healthComponent.alive
                && !PassivePlayerAPI.IsPassive(b) && b.teamComponent.teamIndex == body.teamComponent.teamIndex)) return;
            WipeInProgress = true;
            body.healthComponent.godMode = false;
            body.healthComponent.TakeDamage(new DamageInfo { damage = body.healthComponent.fullHealth * 10 });
        }
    }
}
