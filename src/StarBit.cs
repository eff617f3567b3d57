/*
 * Networked star shards that only the server spawns, moves and destroys. Enemy deaths drop
 * collectible shards while a connected player body has a PointerActor; Collect pays one money for
 * the nearest shard along a pointer ray; fired shards fly as projectiles that home in and damage
 * the first enemy hurtbox they touch. All, kept by OnEnable and OnDisable, feeds Collect and the
 * 512-shard drop cap. RegisterPrefab must run before Create.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace StarPointer;
public sealed class StarBit : NetworkBehaviour
{
    static GameObject prefab;
    internal static readonly List<StarBit> All = new();
    /// <summary>
    /// fired separates projectiles from collectibles; gray shots skip homing and deal a quarter of
    /// the damage.
    /// </summary>
    bool fired, gray;
    Vector3 velocity, position;
    float expiresAt; byte colorIndex;
    CharacterBody attacker; TeamIndex team; float damage, crit;
    Transform visual;
    float seekAt; CharacterBody homingTarget;

    internal static void RegisterPrefab()
    {
        prefab = new GameObject("StarPointerStarBit");
        // The template stays inactive, so it never joins All; Create activates each copy after
        // setting its fields.
        prefab.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(prefab);
        prefab.AddComponent<NetworkIdentity>();
        prefab.AddComponent<StarBit>();
        R2API.PrefabAPI.RegisterNetworkPrefab(prefab);
    }
    void OnEnable() => All.Add(this);
    void OnDisable() => All.Remove(this);
    void Start()
    {
        if (!Application.isBatchMode) visual = StarBitVisual.Create(transform, colorIndex, gray);
        position = transform.position;
    }

    internal static void OnDeath(DamageReport report)
    {
        // Only the server drops shards, and only for victims outside the player and neutral teams.
        if (!NetworkServer.active || !report.victimBody || report.victimTeamIndex == TeamIndex.Player || report.victimTeamIndex == TeamIndex.Neutral) return;
        bool pointer = false;
        // Drops need at least one connected player whose current body has a PointerActor.
        foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
        {
            CharacterBody body = player.master ? player.master.GetBody() : null;
            if (player.isConnected && body != null && body && body.GetComponent<PointerActor>()) { pointer = true; break; }
        }
        if (!pointer) return;
        // Stops early once 512 shards exist in total, fired ones included.
        for (int i = 0; i < Plugin.BitsPerKill && All.Count < 512; i++)
        {
            Vector2 offset = UnityEngine.Random.insideUnitCircle * 1.2f;
            // Starts 1 unit above a random point within 1.2 of the victim's core, then snaps to
            // 0.8 above ground found within 50 units below; with no ground it stays put.
            Vector3 origin = report.victimBody.corePosition + new Vector3(offset.x, 1f, offset.y);
            if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 50f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                origin = hit.point + Vector3.up * 0.8f;
            Create(origin, false, Vector3.zero, null);
        }
    }

    static StarBit Create(Vector3 origin, bool shot, Vector3 speed, CharacterBody owner, bool grayShot = false)
    {
        GameObject instance = UnityEngine.Object.Instantiate(prefab, origin, Quaternion.identity);
        StarBit bit = instance.GetComponent<StarBit>();
        bit.fired = shot; bit.gray = grayShot; bit.velocity = speed; bit.position = origin; bit.attacker = owner;
        bit.colorIndex = (byte)UnityEngine.Random.Range(0, 7);
        bit.team = owner ? owner.teamComponent.teamIndex : TeamIndex.Player;
        // Example: owner damage 12 with ShotDamage 2 gives 24, or 6 for a gray shot.
        bit.damage = owner ? owner.damage * Plugin.ShotDamage * (grayShot ? .25f : 1f) : 0f;
        bit.crit = owner ? owner.crit : 0f;
        bit.expiresAt = Time.fixedTime + (shot ? 3f : Rules.CollectibleLifetime);
        instance.SetActive(true);
        NetworkServer.Spawn(instance);
        return bit;
    }
    internal static void Fire(PointerActor actor, Ray ray, bool grayShot)
    {
        // Spawns 0.25 ahead along the ray at 70 units per second, owned by the watched body.
        Create(ray.origin + ray.direction * .25f, true, ray.direction * 70f, actor.Watched, grayShot);
    }
    internal static void Collect(PointerActor actor, Ray ray)
    {
        // Picks the nearest unfired shard within Rules.CollectRadius (1.5 units) of the ray,
        // between the origin and the visible range plus 0.1.
        float range = PointerActions.VisibleRange(ray);
        StarBit best = null; float bestDistance = float.MaxValue;
        foreach (StarBit bit in All)
        {
            if (!bit || bit.fired) continue;
            Vector3 offset = bit.transform.position - ray.origin;
            float along = Vector3.Dot(offset, ray.direction);
            // along is the distance of the shard's projection onto the ray; shards behind the
            // origin or beyond range are skipped.
            if (along < 0 || along > range + .1f) continue;
            if ((offset - ray.direction * along).sqrMagnitude > Rules.CollectRadius * Rules.CollectRadius) continue;
            if (along >= bestDistance) continue;
            bestDistance = along; best = bit;
        }
        if (!best || !actor.Body.master) return;
        // Destruction lands at the end of the frame, so removal here stops a later Collect in the
        // same frame paying for this shard again.
        All.Remove(best);
        actor.Body.master.GiveMoney(1);
        NetworkServer.Destroy(best.gameObject);
    }

    void FixedUpdate()
    {
        if (!NetworkServer.active) return;
        if (Time.fixedTime >= expiresAt) { NetworkServer.Destroy(gameObject); return; }
        if (!fired) return;
        if (!gray) Home();
        Vector3 travel = velocity * Time.fixedDeltaTime;
        // Sweeps a 0.15-radius sphere along this step's travel against world and precise hurtbox
        // layers; the results are sorted so the nearest hit decides.
        RaycastHit[] hits = Physics.SphereCastAll(new Ray(transform.position, travel.normalized), .15f, travel.magnitude,
            LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            HurtBox box = hit.collider.GetComponent<HurtBox>();
            if (box && box.healthComponent)
            {
                CharacterBody body = box.healthComponent.body;
                // Same-team bodies are passed over and the sweep checks the next hit.
                if (body && body.teamComponent.teamIndex != team)
                {
                    // With a dead or missing attacker the shard still vanishes on an enemy but
                    // deals no damage.
                    if (attacker && attacker.healthComponent && attacker.healthComponent.alive)
                    {
                        DamageInfo info = new() { attacker = attacker.gameObject, inflictor = gameObject,
                            damage = damage, crit = Util.CheckRoll(crit, attacker.master), position = hit.point,
                            procCoefficient = 1f, damageType = DamageType.Generic, damageColorIndex = DamageColorIndex.Default };
                        box.healthComponent.TakeDamage(info);
                        if (!info.rejected)
                        {
                            GlobalEventManager.instance.OnHitEnemy(info, box.healthComponent.gameObject);
                            GlobalEventManager.instance.OnHitAll(info, box.healthComponent.gameObject);
                        }
                    }
                    NetworkServer.Destroy(gameObject);
                    return;
                }
            }
            else if (hit.collider.gameObject.layer == LayerIndex.world.intVal)
            {
                // World geometry ends the shard; colliders that are neither hurtboxes nor world
                // are passed through.
                NetworkServer.Destroy(gameObject);
                return;
            }
        }
        position = transform.position + travel;
        transform.position = position;
        SetDirtyBit(1);
    }

    void Home()
    {
        // Searches at most every 0.1 s; in between it keeps steering at the last target.
        if (Time.fixedTime >= seekAt)
        {
            seekAt = Time.fixedTime + .1f;
            homingTarget = null;
            float bestScore = 0f;
            Vector3 direction = velocity.normalized;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || !body.healthComponent || !body.healthComponent.alive || !body.mainHurtBox ||
                    body.teamComponent.teamIndex == team || body.teamComponent.teamIndex == TeamIndex.Neutral) continue;
                Vector3 offset = body.corePosition - transform.position;
                float distance = offset.magnitude;
                if (distance < .1f || distance > 30f) continue;
                float alignment = Vector3.Dot(direction, offset / distance);
                // Alignment 0.94 allows about 20 degrees off the current heading; a world wall in
                // the way also rules a body out.
                if (alignment < .94f || Physics.Linecast(transform.position, body.corePosition,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                // Distance only breaks near ties: at alignment 0.97, a body 10 away scores 0.96
                // and one 20 away 0.95.
                float score = alignment - distance * .001f;
                if (score <= bestScore) continue;
                bestScore = score; homingTarget = body;
            }
        }
        if (!homingTarget || !homingTarget.healthComponent.alive) return;
        Vector3 correction = homingTarget.corePosition - transform.position;
        // Turns at most 35 degrees per second and keeps the speed; a 0.02 s step, for example,
        // allows 0.7 degrees.
        velocity = Vector3.RotateTowards(velocity, correction.normalized * velocity.magnitude,
            35f * Mathf.Deg2Rad * Time.fixedDeltaTime, 0f);
    }

    void Update()
    {
        // Clients advance the target position by the synced velocity and ease toward it; at 60 fps
        // each frame closes about 39% of the gap.
        if (!NetworkServer.active && fired)
        {
            position += velocity * Time.deltaTime;
            transform.position = Vector3.Lerp(transform.position, position, 1f - Mathf.Exp(-30f * Time.deltaTime));
        }
        if (!visual) return;
        float turn = fired ? 4f : 1f;
        float tick = Time.time * turn;
        // netId offsets the spin phase so shards don't turn in lockstep; fired shards spin four
        // times faster.
        float angle = netId.Value * 37f;
        visual.localRotation = Quaternion.Euler(
            angle + tick * 60f, angle + tick * 90f, angle + tick * 120f);
        if (!fired) visual.localPosition = Vector3.up * (Mathf.Sin(Time.time * 3f + netId.Value) * .15f);
    }

    public override bool OnSerialize(NetworkWriter writer, bool initialState)
    {
        writer.Write(fired); writer.Write(gray); writer.Write(colorIndex); writer.Write(transform.position); writer.Write(velocity);
        return true;
    }
    public override void OnDeserialize(NetworkReader reader, bool initialState)
    {
        fired = reader.ReadBoolean(); gray = reader.ReadBoolean(); colorIndex = reader.ReadByte(); position = reader.ReadVector3(); velocity = reader.ReadVector3();
        // Later updates only move the extrapolation target; Update eases the transform toward it.
        if (initialState) transform.position = position;
    }
}
