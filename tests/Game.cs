using System;
using GameHost;
using RoR2;
using StarPointer;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The plug-in loaded by the host, with ground under the origin once a run has started.</summary>
public abstract class Game : IDisposable
{
    protected readonly Host Host;
    protected Game(string gameFolder = null) => Host = new Host(typeof(Plugin), gameFolder);
    public virtual void Dispose() => Host.Dispose();

    protected void Run() { Host.StartRun(); Host.Ground(new Vector3(0, -.5f, 0), new Vector3(200, 1, 200)); }
    protected Player Commando(Vector3 at, bool remote = false, bool view = false) => Host.AddPlayer(Host.Survivor("Commando").bodyPrefab, at, remote, view);
    protected Player Pointer(bool remote = false, bool view = true)
    {
        var pointer = Host.AddPlayer(Plugin.BodyPrefab, new Vector3(0, 1, -5), remote, view);
        Host.Frame();
        return pointer;
    }
    protected static PointerActor Actor(Player player) => player.Body.GetComponent<PointerActor>();
    protected static readonly Vector3 Eye = new(0, 3, -8);
    protected static void Kill(CharacterBody body) => body.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f });

    /// <summary>The pointer player's input for some frames: a ray from the eye, and a cursor that swings by shake.</summary>
    protected void Drive(PointerActor actor, Vector3 at, int frames, bool primary = false, bool secondary = false, bool click = false, float shake = 0)
    {
        for (int i = 0; i < frames; i++)
        {
            actor.Send(new Ray(Eye, at - Eye), new Vector2(.5f + i / 3 % 2 * shake, .5f), primary, secondary, click && i == 0, false);
            Host.Frame();
        }
    }
}
