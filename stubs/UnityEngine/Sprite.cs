// Stand-in for UnityEngine (Unity engine): Sprite, only as a type (message icons); nothing is drawn. Only what the mod, the host and the tests use.
namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }
    }
}
