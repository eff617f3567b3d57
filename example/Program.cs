// Loads the plug-in in the stand-in host as the mod loader does, plays a short run with a commando and a local Star
// Pointer player driven by the mouse and buttons, and prints what the plug-in did.
using System;
using GameHost;
using R2API;
using RoR2;
using StarPointer;
using UnityEngine;

using var host = new Host(typeof(Plugin));
var survivor = host.Survivor("StarPointer");
Console.WriteLine($"Registered survivor \"{LanguageAPI.tokens[survivor.displayNameToken]}\" (index {(int)survivor.survivorIndex})");
host.StartRun();
host.Ground(new Vector3(0, -.5f, 0), new Vector3(100, 1, 100));
var commando = host.AddPlayer(host.Survivor("Commando").bodyPrefab, new Vector3(0, 1, 0), view: false);
var pointer = host.AddPlayer(survivor.bodyPrefab, new Vector3(0, 1, -5));
host.Frame(5);
var camera = pointer.Rig.sceneCam;
Console.WriteLine($"The pointer watches {pointer.Body.GetComponent<PointerActor>().Watched.name}, sits at {pointer.Body.transform.position} and views from {camera.transform.position}");

// The mouse over a point of the world for some frames, holding a button, swinging by some pixels.
void Point(Vector3 at, int frames, int button = 0, float swing = 0)
{
    if (button != 0) pointer.User.inputPlayer.buttons.Add(button);
    for (int i = 0; i < frames; i++)
    {
        var v = camera.WorldToViewportPoint(at);
        Input.mousePosition = new Vector3(v.x * Screen.width + i % 2 * swing, v.y * Screen.height, 0);
        host.Frame();
    }
    pointer.User.inputPlayer.buttons.Clear();
}

host.SpawnMonster(new Vector3(4, 1, 8)).healthComponent.TakeDamage(new DamageInfo { damage = 1000 });
Console.WriteLine($"A monster died and dropped {StarBit.All.Count} Star Bits");
Point(StarBit.All[0].transform.position, 3);
Console.WriteLine($"The pointer collected one: its master has ${pointer.Master.money}, {StarBit.All.Count} bits are left");
var target = host.SpawnMonster(new Vector3(-4, 1, 12));
Point(target.corePosition, 15);
var money = pointer.Master.money;
Point(target.corePosition, 8, button: 8);
Point(target.corePosition, 30);
Console.WriteLine($"It fired a burst of two for ${money - pointer.Master.money}: the monster has {target.healthComponent.health} of {target.healthComponent.fullHealth} HP");
commando.Body.healthComponent.TakeDamage(new DamageInfo { damage = 50 });
Point(commando.Body.corePosition, 100, swing: 20);
Console.WriteLine($"It shook the cursor over the commando for 2 s and healed it from 50 to {commando.Body.healthComponent.health:0.00} HP");
