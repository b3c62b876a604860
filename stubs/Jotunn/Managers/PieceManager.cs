// Stand-in for Jotunn (Valheim modding library): PieceManager; registered piece prefabs reach ZNetScene when it awakes. Only what the mod, the host and the tests use.
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        private static PieceManager _instance;
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> NamedPrefabs =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");
        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

        private PieceManager()
        {
            new Harmony(Main.ModGuid).Patch(AccessTools.Method(typeof(ZNetScene), "Awake"),
                prefix: new HarmonyMethod(typeof(PieceManager), nameof(RegisterInZNetScene)));
        }

        public static PieceManager Instance => _instance ?? (_instance = new PieceManager());

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || customPiece.PiecePrefab == null || GetPiece(customPiece.PiecePrefab.name) != null)
                return false;
            _pieces.Add(customPiece);
            return true;
        }

        public CustomPiece GetPiece(string pieceName)
        {
            return _pieces.Find(piece => piece.PiecePrefab != null && piece.PiecePrefab.name == pieceName);
        }

        public void RemovePiece(string pieceName)
        {
            CustomPiece piece = GetPiece(pieceName);
            if (piece == null) return;
            _pieces.Remove(piece);
            if (ZNetScene.instance == null) return;
            ZNetScene.instance.m_prefabs.Remove(piece.PiecePrefab);
            NamedPrefabs(ZNetScene.instance).Remove(pieceName.GetStableHashCode());
        }

        /// <summary>
        /// In this stub, pieces reach only ZNetScene.m_prefabs and their PieceConfig is ignored.
        /// Jotunn, by contrast, also adds each piece to the piece table and category named in its
        /// config.
        /// </summary>
        private static void RegisterInZNetScene(ZNetScene __instance)
        {
            Instance._pieces.RemoveAll(piece => piece.PiecePrefab == null);
            foreach (CustomPiece piece in Instance._pieces)
            {
                if (!__instance.m_prefabs.Contains(piece.PiecePrefab)) __instance.m_prefabs.Add(piece.PiecePrefab);
            }
        }
    }
}
