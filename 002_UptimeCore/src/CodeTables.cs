namespace App.GeneratedRegexes;

/// <summary>
/// The string table behind <see cref="Uptime.Core.Localizer"/>: language code, then key, then
/// text. Each row gives one key's Italian, English and Russian text; "it" comes first because it
/// is the starting language, and the order here is the order ToggleNext walks.
/// </summary>
public static class CodeTables
{
    private static readonly (string Key, string It, string En, string Ru)[] Rows =
    [
    ];

    public static IReadOnlyDictionary<string, Dictionary<string, string>> NestedMappings { get; } = Build();

    private static Dictionary<string, Dictionary<string, string>> Build()
    {
        var it = new Dictionary<string, string>();
        var en = new Dictionary<string, string>();
        var ru = new Dictionary<string, string>();
        foreach (var row in Rows)
        {
            it.Add(row.Key, row.It);
            en.Add(row.Key, row.En);
            ru.Add(row.Key, row.Ru);
        }

        return new Dictionary<string, Dictionary<string, string>> { ["it"] = it, ["en"] = en, ["ru"] = ru };
    }
}
