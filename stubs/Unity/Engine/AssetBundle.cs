// Stand-in for Unity's AssetBundle and Caching: a bundle made from downloaded bytes holds no assets; the cache is always ready.
namespace UnityEngine
{
    public class AssetBundle : Object
    {
        internal AssetBundle() { }

        public T LoadAsset<T>(string name) where T : Object { return null; }

        public string[] GetAllAssetNames() { return new string[0]; }

        public void Unload(bool unloadAllLoadedObjects) { }
    }

    public static class Caching
    {
        public static bool ready { get { return true; } }
        public static int expirationDelay { get; set; } = 150 * 24 * 60 * 60;

        public static bool CleanCache() { return true; }
    }
}
