/*
 * Exercises the shared Localizer singleton: key lookup with English fallback, the «key» marker for
 * missing rows, upper-casing of caps. keys, formatting, the choice of plural key, and the language
 * cycle with its change notifications. Instance and StringTable are static and shared, so each
 * test restores whatever it changes.
 */
using Uptime.Core;

namespace Uptime.Tests.Core;

public class LocalizerTests
{
    private static readonly Localizer L = Localizer.Instance;

    [Fact]
    public void Lookup_falls_back_to_english_then_shows_the_key_and_upper_cases_caps_keys()
    {
        // Rows only for this test: one key that only English has, one caps. key.
        StringTable.ByLanguage["en"]["test.englishOnly"] = "English only";
        // These rows go into the process-wide table, so the finally block removes them. Without
        // that, they would leak into other tests.
        StringTable.ByLanguage["it"]["caps.test"] = "perché sì";
        try
        {
            L.Language = Localizer.IT;
            Assert.Equal("Stabilità", L["nav.stability"]);
            Assert.Equal("English only", L["test.englishOnly"]);
            Assert.Equal("«no.such.key»", L["no.such.key"]);
            Assert.Equal("PERCHÉ SÌ", L["caps.test"]);
            Assert.Equal("Destinazione: 127.0.0.1", L.Format("stability.network.target", "127.0.0.1"));
        }
        finally
        {
            StringTable.ByLanguage["en"].Remove("test.englishOnly");
            StringTable.ByLanguage["it"].Remove("caps.test");
        }
    }

    [Fact]
    public void Plural_takes_one_only_for_exactly_one()
    {
        // No item rows exist, so the chosen key shows inside the missing-key marker: 1 picks
        // ".one" and 0 picks ".other".
        Assert.Equal("1 «item.one»", L.Plural(1, "item"));
        Assert.Equal("0 «item.other»", L.Plural(0, "item"));
    }

    [Fact]
    public void ToggleNext_walks_it_en_ru_and_a_change_is_announced_once()
    {
        L.Language = Localizer.IT;
        var names = new List<string?>();
        var changes = 0;
        void OnChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e) => names.Add(e.PropertyName);
        void OnLanguage(object? s, EventArgs e) => changes++;
        L.PropertyChanged += OnChanged;
        L.LanguageChanged += OnLanguage;
        try
        {
            L.ToggleNext();
            Assert.Equal(Localizer.EN, L.Language);
            L.ToggleNext();
            Assert.Equal(Localizer.RU, L.Language);
            // Switching the language also sets the current culture.
            Assert.Equal("ru", System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName);
            L.ToggleNext();
            Assert.Equal(Localizer.IT, L.Language);
            Assert.Equal(3, changes);
            // Each switch raises Language and then "Item[]", the indexer's name, so bindings on
            // L[...] refresh.
            Assert.Equal(new[] { "Language", "Item[]" }, names.Take(2));

            // Setting the language it already has raises nothing, and an unsupported code is
            // ignored, so the count stays at three.
            L.Language = Localizer.IT;
            L.Language = "fr";
            Assert.Equal(3, changes);
            Assert.Equal(Localizer.IT, L.Language);
        }
        finally
        {
            L.PropertyChanged -= OnChanged;
            L.LanguageChanged -= OnLanguage;
            L.Language = Localizer.IT;
        }
    }
}
