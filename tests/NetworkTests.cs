/*
 * Runs pointer and Commando players as remote clients over the host's loopback and checks the
 * network paths: a remote pointer's input reaching the server at a limited rate, the server's
 * checks on pointer intents and camera poses, state reaching clients, and the poses kept for
 * ordinary players. Each refusal test builds one valid message, changes a single field per case,
 * and after a few frames asserts whether that message took effect on the server.
 */
using System.Linq;
using RoR2;
using StarPointer;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

/// <summary>Jobs 12 to 14 over the loopback: remote input, replication and the camera relay.</summary>
public class NetworkTests : Game
{
    /// <summary>
    /// A held primary on the monster gives it this buff, so a rooted monster shows an intent took
    /// effect.
    /// </summary>
    static bool Rooted(CharacterBody body) => body.HasBuff(RoR2Content.Buffs.LunarSecondaryRoot);

    [Fact]
    public void RemotePointerInputReachesTheServerAtMostEveryFiftyMilliseconds()
    {
        Run();
        Commando(new Vector3(0, 1, 0));
        var monster = Host.SpawnMonster(new Vector3(-4, 1, 10));
        var p = Pointer(remote: true);
        Host.Frame(3);
        // The mouse sits on the monster's screen point as seen by the pointer's own scene camera;
        // over four frames the client sends on the first and fourth only, and the next frame the
        // monster is rooted.
        var v = p.Rig.sceneCam.WorldToViewportPoint(monster.corePosition);
        Input.mousePosition = new Vector3(v.x * Screen.width, v.y * Screen.height, 0);
        p.User.inputPlayer.buttons.Add(7);
        var sent = Enumerable.Range(0, 4).Select(_ => { Host.Frame(); return NetworkServer.inbox.Count; }).ToArray();
        Assert.Equal(new[] { 1, 0, 0, 1 }, sent);
        Host.Frame();
        Assert.True(Rooted(monster));
    }

    [Fact]
    public void ServerRefusesIntentsFromOtherConnectionsAndBadOrStaleValues()
    {
        Run();
        var a = Commando(new Vector3(0, 1, 0));
        var other = Commando(new Vector3(-3, 1, 0), remote: true);
        var monster = Host.SpawnMonster(new Vector3(6, 1, 10));
        var p = Pointer(remote: true, view: false);
        // Each refused case raises the sequence so the changed field is the only reason left; the
        // stale case sends sequence - 1, which is 10 once the case before has raised it to 11, no
        // higher than the 10 already accepted.
        uint sequence = 10;
        bool Accepted(NetworkClient from, System.Action<PointerIntent> change = null)
        {
            var intent = new PointerIntent { BodyId = p.Body.netId, WatchedId = a.Body.netId, Sequence = sequence, Origin = Eye, Direction = (monster.corePosition - Eye).normalized, Cursor = new Vector2(.5f, .5f), Primary = true, Enabled = true };
            change?.Invoke(intent);
            from.Send(0x71C0, intent);
            // Two frames to see the root, then twenty more so it lifts before the next case.
            Host.Frame(2);
            bool rooted = Rooted(monster);
            Host.Frame(20);
            return rooted;
        }
        Assert.True(Accepted(p.Client));
        Assert.False(Accepted(other.Client, i => i.Sequence = ++sequence));
        Assert.False(Accepted(p.Client, i => i.Sequence = sequence - 1));
        // Refused in turn: a NaN origin, cursor x 8.5, a direction 1.2 long instead of unit
        // length, an origin moved 51 back along z, and a watched id other than the body the
        // pointer follows.
        Assert.False(Accepted(p.Client, i => (i.Sequence, i.Origin.x) = (++sequence, float.NaN)));
        Assert.False(Accepted(p.Client, i => (i.Sequence, i.Cursor.x) = (++sequence, 8.5f)));
        Assert.False(Accepted(p.Client, i => (i.Sequence, i.Direction) = (++sequence, i.Direction * 1.2f)));
        Assert.False(Accepted(p.Client, i => (i.Sequence, i.Origin) = (++sequence, i.Origin + new Vector3(0, 0, -51))));
        Assert.False(Accepted(p.Client, i => (i.Sequence, i.WatchedId) = (++sequence, other.Body.netId)));
        Assert.True(Accepted(p.Client, i => i.Sequence = ++sequence));
    }

    [Fact]
    public void ServerStateReachesAClientThatRebuildsWatchedAndMovesShotsOn()
    {
        Run();
        var a = Commando(new Vector3(3, 1, 0), remote: true);
        var p = Pointer(view: false);
        Host.Frame(2);
        // replicas maps net ids to the client's copies, and the copy's Watched must resolve to a's
        // copy, not the server's body.
        var copy = a.Client.replicas[p.Body.netId.Value].GetComponent<PointerActor>();
        Assert.Equal(a.Client.replicas[a.Body.netId.Value].gameObject, copy.Watched.gameObject);
        Assert.Equal(a.Body.corePosition, copy.transform.position);
        Drive(Actor(p), new Vector3(0, 40, 0), 1, secondary: true);
        var shot = a.Client.replicas[StarBit.All[0].netId.Value].transform;
        var from = shot.position;
        Host.Frame(3);
        // In three frames the client's copy of the shot rises more than 2 units and stays within 2
        // of the server's shot.
        Assert.True(shot.position.y > from.y + 2 && (shot.position - StarBit.All[0].transform.position).magnitude < 2);
    }

    [Fact]
    public void OrdinaryPlayersCameraPosesAreRelayedFollowTheBodyAndExpire()
    {
        Run();
        var a = Commando(new Vector3(0, 1, 0), remote: true, view: true);
        // Ten frames bring two pose messages to the server, and the stored pose sits at the rig
        // camera's position.
        var sent = Enumerable.Range(0, 10).Sum(_ => { Host.Frame(); return NetworkServer.inbox.Count; });
        Assert.Equal(2, sent);
        Assert.True(CameraRelay.Get(a.Body, out var pose));
        Assert.Equal(a.Rig.sceneCam.transform.position, pose.position);
        // Moving the body after the pose arrived moves the relayed pose by the same 5 units.
        a.Body.transform.position += new Vector3(5, 0, 0);
        Assert.True(CameraRelay.Get(a.Body, out var moved));
        Assert.Equal(pose.position + new Vector3(5, 0, 0), moved.position);
        // With the rig off no poses arrive: the pose holds after 90 frames and is gone by 100; six
        // enabled frames renew it, and destroying the run clears it.
        a.Rig.enabled = false;
        Host.Frame(90);
        Assert.True(CameraRelay.Get(a.Body, out _));
        Host.Frame(10);
        Assert.False(CameraRelay.Get(a.Body, out _));
        a.Rig.enabled = true;
        Host.Frame(6);
        a.Rig.enabled = false;
        Host.Frame();
        Assert.True(CameraRelay.Get(a.Body, out _));
        Object.Destroy(RoR2.Run.instance.gameObject);
        Host.Frame();
        Assert.False(CameraRelay.Get(a.Body, out _));
    }

    [Fact]
    public void ServerRefusesPosesFromOtherConnectionsAndBadOrEarlyValues()
    {
        Run();
        var a = Commando(new Vector3(0, 1, 0), remote: true);
        var other = Commando(new Vector3(3, 1, 0), remote: true);
        // Each case uses its own fov, so a matching stored fov shows that this message was the one
        // kept; wait is the frames given before checking.
        bool Stored(NetworkClient from, float fov, System.Action<CameraPoseMessage> change = null, int wait = 4)
        {
            var pose = new CameraPoseMessage { BodyId = a.Body.netId, Position = new Vector3(0, 2, -6), Rotation = Quaternion.identity, Fov = fov };
            change?.Invoke(pose);
            from.Send(29121, pose);
            Host.Frame(wait);
            return CameraRelay.Get(a.Body, out var state) && state.fov == fov;
        }
        // Fov 70 is stored; 71, sent one frame later, is refused as too early; then the wrong
        // connection, an infinite position, a position at z 60 and a rotation of length 2 are
        // refused before 76 is stored.
        Assert.True(Stored(a.Client, 70, wait: 1));
        Assert.False(Stored(a.Client, 71));
        Assert.False(Stored(other.Client, 72));
        Assert.False(Stored(a.Client, 73, m => m.Position = new Vector3(float.PositiveInfinity, 0, 0)));
        Assert.False(Stored(a.Client, 74, m => m.Position = new Vector3(0, 0, 60)));
        Assert.False(Stored(a.Client, 75, m => m.Rotation = new Quaternion(0, 0, 0, 2)));
        Assert.True(Stored(a.Client, 76));
    }
}
