using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Loads assets by path: from the loaded asset bundles when one holds the asset, else from
/// Resources. Found assets are cached by type and path until ClearCache.
/// </summary>
public class ResourceLoader
{
    private static ResourceLoader instance;

    public static ResourceLoader Instance
    {
        get { return instance ?? (instance = new ResourceLoader()); }
    }

    private readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();

    public T Load<T>(string path) where T : Object
    {
        string key = typeof(T).Name + ":" + path;
        Object cached;
        // A cached asset destroyed since (bundles unloaded) compares equal to null and is loaded again.
        if (cache.TryGetValue(key, out cached) && cached != null)
        {
            return (T)cached;
        }

        T asset = null;
        if (AssetBundleLoader.Instance != null)
        {
            asset = AssetBundleLoader.Instance.Load<T>(path);
        }
        if (asset == null)
        {
            asset = Resources.Load<T>(path);
        }
        if (asset != null)
        {
            cache[key] = asset;
        }
        return asset;
    }

    public bool Exists<T>(string path) where T : Object
    {
        return Load<T>(path) != null;
    }

    public void ClearCache()
    {
        cache.Clear();
    }
}
