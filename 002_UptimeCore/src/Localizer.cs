using System.ComponentModel;
using System.Globalization;

namespace Uptime.Core;

/// <summary>
/// String lookup singleton. Strings are indexed by slash-less
/// dotted keys such as <c>"status.long.up"</c> and <c>"settings.title"</c>.
/// </summary>
public sealed class Localizer : INotifyPropertyChanged
{
    public const string IT = "it";
    public const string EN = "en";
    public const string RU = "ru";

    // Page names the main window navigates by.
    public const string Monitor = "Monitor";
    public const string Stability = "Stability";
    public const string Operations = "Operations";
    public const string Wallpapers = "Wallpapers";
    public const string Settings = "Settings";

    public static Localizer Instance { get; } = new Localizer();

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? LanguageChanged;

    /// <summary>Returns the list of supported language codes.</summary>
    public IReadOnlyCollection<string> Languages => StringTable.ByLanguage.Keys.ToArray();

    /// <summary>
    /// The starting language is applied to the current thread's culture as soon as Instance is
    /// first used.
    /// </summary>
    private string _language = "it";

    private Localizer()
    {
        var c = CultureInfo.GetCultureInfo(_language);
        CultureInfo.CurrentCulture = c;
        CultureInfo.CurrentUICulture = c;
    }

    public string Language
    {
        get => _language;
        set
        {
            // Unknown codes and the current language are ignored without raising any event.
            if (!StringTable.ByLanguage.ContainsKey(value) || value == _language) return;
            _language = value;
            var c = Culture;
            CultureInfo.CurrentCulture = c;
            CultureInfo.CurrentUICulture = c;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Language"));
            // "Item[]" tells bindings on the indexer to re-read every key in the new language.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            LanguageChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public CultureInfo Culture => CultureInfo.GetCultureInfo(_language);

    /// <summary>Returns the localized string for <paramref name="key"/>, falling back to
    /// English. Unknown keys are returned as <c>«key»</c>; keys with the upper-case
    /// prefix are returned in upper case.</summary>
    public string this[string key]
    {
        get
        {
            // The current language is tried first, then English, then «key» is returned so missing
            // strings show up on screen.
            if (!StringTable.ByLanguage[_language].TryGetValue(key, out var v) &&
                !StringTable.ByLanguage["en"].TryGetValue(key, out v))
                return $"«{key}»";
            // Upper-casing uses the language's culture rules.
            return key.StartsWith("caps.", StringComparison.Ordinal) ? v.ToUpper(Culture) : v;
        }
    }

    /// <summary>
    /// Numbers and dates follow the current language. A missing key formats «key» instead.
    /// </summary>
    public string Format(string key, params object[] args) =>
        string.Format(Culture, this[key], args);

    /// <summary>
    /// Only n == 1 takes ".one", so 0 and negatives take ".other". Plural(3, "x") gives "3 "
    /// followed by the "x.other" string.
    /// </summary>
    public string Plural(int n, string baseKey) =>
        $"{n} {this[n == 1 ? baseKey + ".one" : baseKey + ".other"]}";

    public void ToggleNext()
    {
        var keys = StringTable.ByLanguage.Keys.ToList();
        // The index wraps past the last language, and a current language absent from the table
        // gives index 0.
        Language = keys[(keys.IndexOf(_language) + 1) % keys.Count];
    }

    /// <summary>Programmatically swap language, e.g. for the launcher or settings window.</summary>
    public void SetLanguage(string language) => Language = language;
}
