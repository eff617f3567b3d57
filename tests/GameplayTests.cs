/*
 * Drives the plug-in's pointer player through a run and checks what the server makes of its input:
 * the hidden puppet and the player it follows, cycling, Star Bits dropped and collected, shots,
 * rooting, clicking interactables, healing and the game's rule hooks. Each test starts a run with
 * ground under the origin, adds Commando players, monsters and terrain through Host, and then
 * feeds the pointer a ray, a cursor and buttons one frame at a time with Drive or
 * PointerActor.Send. Assertions read the server's objects and static lists such as StarBit.All and
 * EffectManager.spawned, so the number of frames between steps decides what has happened yet.
 */
using System.Linq;
using RoR2;
using StarPointer;
using UnityEngine;
using Xunit;

/// <summary>Jobs 3 to 11 on the server: the puppet, cycling, Star Bits, shooting, rooting, interacting, healing and the rule hooks.</summary>
public class GameplayTests : Game
{
    [Fact]
    public void PuppetIsHiddenFollowsItsTeammateAndDiesWithTheTeam()
    {
        Run();
        var (a, b, p) = (Commando(new Vector3(0, 1, 0)), Commando(new Vector3(5, 1, 0)), Pointer(view: false));
        var actor = Actor(p);
        // Two frames let the actor settle on the first Commando added, and it sits at that body's
        // corePosition.
        Host.Frame(2);
        Assert.Equal((a.Body, a.Body.corePosition), (actor.Watched, actor.transform.position));
        Assert.All(p.Body.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.forceRenderingOff));
        Assert.All(p.Body.GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));
        Assert.False(p.Body.teamComponent.enabled || p.Body.mainHurtBox.enabled);
        // The rejected flag on this same DamageInfo, with the body still alive, shows the hit was
        // refused rather than absorbed.
        var hit = new DamageInfo { damage = 100 };
        p.Body.healthComponent.TakeDamage(hit);
        Assert.True(hit.rejected && p.Body.healthComponent.alive);
        // Killing the watched player moves the actor to the one still alive; killing that one too
        // leaves no living teammate, so the actor reports TeamWiped and its own body dies.
        Kill(a.Body);
        Host.Frame();
        Assert.Equal((b.Body, b.Body.corePosition), (actor.Watched, actor.transform.position));
        Kill(b.Body);
        Host.Frame();
        Assert.True(actor.TeamWiped);
        Assert.False(p.Body.healthComponent.alive);
    }

    [Fact]
    public void CycleWatchesTheNextPlayerAtMostEveryQuarterSecondAndDropsHeldInput()
    {
        Run();
        var (a, b, p) = (Commando(new Vector3(0, 1, 0)), Commando(new Vector3(5, 1, 0)), Pointer(view: false));
        var actor = Actor(p);
        // Shots fired here count in StarBit.All along with dropped bits, so the count taken below
        // is the baseline for checking that no shot is added after cycling.
        Drive(actor, new Vector3(0, 40, 0), 5, secondary: true);
        int shots = StarBit.All.Count;
        Assert.True(shots > 0);
        // The last Send argument requests a cycle: the first moves Watched to b, the second, one
        // frame later, is ignored, and eleven frames on Watched is still b with StarBit.All
        // unchanged.
        actor.Send(default, default, false, false, false, true);
        Host.Frame();
        actor.Send(default, default, false, false, false, true);
        Host.Frame(11);
        Assert.Equal((b.Body, shots), (actor.Watched, StarBit.All.Count));
        // The next request is handled thirteen frames after the one that moved Watched to b, late
        // enough to be taken, and it wraps back to a.
        Host.Frame();
        actor.Send(default, default, false, false, false, true);
        Host.Frame();
        Assert.Equal(a.Body, actor.Watched);
    }

    [Fact]
    public void MonsterDeathsDropStarBitsOnTheGroundWhileAPointerPlays()
    {
        Run();
        var a = Commando(new Vector3(0, 1, 0));
        // With no pointer player in the run a kill drops nothing; once one joins, a kill drops
        // three bits.
        Kill(Host.SpawnMonster(new Vector3(0, 5, 10)));
        Assert.Empty(StarBit.All);
        Pointer(view: false);
        Kill(Host.SpawnMonster(new Vector3(0, 5, 10)));
        Assert.Equal(3, StarBit.All.Count);
        // Bits from a monster at height 5 rest at y 0.8, above the ground's top face at 0 (a box 1
        // high centred at -0.5).
        Assert.All(StarBit.All, bit => Assert.Equal(.8f, bit.transform.position.y, 3));
        // The bits are still there after 1490 frames and gone 20 frames later, which brackets
        // their lifetime.
        Host.Frame(1490);
        Assert.Equal(3, StarBit.All.Count);
        Host.Frame(20);
        Assert.Empty(StarBit.All);
        // Twenty bits for each of 26 kills would be 520, but the count stops at 512.
        Plugin.BitsPerKill = 20;
        for (int i = 0; i < 26; i++) Kill(Host.SpawnMonster(new Vector3(i, 1, 10)));
        Assert.Equal(512, StarBit.All.Count);
    }

    [Fact]
    public void PointingAtABitCollectsItForTheMaster()
    {
        Run();
        Commando(new Vector3(0, 1, 0));
        var p = Pointer(view: false);
        Kill(Host.SpawnMonster(new Vector3(0, 1, 10)));
        // One frame pointing at a bit pays the pointer's master one unit and removes that bit,
        // leaving 2 of 3.
        Drive(Actor(p), StarBit.All[0].transform.position, 1);
        Assert.Equal((1u, 2), (p.Master.money, StarBit.All.Count));
    }

    [Fact]
    public void PaidBurstsOfTwoCostADollarHomeAndHitWithTheWatchedPlayersStats()
    {
        Run();
        var a = Commando(new Vector3(0, 1, 0));
        var p = Pointer(view: false);
        var monster = Host.SpawnMonster(new Vector3(3, 1, 25));
        (a.Body.crit, p.Master.money) = (100, 1);
        // The aim point lies 3 units beside the monster, so damage lands only if the shots home;
        // the 30 idle frames give them time to arrive.
        Drive(Actor(p), new Vector3(0, 1, 25), 6, secondary: true);
        Drive(Actor(p), new Vector3(0, 1, 25), 30);
        // Health 100 - 2 × 24 = 52 means both shots of the burst hit for 24, and every recorded
        // hit names the watched Commando's body as attacker.
        Assert.Equal((0u, 100f - 2 * 24), (p.Master.money, monster.healthComponent.health));
        var hits = GlobalEventManager.instance.hits;
        Assert.Equal(4, hits.Count);
        Assert.All(hits, h => Assert.True(h.info.attacker == a.Body.gameObject && h.info.crit && h.victim == monster.gameObject));
    }

    [Fact]
    public void BrokeShotsAreGrayQuarterDamageUnhomedAndPacedByAttackSpeed()
    {
        Run();
        var a = Commando(new Vector3(0, 1, 0));
        var actor = Actor(Pointer(view: false));
        var monster = Host.SpawnMonster(new Vector3(3, 1, 25));
        a.Body.crit = 0;
        // Without money the shots do not home: aimed 3 units off they miss and health stays at
        // 100, while aimed straight at the monster they take 3.
        Drive(actor, new Vector3(0, 1, 25), 2, secondary: true);
        Drive(actor, monster.corePosition, 30);
        Assert.Equal(100f, monster.healthComponent.health);
        Drive(actor, monster.corePosition, 2, secondary: true);
        Drive(actor, monster.corePosition, 30);
        Assert.Equal(100f - 3, monster.healthComponent.health);
        // At four times the attack speed, 25 held frames add 7 to 9 entries; the range allows for
        // where the firing timer stands when the frames begin.
        a.Body.attackSpeed = 4;
        int before = StarBit.All.Count;
        Drive(actor, new Vector3(0, 40, 0), 25, secondary: true);
        Assert.InRange(StarBit.All.Count - before, 7, 9);
    }

    [Fact]
    public void ShotsStopAtTerrainAndVanishAfterThreeSeconds()
    {
        Run();
        Commando(new Vector3(0, 1, 0));
        var actor = Actor(Pointer(view: false));
        var monster = Host.SpawnMonster(new Vector3(0, 1, 20));
        // A wall 10 wide and 10 high at z 10 stands between the eye and the monster at z 20: the
        // shots never reach it, and none is left in StarBit.All.
        Host.Ground(new Vector3(0, 1, 10), new Vector3(10, 10, 1));
        Drive(actor, monster.corePosition, 2, secondary: true);
        Drive(actor, monster.corePosition, 30);
        Assert.Equal((100f, 0), (monster.healthComponent.health, StarBit.All.Count));
        // A single shot into open sky is still listed after 142 frames and gone 20 frames later.
        Drive(actor, new Vector3(0, 40, 0), 2, secondary: true);
        Drive(actor, new Vector3(0, 40, 0), 140);
        Assert.Single(StarBit.All);
        Host.Frame(20);
        Assert.Empty(StarBit.All);
    }

    [Fact]
    public void HoldingPrimaryRootsALivingEnemyWhileHeld()
    {
        Run();
        Commando(new Vector3(0, 1, 0));
        var actor = Actor(Pointer(view: false));
        var monster = Host.SpawnMonster(new Vector3(6, 1, 10));
        // Twenty frames of held primary root the monster, and ten frames with primary released
        // lift the root.
        Drive(actor, monster.corePosition, 20, primary: true);
        Assert.True(monster.HasBuff(RoR2Content.Buffs.LunarSecondaryRoot));
        Drive(actor, monster.corePosition, 10);
        Assert.False(monster.HasBuff(RoR2Content.Buffs.LunarSecondaryRoot));
    }

    [Fact]
    public void RootLeavesAlliesNeutralsAndEnemiesBehindTerrainAlone()
    {
        Run();
        Commando(new Vector3(0, 1, 0));
        var actor = Actor(Pointer(view: false));
        // The ally is a player, the neutral monster is moved to the neutral team, and the third
        // monster stands behind a wall 4 wide at z 15.
        var ally = Commando(new Vector3(-10, 1, 10)).Body;
        var neutral = Host.SpawnMonster(new Vector3(10, 1, 10));
        neutral.teamComponent.teamIndex = TeamIndex.Neutral;
        var hidden = Host.SpawnMonster(new Vector3(0, 1, 20));
        Host.Ground(new Vector3(0, 1, 15), new Vector3(4, 10, 1));
        foreach (var body in new[] { ally, neutral, hidden }) Drive(actor, body.corePosition, 5, primary: true);
        Assert.DoesNotContain(new[] { ally, neutral, hidden }, b => b.HasBuff(RoR2Content.Buffs.LunarSecondaryRoot));
    }

    [Fact]
    public void ClickingUsesTheNearestInteractableAlongTheRay()
    {
        Run();
        Commando(new Vector3(0, 1, 0));
        var p = Pointer(view: false);
        p.Master.money = 5;
        var near = Host.Interactable<PurchaseInteraction>(new Vector3(0, 1, 6));
        var far = Host.Interactable<PurchaseInteraction>(new Vector3(0, 1, 12));
        (near.costType, near.cost, far.costType) = (CostTypeIndex.Money, 2, CostTypeIndex.Money);
        Drive(Actor(p), far.transform.position, 1, primary: true, click: true);
        Assert.True(near.buyer == p.Body.GetComponent<Interactor>() && !far.buyer);
        Assert.Equal(3u, p.Master.money);
    }

    [Fact]
    public void PickupsAreSkippedAndARefusedCostEndsTheSearch()
    {
        Run();
        Commando(new Vector3(0, 1, 0));
        var actor = Actor(Pointer(view: false));
        var pickup = Host.Interactable<GenericPickupController>(new Vector3(0, 1, 4));
        var shrine = Host.Interactable<PurchaseInteraction>(new Vector3(0, 1, 8));
        var chest = Host.Interactable<PurchaseInteraction>(new Vector3(0, 1, 12));
        // The shrine asks for health, which the pointer does not pay: the click passes the pickup
        // at z 4, stops at the shrine and never reaches the chest.
        shrine.costType = CostTypeIndex.PercentHealth;
        Drive(actor, chest.transform.position, 1, primary: true, click: true);
        Assert.False(pickup.grantedTo || shrine.buyer || chest.buyer);
        // With the shrine gone and 20 frames waited, the same click buys the chest and still skips
        // the pickup.
        Object.Destroy(shrine.gameObject);
        Host.Frame(20);
        Drive(actor, chest.transform.position, 1, primary: true, click: true);
        Assert.True(chest.buyer && !pickup.grantedTo);
    }

    [Fact]
    public void ShakingOverAnAllyHealsOnePercentASecondWithOneEffectASecond()
    {
        Run();
        var a = Commando(new Vector3(0, 1, 0));
        var actor = Actor(Pointer(view: false));
        // 60 damage leaves 40 health; Drive's shake swings cursor x between .5 and .55 every three
        // frames, and 100 frames of it must heal between 1.2 and 1.7 and spawn two effects on the
        // ally's main hurt box.
        a.Body.healthComponent.TakeDamage(new DamageInfo { damage = 60 });
        Drive(actor, a.Body.corePosition, 100, shake: .05f);
        Assert.InRange(a.Body.healthComponent.health - 40, 1.2f, 1.7f);
        Assert.Equal(2, EffectManager.spawned.Count);
        Assert.All(EffectManager.spawned, e => Assert.Equal(a.Body.mainHurtBox, e.data.hurtBox));
    }

    [Fact]
    public void TerrainBetweenStopsHealing()
    {
        Run();
        var a = Commando(new Vector3(0, 1, 0));
        var actor = Actor(Pointer(view: false));
        a.Body.healthComponent.TakeDamage(new DamageInfo { damage = 60 });
        // This wall at z -4 crosses the line from the eye at z -8 to the ally, so health stays at
        // 40 and no effect spawns.
        Host.Ground(new Vector3(0, 1, -4), new Vector3(10, 10, 1));
        Drive(actor, a.Body.corePosition, 100, shake: .05f);
        Assert.Equal(40f, a.Body.healthComponent.health);
        Assert.Empty(EffectManager.spawned);
    }

    [Fact]
    public void RuleHooksKeepThePointerOutOfPickupsPurchasesAndHoldoutZones()
    {
        Run();
        var a = Commando(new Vector3(0, 1, 0));
        var p = Pointer(view: false);
        // These calls go straight to the game's own methods rather than through pointer input.
        Host.Frame();
        var pickup = Host.Interactable<GenericPickupController>(Vector3.zero);
        pickup.AttemptGrant(p.Body);
        Assert.False(pickup.grantedTo);
        pickup.AttemptGrant(a.Body);
        Assert.Equal(a.Body, pickup.grantedTo);
        var shrine = Host.Interactable<PurchaseInteraction>(Vector3.zero);
        shrine.costType = CostTypeIndex.PercentHealth;
        shrine.OnInteractionBegin(p.Body.GetComponent<Interactor>());
        Assert.False(shrine.buyer);
        shrine.OnInteractionBegin(a.Body.GetComponent<Interactor>());
        Assert.True(shrine.buyer);
        // Even at its own corePosition with radius 10 the pointer counts as outside the zone, and
        // the count of 1 leaves the pointer out of the living players.
        Assert.False(HoldoutZoneController.IsBodyInChargingRadius(null, p.Body.corePosition, 10, p.Body));
        Assert.True(HoldoutZoneController.IsBodyInChargingRadius(null, a.Body.corePosition, 10, a.Body));
        Assert.Equal(1, HoldoutZoneController.CountLivingPlayers(TeamIndex.Player));
    }
}
