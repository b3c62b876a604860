// Stand-in for Jotunn (Valheim modding library): PieceConfig. Only what the mod, the host and the tests use.
namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string PieceTable { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
    }
}
