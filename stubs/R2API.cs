// Stand-in for R2API (LanguageAPI, PrefabAPI, R2API.Utils' NetworkCompatibility), the modding API library,
// which can't be had here, and for the game's RoR2.Language that LanguageAPI feeds.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace R2API
{
    public static partial class LanguageAPI
    {
        public const string PluginGUID = "com.bepis.r2api.language";
        /// <summary>Adds (or replaces) the text of a token, read back through RoR2.Language.GetString.</summary>
        public static void Add(string token, string text) => RoR2.Language.strings[token] = text;
    }

    public static partial class PrefabAPI
    {
        public const string PluginGUID = "com.bepis.r2api.prefab";
        static GameObject holder;
        /// <summary>A copy of the object that acts as a prefab: it sits under an inactive holder kept across
        /// scenes, so its components do not wake or update until it is instantiated. The stand-in UNet needs no
        /// prefab registration, so registerNetwork changes nothing.</summary>
        public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (!holder) { holder = new GameObject("PrefabAPI prefabs"); holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder); }
            var clone = UnityEngine.Object.Instantiate(g, holder.transform); clone.name = nameToSet; return clone;
        }
    }
}
namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public partial class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness versionStrictness = VersionStrictness.EveryoneNeedSameModVersion) { }
    }
}
namespace RoR2
{
    /// <summary>The game's language table: token to text, filled by LanguageAPI.Add.</summary>
    public partial class Language
    {
        internal static readonly Dictionary<string, string> strings = new();
        /// <summary>The text of a token; an unknown token is returned as it is.</summary>
        public static string GetString(string token) => token != null && strings.TryGetValue(token, out var text) ? text : token;
    }
}
