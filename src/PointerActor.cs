/*
 * Keeps a hidden, collider-less body parked on a living teammate and turns its owner's pointer
 * input into server-side actions. The owning client calls Send, which passes each intent through
 * PointerNetwork to Accept on the server. Accept validates the intent and stores the ray and
 * button state. Server FixedUpdate acts on that stored state only while it is fresh, and
 * replicates the watched body's id and position through dirty bit 1. Clients resolve the id in
 * Update and apply the position in FixedUpdate.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace StarPointer {
/// <summary>One replicated invulnerable puppet, owned by its passive player.</summary>
public sealed class PointerActor : NetworkBehaviour {

  internal CharacterBody Body, Watched;
  /// <summary>
  /// Reads a PassivePlayer component that must sit on the same object.
  /// </summary>
  internal bool TeamWiped { get { return GetComponent<PassivePlayers.PassivePlayer>().WipeInProgress; } }
  CharacterMotor motor;
  KinematicCharacterController.KinematicCharacterMotor kcc;
  /// <summary>
  /// inputAt is the client's unscaled-time send gate. acceptedAt is the fixed time of the last
  /// accepted intent, and interactAt is the interaction cooldown.
  /// </summary>
  float inputAt, acceptedAt, interactAt;
  /// <summary>
  /// receivedSequence only means something once receivedAny is true.
  /// </summary>
  uint sentSequence, receivedSequence;
  bool receivedAny, holding, shooting, inputEnabled;
  CharacterBody healingAlly;
  Ray ray;
  NetworkInstanceId watchedId; Vector3 synchronizedPosition;
  float cycleAt;
  readonly BurstFire burst = new BurstFire();
  readonly ShakeGesture shake = new ShakeGesture();

  void Awake() {
    Body = GetComponent<CharacterBody>(); motor = GetComponent<CharacterMotor>();
    kcc = GetComponent<KinematicCharacterController.KinematicCharacterMotor>(); }

  /// <summary>
  /// Disables movement, physics simulation, rendering, colliders and hurtboxes so the body acts
  /// only as a marker. On the server it also enables god mode and picks the first teammate to
  /// watch.
  /// </summary>
  void Start() {
    if (motor) { motor.velocity = Vector3.zero; motor.enabled = false; }
    if (kcc) { kcc.enabled = false; KinematicCharacterController.KinematicCharacterSystem.CharacterMotors.Remove(kcc); }
    var networkTransform = GetComponent<RoR2.Networking.CharacterNetworkTransform>(); if (networkTransform) networkTransform.enabled = false;
    var interaction = GetComponent<InteractionDriver>(); if (interaction) interaction.enabled = false;
    foreach (var component in GetComponentsInChildren<Renderer>(true)) component.forceRenderingOff = true;
    foreach (var component in GetComponentsInChildren<Collider>(true)) component.enabled = false;
    foreach (var component in GetComponentsInChildren<HurtBox>(true)) component.enabled = false;
    if (Body.teamComponent) Body.teamComponent.enabled = false;
    if (NetworkServer.active) {
      Body.healthComponent.godMode = true;
      if (Body.master) PassivePlayers.PassivePlayerAPI.SetCannotRevive(Body.master, false);
      SelectNext(); }
    synchronizedPosition = transform.position; }

  /// <summary>
  /// Accepts only another living, non-passive, player-controlled body on the same team whose
  /// controller is connected.
  /// </summary>
  internal bool ValidPlayer(CharacterBody body) {
    if (body == null || body == Body || !body.master || !body.isPlayerControlled ||
        PassivePlayers.PassivePlayerAPI.IsPassive(body) || !body.healthComponent || !body.healthComponent.alive ||
        body.teamComponent.teamIndex != Body.teamComponent.teamIndex) return false;
    var controller = body.master.GetComponent<PlayerCharacterMasterController>();
    return controller && controller.isConnected; }

  /// <summary>
  /// Round-robin over valid players. With valid A, B and C, watching B selects C, and watching C
  /// falls through to A. When Watched is null or absent from the list, the first valid body is
  /// chosen. With none valid, it selects null.
  /// </summary>
  internal void SelectNext() {
    CharacterBody first = null; bool found = Watched == null, selected = false;
    foreach (var controller in PlayerCharacterMasterController.instances) {
      var body = controller.master ? controller.master.GetBody() : null; if (!ValidPlayer(body)) continue;
      if (first == null) first = body;
      if (found) { SetWatched(body); selected = true; break; }
      if (body == Watched) found = true; }
    if (!selected) SetWatched(first); }

  /// <summary>
  /// Changing target clears held, shooting, healing and gesture state and steps the burst idle, so
  /// input aimed at the old target never carries over.
  /// </summary>
  void SetWatched(CharacterBody body) {
    if (body != Watched) {
      acceptedAt = float.NegativeInfinity; holding = shooting = inputEnabled = false; healingAlly = null; shake.Reset();
      burst.Step(Time.fixedTime, false, false, false, Plugin.ShotInterval); }
    Watched = body; watchedId = body ? body.netId : NetworkInstanceId.Invalid;
    if (NetworkServer.active) SetDirtyBit(1u); }

  /// <summary>
  /// Clients look up the replicated id again each frame until the object is spawned, or whenever
  /// the id changes.
  /// </summary>
  void Update() {
    if (!NetworkServer.active) {
      if (Watched == null || Watched.netId != watchedId) {
        var source = Util.FindNetworkObject(watchedId);
        Watched = source ? source.GetComponent<CharacterBody>() : null; } } }

  void FixedUpdate() {
    if (!Body || !Body.healthComponent || !Body.healthComponent.alive) return;
    if (NetworkServer.active) {
      if (!ValidPlayer(Watched)) SelectNext();
      if (!TeamWiped) Body.healthComponent.godMode = true;
      if (Watched) { synchronizedPosition = Watched.corePosition; SetDirtyBit(1u); }
      // Input counts only while enabled and at most 0.25 s old. Otherwise the else branch releases
      // every held action.
      if (inputEnabled && Time.fixedTime - acceptedAt <= 0.25f && ValidPlayer(Watched)) {
        StarBit.Collect(this, ray);
        if (holding) PointerActions.Root(this, ray);
        // The interval shrinks with attack speed clamped to 0.1–10. At attack speed 2 it is half
        // of ShotInterval, and a speed of 20 acts as 10.
        var kind = burst.Step(Time.fixedTime, shooting, true, Body.master && Body.master.money != 0u, Plugin.ShotInterval / Mathf.Clamp(Watched.attackSpeed, .1f, 10f));
        if (kind != ShotKind.None) {
          if (kind == ShotKind.PaidFirst) Body.master.money -= 1u;
          StarBit.Fire(this, ray, kind == ShotKind.Gray); }
        // Healing needs the same ally to still qualify, an active shake gesture and no world
        // geometry between the ray origin and the ally. Scaling by fixedDeltaTime makes the amount
        // per second independent of the tick rate.
        if (inputEnabled && healingAlly && healingAlly.healthComponent.alive &&
            healingAlly.teamComponent.teamIndex == Body.teamComponent.teamIndex &&
            !PassivePlayers.PassivePlayerAPI.IsPassive(healingAlly) &&
            shake.Healing(Time.fixedTime) && !Physics.Linecast(ray.origin, healingAlly.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
          if (healingAlly.healthComponent.Heal(healingAlly.healthComponent.fullHealth * Rules.HealFractionPerSecond * Time.fixedDeltaTime, default, true) > 0f)
            HealingFeedback.Show(healingAlly);
      } else { holding = false; shooting = false; shake.Reset(); healingAlly = null; burst.Step(Time.fixedTime, false, false, false, Plugin.ShotInterval); }
    }
    // Runs on server and clients alike, snapping the puppet to the synchronized position.
    if (kcc) kcc.SetPosition(synchronizedPosition, true); else transform.position = synchronizedPosition; }

  /// <summary>
  /// Only the authority sends. Plain moves are limited to one per 0.05 s of unscaled time, while
  /// clicks and cycles always go through. WatchedId lets the server drop intents aimed at a
  /// previous target.
  /// </summary>
  internal void Send(Ray cursor, Vector2 screenCursor, bool primary, bool secondary, bool click, bool cycle, bool enabled = true) {
    if (!hasAuthority || (Time.unscaledTime < inputAt && !click && !cycle)) return;
    inputAt = Time.unscaledTime + .05f;
    PointerNetwork.Send(new PointerIntent{
      BodyId = netId, Sequence = ++sentSequence, Origin = cursor.origin, Direction = cursor.direction,
      Primary = primary, Secondary = secondary, Click = click, Cycle = cycle, Cursor = screenCursor,
      Enabled = enabled, WatchedId = Watched ? Watched.netId : NetworkInstanceId.Invalid
    }); }

  internal void Accept(PointerIntent input) {
    if (!NetworkServer.active || !Body || !Body.healthComponent.alive || TeamWiped) return;
    // The first intent is always taken. After that, anything Rules.Newer does not rank above the
    // last accepted sequence is dropped.
    if (receivedAny && !Rules.Newer(receivedSequence, input.Sequence)) return;
    receivedSequence = input.Sequence; receivedAny = true;
    // Selection changes at most every 0.25 s, yet every cycle intent still clears state and stops
    // here.
    if (input.Cycle && Time.fixedTime >= cycleAt) { cycleAt = Time.fixedTime + .25f; SelectNext(); }
    if (input.Cycle) {
      holding = shooting = false; shake.Reset(); healingAlly = null;
      burst.Step(Time.fixedTime, false, false, false, Plugin.ShotInterval);
      return; }
    if (Watched && input.WatchedId != Watched.netId) return;
    if (!ValidPlayer(Watched) || !Finite(input.Origin) || !Finite(input.Direction) ||
        !Rules.Finite(input.Cursor.x) || !Rules.Finite(input.Cursor.y) ||
        input.Cursor.x < 0f || input.Cursor.x > 8f || input.Cursor.y < 0f || input.Cursor.y > 1f) return;
    // The direction must be near unit length, and the origin within 50 units of the watched core,
    // since 2500 is 50 squared.
    var length = input.Direction.magnitude; if (length < .9f || length > 1.1f ||
      (input.Origin - Watched.corePosition).sqrMagnitude > 2500f) return;
    ray = new Ray(input.Origin, input.Direction.normalized);
    // A disabled intent still refreshes acceptedAt but releases every action.
    acceptedAt = Time.fixedTime; holding = input.Enabled && input.Primary; shooting = input.Enabled && input.Secondary; inputEnabled = input.Enabled;
    if (!input.Enabled) { shake.Reset(); healingAlly = null; burst.Step(Time.fixedTime, false, false, false, Plugin.ShotInterval); }
    else {
      var target = PointerActions.HealingAlly(this, ray, healingAlly);
      // Resetting on a new ally stops gesture progress from carrying over between allies.
      if (target && target != healingAlly) { healingAlly = target; shake.Reset(); }
      shake.Sample(Time.fixedTime, input.Cursor.x, input.Cursor.y, target); }
    // Interaction needs a click together with primary and has a 0.35 s cooldown.
    if (input.Enabled && input.Click && input.Primary && Time.fixedTime >= interactAt) { interactAt = Time.fixedTime + .35f; PointerActions.Interact(this, ray); } }

  static bool Finite(Vector3 v) { return Rules.Finite(v.x) && Rules.Finite(v.y) && Rules.Finite(v.z); }

  /// <summary>
  /// Sends transform.position, which server FixedUpdate has just set to synchronizedPosition, and
  /// always reports a change.
  /// </summary>
  public override bool OnSerialize(NetworkWriter writer, bool initialState) {
    writer.Write(watchedId); writer.Write(transform.position); return true; }

  public override void OnDeserialize(NetworkReader reader, bool initialState) {
    watchedId = reader.ReadNetworkId(); synchronizedPosition = reader.ReadVector3(); }

}
}
