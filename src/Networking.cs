/*
 * Carries pointer input from the owning client to the server and hands it to the matching
 * PointerActor. PointerIntent is the wire format for one input sample. PointerNetwork.Send calls
 * PointerActor.Accept directly when this process is the server, and otherwise sends the intent
 * over the client connection. Receive on the server resolves the actor and checks that the sending
 * connection owns it before calling Accept. Tick has to keep running so the server handler is
 * registered again after the server stops and restarts.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace StarPointer {
public sealed class PointerIntent : MessageBase {
  public NetworkInstanceId BodyId, WatchedId;
  public uint Sequence;
  public Vector3 Origin, Direction;
  public Vector2 Cursor;
  public bool Primary, Secondary, Click, Cycle, Enabled;
  /// <summary>
  /// Fields are written in this exact order, with Cursor after Cycle rather than in declaration
  /// order, so Deserialize must change together with it.
  /// </summary>
  public override void Serialize(NetworkWriter w) {
    w.Write(BodyId); w.Write(WatchedId); w.Write(Sequence); w.Write(Origin); w.Write(Direction);
    w.Write(Primary); w.Write(Secondary); w.Write(Click); w.Write(Cycle); w.Write(Cursor); w.Write(Enabled); }
  public override void Deserialize(NetworkReader r) {
    BodyId = r.ReadNetworkId(); WatchedId = r.ReadNetworkId(); Sequence = r.ReadUInt32();
    Origin = r.ReadVector3(); Direction = r.ReadVector3(); Primary = r.ReadBoolean();
    Secondary = r.ReadBoolean(); Click = r.ReadBoolean(); Cycle = r.ReadBoolean(); Cursor = r.ReadVector2(); Enabled = r.ReadBoolean(); } }

static class PointerNetwork {
  const short IntentId = 0x71C0;

  static bool registered;

  internal static void Install() { Tick(); }

  /// <summary>
  /// Clearing the flag whenever no server is active lets the next active Tick register the handler
  /// again.
  /// </summary>
  internal static void Tick() {
    if (NetworkServer.active && !registered) {
      NetworkServer.RegisterHandler(IntentId, Receive); registered = true; }
    if (!NetworkServer.active) registered = false; }

  /// <summary>
  /// On a host the intent skips the network and the connection check. When the client is not
  /// connected, the intent is dropped without notice.
  /// </summary>
  internal static void Send(PointerIntent input) {
    Tick();
    if (NetworkServer.active) {
      var source = Util.FindNetworkObject(input.BodyId);
      if (source && source.GetComponent<PointerActor>() is PointerActor direct) direct.Accept(input);
      return; }
    var client = NetworkManager.singleton ? NetworkManager.singleton.client : null;
    if (client != null && client.isConnected) client.Send(IntentId, input); }

  static void Receive(NetworkMessage message) {
    var input = message.ReadMessage<PointerIntent>();
    var source = Util.FindNetworkObject(input.BodyId);
    var actor = source ? source.GetComponent<PointerActor>() : null;
    // Intents for unknown objects, or for actors without a master, are ignored.
    if (!actor || !actor.Body.master) return;
    var controller = actor.Body.master.GetComponent<PlayerCharacterMasterController>();
    // Dedicated servers bind a cursor to its client connection.
    if (actor.connectionToClient != message.conn &&
        (!controller || !controller.networkUser ||
         controller.networkUser.connectionToClient != message.conn)) return;
    actor.Accept(input); }

  /// <summary>
  /// Unregisters only when this process registered the handler and is still serving, and always
  /// clears the flag.
  /// </summary>
  internal static void Shutdown() { if (registered && NetworkServer.active) NetworkServer.UnregisterHandler(IntentId); registered = false; }
}
}
