/*
 * Downloads the asset bundles listed in the game settings for the running app version through
 * Unity's cache, and builds lookups so that assets can later be loaded by a short, lower-case
 * name. LoadBundles waits until the settings manager is ready, then runs LoadBundle one bundle at
 * a time for the entries whose background flag matches its argument. Each LoadBundle records its
 * bundle and maps every asset's short name to the bundle name and to the full asset path. Load
 * resolves a key through those maps, and UnloadAllBundles releases every bundle and clears the
 * singleton.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class AssetBundleLoader : MonoBehaviour
{
    /// <summary>
    /// Bundle name to loaded bundle; filled by LoadBundle and emptied by UnloadAllBundles.
    /// </summary>
    private Dictionary<string,AssetBundle> bundles;
    /// <summary>
    /// Short asset name to the name of the bundle that holds it; Dictionary.Add throws if the same
    /// short name turns up twice, even across bundles.
    /// </summary>
    private Dictionary<string,string> bundleContent;  
    /// <summary>
    /// Short asset name to the full asset path that AssetBundle.LoadAsset needs.
    /// </summary>
    private Dictionary<string,string> contentKeys;

    public static AssetBundleLoader Instance{ get; private set;}

    private void Awake()
    {
        Instance = this;
        bundles = new Dictionary<string, AssetBundle>();
        bundleContent = new Dictionary<string, string>();
        contentKeys = new Dictionary<string, string>();
    }

    public IEnumerator LoadBundles(bool backgroundBundles)
    {
        while (!GameSettingsManager.Instance.IsReady) {
            yield return new WaitForEndOfFrame();
        }

        // Only keep AssetBundles cached for 2 weeks
        Caching.expirationDelay = 60 * 60 * 24 * 14;

        string appVersion = Properties.instance.AppVersion.ToString();
        // Throws when the settings hold no bundle list under the current version string.
        if (!GameSettingsManager.Instance.GameSettings.assetBundleVersions.ContainsKey (appVersion)) {
            throw new TitanException ("No asset bundles defined for app version " + appVersion);
        }

        GameSettings.AssetBundleParameters[] allParams = GameSettingsManager.Instance.GameSettings.assetBundleVersions [appVersion];

        foreach (GameSettings.AssetBundleParameters param in allParams) {
            // Lets the caller load foreground and background bundles in separate passes over the
            // same list.
            if (param.loadInBackground != backgroundBundles)
                continue;

            // Yielding on the nested coroutine makes the bundles load one after another, in list
            // order.
            yield return StartCoroutine (LoadBundle (param));
        }
    }

    public IEnumerator LoadBundle(GameSettings.AssetBundleParameters bundleParams)
    {       
        // LoadFromCacheOrDownload needs the cache to be ready.
        while (!Caching.ready) {
            yield return new WaitForEndOfFrame ();
        }
        
        string platform = "android";
        // Example: base URL B, bundle name "ui" and version 3 give "B/android/ui_3".
        string url = string.Format(@"{0}/{1}/{2}_{3}", GameSettingsManager.Instance.GameSettings.assetBundleURL, platform, bundleParams.name, bundleParams.version);
        Debug.Log ("loading asset from " + url);
        // The version is also passed as the cache version, so a changed version downloads again
        // instead of reusing the cached copy.
        using (WWW www = WWW.LoadFromCacheOrDownload (url, bundleParams.version)) {     
            yield return www;
            if (www.error != null) {
                throw new System.Exception ("WWW download of " + bundleParams.name + " had an error:" + www.error + "\n" + url);
            }

            AssetBundle bundle = www.assetBundle;
            bundles.Add (bundleParams.name, bundle);

            string[] assetNames = bundle.GetAllAssetNames ();
                       
            for (int a = 0; a < assetNames.Length; a++) {
                // Drops the first 19 characters of the path and keeps the text before the first
                // dot. GetAllAssetNames returns lower-case paths, which is why Load lowercases its
                // key.
                string contentName = assetNames [a].Substring (19).Split (new char[]{ '.' }) [0];

                bundleContent.Add (contentName, bundleParams.name);
                contentKeys.Add (contentName, assetNames [a]);
            }      
        }
    }   

         
    public T Load<T>(string key) where T : Object
    {       
        // Returns null with a warning before any bundle is loaded; an unknown key later returns
        // null without a warning.
        if (bundles == null || bundles.Count == 0) {
            Debug.LogWarning ("Loading from asset bundles but they are not loaded yet"); 
            return null;    
        }
        key = key.ToLower ();

        if (!bundleContent.ContainsKey (key)) {            
            return null;
        }

        string bundleName = bundleContent [key];
        AssetBundle bundle = bundles [bundleName];

        string contentKey = contentKeys [key];

        return bundle.LoadAsset<T> (contentKey);
    }

    public void UnloadAllBundles()
    {
        if (bundles == null)
            return;

        foreach (AssetBundle bundle in bundles.Values) {
            bundle.Unload (true);
        }
        bundles.Clear ();
        // Instance is null after this, so code reaching Instance afterwards must handle null.
        Instance = null;
    }
}
