// Stand-in for Unity's Resources and TextAsset: text assets are files under <app dir>/Resources, a texture
// is read from a plain-text bitmap file there when one exists, every other asset is a blank placeholder.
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
            if (typeof(T).IsAssignableFrom(typeof(TextAsset))) asset = LoadText(path, name);
            else asset = typeof(T) == typeof(Texture2D) && LoadText(path, name) is TextAsset bitmap ? Bitmap(bitmap.text, name) : Placeholder(typeof(T), name);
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

        // A plain portable bitmap ("P1", width, height, then a digit a pixel, 1 black), top row first.
        static Texture2D Bitmap(string text, string name)
        {
            string[] parts = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            int width = int.Parse(parts[1]), height = int.Parse(parts[2]);
            string bits = string.Join("", parts, 3, parts.Length - 3);
            var texture = new Texture2D(width, height) { name = name };
            for (int i = 0; i < width * height; i++) texture.SetPixel(i % width, height - 1 - i / width, bits[i] == '1' ? Color.black : Color.white);
            return texture;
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
