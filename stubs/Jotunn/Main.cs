// Stand-in for Jotunn (Valheim modding library): Jotunn.Main. Only what the mod, the host and the tests use.
namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}
