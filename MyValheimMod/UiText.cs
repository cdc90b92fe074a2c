/*
 * Translates Portuguese interface strings to English when English is selected. The Portuguese text
 * itself is the lookup key. Text is the entry point: it checks the language setting, loads
 * Translations/English.json into an ordinal dictionary the first time it is needed, and otherwise
 * returns its input unchanged. The loaded flag is reset when the plugin rebinds, when the language
 * changes in the menu, or when a reload is requested, so the next lookup reads the file again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace MyValheimMod;

public static class UiText
{
    [Serializable]
    public class Entry
    {
        public string original;
        public string translation;
    }

    [Serializable]
    public class Catalog
    {
        public Entry[] entries;
    }

    /// <summary>
    /// Ordinal comparison means keys must match the source strings exactly, including case and
    /// accents.
    /// </summary>
    private static readonly Dictionary<string, string> words = new Dictionary<string, string>(StringComparer.Ordinal);
    private static ConfigEntry<string> language;
    private static MjolnirPlugin configured;
    private static string loaded;
    private static void Init()
    {
        MjolnirPlugin active = MjolnirPlugin.Active;
        // Binds again only when the active plugin instance changes. Until a plugin is active,
        // language stays null and Text returns Portuguese.
        if (!active || configured == active) return;
        configured = active;
        language = active.Config.Bind(
            "General",
            "Language",
            "Auto",
            new ConfigDescription(
                "HUD and F9 menu language. English.json is editable; empty or missing translations use Portuguese.",
                new AcceptableValueList<string>(new string[3]
                {
                    "Auto",
                    "English",
                    "Portuguese"
                })));
        loaded = null;
    }

    private static bool English()
    {
        Init();
        if (language == null) return false;
        if (language.Value == "English") return true;
        if (language.Value == "Portuguese") return false;
        // Auto follows the game's selected language and falls back to Portuguese when Localization
        // is not ready.
        return Localization.instance != null && Localization.instance.GetSelectedLanguage() == "English";
    }

    private static void Load()
    {
        words.Clear();
        try
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(MjolnirPlugin).Assembly.Location), "Translations", "English.json");
            if (!File.Exists(path)) return;
            // Files over 1 MB are rejected through the catch below, leaving no translations.
            if (new FileInfo(path).Length > 1048576L) throw new Exception("Translation exceeds 1 MB");
            Catalog catalog = JsonUtility.FromJson<Catalog>(File.ReadAllText(path));
            if (catalog?.entries == null) throw new Exception("Missing entries array");
            foreach (Entry entry in catalog.entries)
            {
                // Entries with an empty source or translation are skipped, so those strings stay
                // in Portuguese. For duplicate sources, the last entry wins.
                if (entry != null && !string.IsNullOrEmpty(entry.original) && !string.IsNullOrEmpty(entry.translation)) words[entry.original] = entry.translation;
            }
        }
        catch (Exception ex)
        {
            // Any failure discards everything read so far, so a partly parsed file never mixes
            // with the fallback.
            words.Clear();
            Debug.LogWarning("[Mjolnir] English.json: " + ex.Message);
        }
    }

    public static string Text(string text)
    {
        if (text == null || !English()) return text;
        // The file is read once per reset of loaded, not on every lookup.
        if (loaded != "English") { loaded = "English"; Load(); }
        return words.TryGetValue(text, out string translated) ? translated : text;
    }

    public static void DrawSettings()
    {
        Init();
        if (language == null) return;
        GUILayout.Space(10);
        GUILayout.Label("IDIOMA / LANGUAGE");
        // Toolbar index 0 is Auto, 1 is English and 2 is Portuguese. The two arrays below must
        // keep this order.
        int current = language.Value == "English" ? 1 : language.Value == "Portuguese" ? 2 : 0;
        int selected = GUILayout.Toolbar(current, new string[] { "Auto", "English", "Portugues" });
        // Saves the config right away and clears loaded, so the next Text call reloads if the new
        // choice is English.
        if (selected != current) { language.Value = new string[] { "Auto", "English", "Portuguese" }[selected]; loaded = null; configured.Config.Save(); }
        if (GUILayout.Button("Recarregar traducao / Reload translation")) { loaded = null; Load(); }
        GUILayout.Label("Translations/English.json | Edite apenas translation / Edit translation values only.");
    }
}
