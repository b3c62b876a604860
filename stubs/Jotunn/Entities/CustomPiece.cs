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
            Piece = piecePrefab.GetOrAddComponent<Piece>();
            FixReference = fixReference;
            PieceTable = pieceConfig.PieceTable;
            Category = pieceConfig.Category;
            pieceConfig.Apply(Piece);
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public bool FixReference { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
    }
}
