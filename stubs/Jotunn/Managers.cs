// Plain stand-in for Jotunn's managers (PrefabManager, PieceManager, GUIManager), written from Hearthfolk's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Raised by the host's part once the game's prefabs exist (see RaiseVanillaPrefabsAvailable).</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>
        /// The host's part calls this once ZNetScene and ObjectDB hold the game's prefabs: prefabs added
        /// earlier go into the current ZNetScene, then the event's handlers run.
        /// </summary>
        public static void RaiseVanillaPrefabsAvailable()
        {
            foreach (var prefab in Instance._prefabs.Values) if (prefab != null) RegisterInScene(prefab);
            OnVanillaPrefabsAvailable?.Invoke();
        }

        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private GameObject _container;

        /// <summary>Inactive parent of every clone, so a clone's Awake does not run until it is instantiated.</summary>
        private Transform Container
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("Jotunn_PrefabContainer");
                    _container.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_container);
                }
                return _container.transform;
            }
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var original = GetPrefab(baseName);
            if (original == null)
            {
                Logger.LogWarning($"Failed to clone prefab {name}: base prefab {baseName} not found");
                return null;
            }
            var clone = UnityEngine.Object.Instantiate(original, Container);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null) return;
            if (_prefabs.TryGetValue(prefab.name, out var existing) && existing != null && existing != prefab)
            {
                Logger.LogWarning($"Prefab {prefab.name} already exists");
                return;
            }
            if (prefab.transform.parent == null) prefab.transform.SetParent(Container, false);
            _prefabs[prefab.name] = prefab;
            RegisterInScene(prefab);
        }

        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_prefabs.TryGetValue(name, out var prefab) && prefab != null) return prefab;
            return FindGamePrefab(name);
        }

        private static GameObject FindGamePrefab(string name)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(name);
            return prefab;
        }

        private static void RegisterInScene(GameObject prefab)
        {
            var scene = ZNetScene.instance;
            if (scene == null) return;
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
        }
    }

    public sealed class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

        public CustomPiece GetPiece(string name) => _pieces.FirstOrDefault(p => p.PiecePrefab != null && p.PiecePrefab.name == name);

        /// <summary>
        /// Of the config this stub uses only Requirements and PieceTable; Jotunn also puts Name,
        /// Description, Icon and Category on the piece.
        /// </summary>
        public bool AddPiece(CustomPiece piece)
        {
            _pieces.RemoveAll(p => p.PiecePrefab == null);
            if (piece?.PiecePrefab == null || _pieces.Any(p => p.PiecePrefab.name == piece.PiecePrefab.name)) return false;
            ApplyRequirements(piece);
            _pieces.Add(piece);
            PrefabManager.Instance.AddPrefab(piece.PiecePrefab);
            // The table is looked up only now, so a piece added before ObjectDB holds its table is
            // never put on one in this stub.
            var table = FindPieceTable(piece.PieceConfig?.PieceTable);
            if (table != null && !table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
            return true;
        }

        /// <summary>The build table of the ObjectDB item whose prefab or table has this name.</summary>
        private static PieceTable FindPieceTable(string name)
        {
            if (string.IsNullOrEmpty(name) || ObjectDB.instance == null) return null;
            foreach (var item in ObjectDB.instance.m_items)
            {
                var table = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (table != null && (item.name == name || table.name == name)) return table;
            }
            return null;
        }

        private static void ApplyRequirements(CustomPiece piece)
        {
            var component = piece.PiecePrefab.GetComponent<Piece>();
            var requirements = piece.PieceConfig?.Requirements;
            if (component == null || requirements == null) return;
            // Each item is looked up now and one not found is left out without a warning;
            // AmountPerLevel is not copied, though Jotunn sets it as m_amountPerLevel.
            component.m_resources = requirements
                .Select(r => new Piece.Requirement
                {
                    m_resItem = PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>(),
                    m_amount = r.Amount,
                    m_recover = r.Recover
                })
                .Where(r => r.m_resItem != null)
                .ToArray();
        }
    }

    public static class GUIManager
    {
        private static int s_blocks;

        /// <summary>Each true adds a block and each false removes one; input is blocked while any remain.</summary>
        public static void BlockInput(bool block)
        {
            if (block) s_blocks++;
            else if (s_blocks > 0) s_blocks--;
        }

        public static bool IsInputBlocked => s_blocks > 0;
    }
}
