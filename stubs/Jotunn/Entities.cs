// Plain stand-in for Jotunn's custom entities (CustomPiece), written from Hearthfolk's calls.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>A piece cloned from a base game prefab, with the config it is registered with.</summary>
    public class CustomPiece
    {
        public CustomPiece(string name, string baseName, PieceConfig config)
        {
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            PieceConfig = config;
        }

        public GameObject PiecePrefab { get; }
        internal PieceConfig PieceConfig { get; }
    }
}
