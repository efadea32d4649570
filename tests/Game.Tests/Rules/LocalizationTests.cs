/*
 * Builds a LocalizationController on a fresh World, with an optional saved and an optional forced
 * language. Checks which language it picks and what Localize returns from the one-column English
 * table.
 */
using UnityEngine;
using Xunit;

/// <summary>LocalizationController on the table shipped in src/Resources (one column, English).</summary>
public class LocalizationTests
{
    private static LocalizationController Create(string savedLanguage, string forcedLanguage)
    {
        World.Reset();
        if (savedLanguage != null) PlayerPrefs.SetString("Language", savedLanguage);
        GameObject common = new GameObject("Common");
        // The object stays inactive while the component is added and set up. Unity therefore runs
        // its Awake only at SetActive(true), after forceLanguage and language are in place.
        common.SetActive(false);
        LocalizationController localization = common.AddComponent<LocalizationController>();
        localization.forceLanguage = forcedLanguage != null;
        // Without a forced language, the component's default is kept.
        localization.language = forcedLanguage ?? localization.language;
        common.SetActive(true);
        return localization;
    }

    [Theory]
    [InlineData(null, null, "ENGLISH")]
    [InlineData("german", null, "GERMAN")]
    [InlineData("german", "FRENCH", "FRENCH")]
    public void TheLanguageIsTheForcedOneElseTheSavedOneAndMissingTextsFallBackToTheFirstColumn(string saved, string forced, string language)
    {
        // A saved "german" comes back upper-cased as GERMAN. Neither it nor FRENCH is in the
        // table, yet texts still come from the English column.
        LocalizationController localization = Create(saved, forced);
        Assert.Equal(new[] { "ENGLISH" }, LocalizationController.languages);
        Assert.Equal(language, localization.language);
        Assert.Equal("Reload", localization.Localize("ERRORWINDOW_RELOAD_BUTTON"));
        Assert.Equal("Something went wrong.\n{0}\n{1}", localization.Localize("ERRORWINDOW_ERROR"));
    }

    [Fact]
    public void UnknownKeysAndSwitchedOffLocalizationShowTheKey()
    {
        LocalizationController localization = Create(null, null);
        Assert.False(localization.Exists("No_Such_Key"));
        Assert.Equal("No_Such_Key", localization.Localize("No_Such_Key"));
        Assert.True(localization.Exists("ERRORWINDOW_RELOAD_BUTTON"));
        // With localization switched off, even a known key is returned as it is.
        localization.useLocalization = false;
        Assert.Equal("ERRORWINDOW_RELOAD_BUTTON", localization.Localize("ERRORWINDOW_RELOAD_BUTTON"));
    }
}
