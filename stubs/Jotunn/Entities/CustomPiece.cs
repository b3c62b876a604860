// Stand-in for Jotunn (Valheim modding library): CustomPiece. Only what the mod, the host and the tests use.
using Jotunn.Configs;
using Jotunn.Extensions;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            piecePrefab.GetOrAddComponent<Piece>();
        }

        public GameObject PiecePrefab { get; }
    }
}
