// Stand-in for the R2API content libraries: PrefabAPI (prefab clones and network prefab registration), LanguageAPI
// (language tokens), ContentAddition (the content a mod adds, which the game's catalogs take on load) and the
// network compatibility attribute.
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static class PrefabAPI
    {
        public const string PluginGUID = "com.bepis.r2api.prefab";
        public static GameObject InstantiateClone(GameObject g, string nameToSet) => InstantiateClone(g, nameToSet, true);
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork)
        {
            var clone = Object.Instantiate(g);
            clone.name = nameToSet;
            if (registerNetwork) RegisterNetworkPrefab(clone);
            return clone;
        }
        /// <summary>Lets clients instantiate the prefab for what the server spawns from it.</summary>
        public static void RegisterNetworkPrefab(GameObject prefab) => (prefab.GetComponent<NetworkIdentity>() ?? prefab.AddComponent<NetworkIdentity>()).source = prefab;
    }
    public static class LanguageAPI
    {
        public const string PluginGUID = "com.bepis.r2api.language";
        internal static readonly Dictionary<string, string> tokens = new();
        public static void Add(string key, string value) => tokens[key] = value;
    }
    public static class ContentAddition
    {
        internal static readonly List<object> added = new();
        /// <summary>
        /// Only a repeat of the same object is refused here; R2API also refuses content added after
        /// the game's catalogs have loaded.
        /// </summary>
        static bool Add(object content) { if (added.Contains(content)) return false; added.Add(content); return true; }
        public static SerializableEntityStateType AddEntityState<T>(out bool wasAdded) where T : EntityState
        { wasAdded = Add(typeof(T)); return new SerializableEntityStateType(typeof(T)); }
        public static bool AddSkillDef(SkillDef skillDef) => Add(skillDef);
        public static bool AddSkillFamily(SkillFamily skillFamily) => Add(skillFamily);
        public static bool AddBody(GameObject bodyPrefab) => Add(bodyPrefab);
        public static bool AddSurvivorDef(SurvivorDef survivorDef) => Add(survivorDef);
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }
    [System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Assembly)]
    public class NetworkCompatibility : System.Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility, VersionStrictness versionStrictness) { Level = compatibility; Strictness = versionStrictness; }
        public CompatibilityLevel Level { get; }
        public VersionStrictness Strictness { get; }
    }
}
