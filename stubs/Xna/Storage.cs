// Stand-in for the storage namespace (Microsoft.Xna.Framework.Storage): the game only imports it.
namespace Microsoft.Xna.Framework.Storage
{
    internal static class StorageNamespace
    {
    }
}
