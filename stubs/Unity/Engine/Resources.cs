// Stand-in for Unity's Resources and TextAsset: text assets are files under <app dir>/Resources, every other asset type a blank placeholder.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        public string text { get; internal set; }
    }

    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();

        // The same asset comes back for the same path and type, as Unity does; a missing text file gives null.
        public static T Load<T>(string path) where T : Object
        {
            var key = (path, typeof(T));
            if (loaded.TryGetValue(key, out Object asset) && asset != null) return (T)asset;
            string name = path.Substring(path.LastIndexOf('/') + 1);
            asset = typeof(T).IsAssignableFrom(typeof(TextAsset)) ? LoadText(path, name) : Placeholder(typeof(T), name);
            if (asset != null) loaded[key] = asset;
            return asset as T;
        }

        static TextAsset LoadText(string path, string name)
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path.Replace('/', Path.DirectorySeparatorChar));
            string dir = Path.GetDirectoryName(file);
            if (!Directory.Exists(dir)) return null;
            foreach (string candidate in Directory.GetFiles(dir))
            {
                if (candidate.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(Path.GetFileNameWithoutExtension(candidate), name, StringComparison.OrdinalIgnoreCase)) continue;
                return new TextAsset { name = name, text = File.ReadAllText(candidate) };
            }
            return null;
        }

        static Object Placeholder(Type type, string name)
        {
            if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
            {
                var go = new GameObject(name);
                go.isAsset = true;
                if (type == typeof(GameObject)) return go;
                return go.AddComponent(type);
            }
            if (type.IsAbstract || type == typeof(Object)) return null;
            var asset = (Object)Activator.CreateInstance(type, true);
            asset.name = name;
            return asset;
        }
    }
}
