/*
 * Checks what loading the plug-in leaves behind: config values pulled into range, the pointer body
 * with its skills, skins and display, the survivor and its text registered with the content and
 * language APIs, and a catalog line written to the console. A config file with values outside
 * their ranges is written into a temporary game folder before the host loads the plug-in, and
 * console output goes to a StringWriter until Dispose restores it.
 */
using System;
using System.IO;
using System.Linq;
using R2API;
using RoR2;
using RoR2.Skills;
using StarPointer;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

/// <summary>Job 1: the plug-in loads as the mod loader loads it.</summary>
public class LoadTests : Game
{
    /// <summary>
    /// Static, so every instance of this class in one run uses the same folder, and the Guid keeps
    /// it apart from other runs.
    /// </summary>
    static readonly string folder = Path.Combine(Path.GetTempPath(), "starpointer-load-" + Guid.NewGuid().ToString("N"));
    static readonly StringWriter log = new();
    static readonly TextWriter console = Console.Out;

    /// <summary>
    /// Prepare runs as the base constructor's argument, so the config file and the console capture
    /// exist before Host loads the plug-in.
    /// </summary>
    public LoadTests() : base(Prepare()) { }
    static string Prepare()
    {
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(folder, "BepInEx", "config", Plugin.Guid + ".cfg"),
            "[Balance]\nBitsPerEnemy = 50\nShotInterval = 0\nShotDamage = 1000\n[Camera]\nOrbitSpeed = 90\nDistance = 1\n");
        Console.SetOut(log);
        return folder;
    }
    public override void Dispose() { Console.SetOut(console); base.Dispose(); }

    [Fact]
    public void LoadClampsConfigAndRegistersTheSurvivor()
    {
        // Each value comes back at a bound: BitsPerEnemy 50 to 20, interval 0 to .05, damage 1000
        // to 100, orbit speed 90 to 105, distance 1 to 3; the next line shows the file keeps the
        // value as written.
        Assert.Equal((20, .05f, 100f, 105f, 3f), (Plugin.BitsPerKill, Plugin.ShotInterval, Plugin.ShotDamage, Plugin.OrbitSpeed, Plugin.CameraDistance));
        Assert.Contains("OrbitSpeed = 90", File.ReadAllText(Path.Combine(folder, "BepInEx", "config", Plugin.Guid + ".cfg")));

        var body = Plugin.BodyPrefab.GetComponent<CharacterBody>();
        // The body has 1 health, no regen, no health growth, no movement or jumping, and is
        // flagged passive.
        Assert.Equal((1f, 0f, 0f, 0f, 0f), (body.baseMaxHealth, body.baseRegen, body.levelMaxHealth, body.baseMoveSpeed, body.baseJumpPower));
        Assert.True(Plugin.BodyPrefab.GetComponent<PointerActor>() && PassivePlayers.PassivePlayerAPI.IsPassive(body));
        var machines = Plugin.BodyPrefab.GetComponents<EntityStateMachine>();
        Assert.Equal(typeof(PointerMain), machines.Single(m => m.customName == "Body").mainStateType.stateType);
        Assert.NotEqual(typeof(PointerMain), machines.Single(m => m.customName == "Weapon").mainStateType.stateType);

        var locator = Plugin.BodyPrefab.GetComponent<SkillLocator>();
        var skills = new[] { locator.primary, locator.secondary, locator.utility, locator.special }.Select(s => s.skillFamily.variants[0].skillDef).ToArray();
        Assert.Equal(new[] { "SP_HOLD", "SP_SHOOT", "SP_ALIGN", "SP_CYCLE" }, skills.Select(s => s.skillNameToken));
        Assert.Equal(new[] { true, true, false, false }, skills.Select(s => s.isCombatSkill));
        Assert.True(locator.passiveSkill.enabled);

        var skins = Plugin.BodyPrefab.GetComponentInChildren<ModelSkinController>(true).skins;
        // SP_SKIN2 comes first; the icons follow Assets.Skins in that order, and each skin has
        // exactly one renderer entry.
        Assert.Equal(new[] { "SP_SKIN2", "SP_SKIN1" }, skins.Select(s => s.nameToken));
        Assert.Equal(Assets.Skins, skins.Select(s => s.icon));
        Assert.All(skins, s => Assert.Single(s.skinDefParams.rendererInfos));
        Assert.Equal(32, Assets.Skins[0].texture.width);

        var survivor = Host.Survivor("StarPointer");
        Assert.True(survivor.displayPrefab.GetComponent<PointerDisplay>() && survivor.bodyPrefab == Plugin.BodyPrefab);
        Assert.Contains(survivor, ContentAddition.added);
        Assert.Contains(Plugin.BodyPrefab, ContentAddition.added);
        Assert.Equal(4, ContentAddition.added.OfType<SkillDef>().Count());
        Assert.Equal("Star Pointer", LanguageAPI.tokens["SP_NAME"]);
        Assert.Equal("Player 1", LanguageAPI.tokens["SP_SKIN1"]);
        // Read from the captured console output.
        Assert.Contains($"Catalog: body=1 survivor={(int)survivor.survivorIndex}", log.ToString());
        Assert.Equal(Plugin.BodyPrefab, Plugin.BodyPrefab.GetComponent<NetworkIdentity>().source);
    }
}
