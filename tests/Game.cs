using System;
using GameHost;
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
    protected Player Pointer(bool remote = false, bool view = true) => Host.AddPlayer(Plugin.BodyPrefab, new Vector3(0, 1, -5), remote, view);
    protected static PointerActor Actor(Player player) => player.Body.GetComponent<PointerActor>();
}
