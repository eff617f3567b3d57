using System;
using GameHost;
using RoR2;
using StarPointer;
using UnityEngine;

using var host = new Host(typeof(Plugin));
var survivor = host.Survivor("StarPointer");
Console.WriteLine($"Registered survivor {survivor.cachedName} ({survivor.displayNameToken}), index {survivor.survivorIndex}");
host.StartRun();
host.Ground(new Vector3(0, -.5f, 0), new Vector3(100, 1, 100));
var commando = host.AddPlayer(host.Survivor("Commando").bodyPrefab, new Vector3(0, 1, 0), view: false);
var pointer = host.AddPlayer(survivor.bodyPrefab, new Vector3(0, 1, -5));
var monster = host.SpawnMonster(new Vector3(0, 1, 10));
host.Frame(5);
var actor = pointer.Body.GetComponent<PointerActor>();
Console.WriteLine($"The pointer watches {actor.Watched.name} and sits at {actor.transform.position}");
