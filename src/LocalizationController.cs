using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Key-to-text table of the game, read from the text asset Resources/Localization: tab-separated
/// lines, the first one "KEY" followed by the language names, then one line a key with a text per
/// language ("\n" in a text stands for a line break). Sits on the Common object with Properties.
/// </summary>
public class LocalizationController : MonoBehaviour
{
    public static LocalizationController instance;

    // Language names in table column order, e.g. "ENGLISH".
    public static List<string> languages = new List<string>();

    // Current language; with forceLanguage set, the one given here is kept instead of the player's.
    public string language = "ENGLISH";
    public bool forceLanguage;
    // Off, Localize shows the keys themselves, to find where a text comes from.
    public bool useLocalization = true;
    // Live builds set this off. The table shipped in Resources is the only one this client reads,
    // so both settings load it.
    public bool forceLocal;

    public bool loaded { get; private set; }

    private Dictionary<string, string[]> texts;

    internal void Awake()
    {
        instance = this;
        Load();
        if (!forceLanguage)
        {
            string system = Application.systemLanguage.ToString().ToUpper();
            language = PlayerPrefs.GetString("Language", languages.Contains(system) ? system : language).ToUpper();
        }
    }

    private void Load()
    {
        texts = new Dictionary<string, string[]>();
        languages.Clear();
        TextAsset table = Resources.Load<TextAsset>("Localization");
        if (table == null)
        {
            Debug.LogError("Localization table missing in Resources");
        }
        else
        {
            string[] lines = table.text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string[] columns = lines[i].TrimEnd('\r').Split('\t');
                if (i == 0)
                {
                    for (int c = 1; c < columns.Length; c++)
                    {
                        languages.Add(columns[c].Trim().ToUpper());
                    }
                    continue;
                }
                if (columns.Length < 2 || columns[0].Length == 0)
                {
                    continue;
                }
                string[] values = new string[columns.Length - 1];
                for (int c = 1; c < columns.Length; c++)
                {
                    values[c - 1] = columns[c].Replace("\\n", "\n");
                }
                texts[columns[0]] = values;
            }
        }
        loaded = true;
    }

    public bool Exists(string key)
    {
        return Lookup(key) != null;
    }

    /// <summary>
    /// Text of key in the current language, else in the table's first language, else the key.
    /// </summary>
    public string Localize(string key)
    {
        if (!useLocalization)
        {
            return key;
        }
        return Lookup(key) ?? key;
    }

    private string Lookup(string key)
    {
        if (texts == null)
        {
            Load();
        }
        string[] values;
        if (key == null || !texts.TryGetValue(key, out values))
        {
            return null;
        }
        int column = languages.IndexOf(language);
        if (column >= 0 && column < values.Length && values[column].Length > 0)
        {
            return values[column];
        }
        return values[0].Length > 0 ? values[0] : null;
    }
}
