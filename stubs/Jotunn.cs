// Stand-in for the Jotunn modding library (Jotunn, Jotunn.Managers, Jotunn.Entities, Jotunn.Configs, Jotunn.Utils, Jotunn.Extensions): prefabs, pieces, localization and config attributes; its icon renderer is a blank-sprite stand-in.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main { public const string ModGuid = "com.jotunn.jotunn"; }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness) { EnforceModOnClients = level; EnforceSameVersion = strictness; }
    }
}

namespace Jotunn.Configs
{
    /// <summary>How the configuration manager shows a setting; admin-only settings are synced from the server.</summary>
    public sealed class ConfigurationManagerAttributes { public bool IsAdminOnly; }
}

namespace Jotunn.Extensions
{
    /// <summary>The plugin imports this namespace but calls none of its extensions.</summary>
    internal static class ImportedNamespace { }
}

namespace Jotunn.Entities
{
    public sealed class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
        public bool FixReference { get; }
        /// <summary>The piece table categories the piece is listed under.</summary>
        public string[] Usage { get; set; } = Array.Empty<string>();
        public CustomPiece(GameObject piecePrefab, string pieceTable, bool fixReference)
        {
            PiecePrefab = piecePrefab; Piece = piecePrefab.GetComponent<Piece>(); PieceTable = pieceTable; FixReference = fixReference;
        }
    }

    public sealed class CustomLocalization
    {
        /// <summary>Adds words for a language; the game's current language takes them.</summary>
        public void AddTranslation(string language, Dictionary<string, string> words)
        {
            if (language != Localization.instance.m_language) return;
            foreach (var word in words) Localization.instance.AddWord(word.Key, word.Value);
        }
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        GameObject container;

        internal void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name) =>
            prefabs.TryGetValue(name, out var prefab) && prefab ? prefab : ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;

        /// <summary>Copies a prefab under an inactive holder, so the clone is inactive in hierarchy and never wakes.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject original)
        {
            if (!container) { container = new GameObject("_JotunnPrefabs"); container.SetActive(false); }
            var clone = UnityEngine.Object.Instantiate(original, container.transform);
            clone.name = name;
            prefabs[name] = clone;
            return clone;
        }
    }

    public sealed class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        /// <summary>Lists the piece in its piece table under its category; a table that already lists the name refuses it.</summary>
        public bool AddPiece(CustomPiece piece)
        {
            var table = PrefabManager.Instance.GetPrefab("_" + piece.PieceTable + "PieceTable");
            var pieces = table ? table.GetComponent<PieceTable>().m_pieces : null;
            if (pieces == null || pieces.Exists(p => p && p.name == piece.PiecePrefab.name)) return false;
            if (piece.Usage.Length > 0 && Enum.TryParse(piece.Usage[0], out Piece.PieceCategory category)) piece.Piece.m_category = category;
            pieces.Add(piece.PiecePrefab);
            return true;
        }
    }

    public sealed class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);
        /// <summary>Stand-in for the icon renderer: a blank sprite named after the model.</summary>
        public Sprite Render(GameObject target, Quaternion rotation) => new Sprite { name = target.name + "_icon" };
    }

    public sealed class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        readonly CustomLocalization localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => localization;
    }
}
