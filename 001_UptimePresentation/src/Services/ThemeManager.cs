/*
 * Holds a fixed table of named color palettes and swaps the application's shared brushes to one of
 * them. ApplyTheme looks up a palette by id, records it as CurrentTheme, then sends each color to
 * SetGlobalBrush under a fixed resource key. SetGlobalBrush parses the hex string into a new
 * SolidColorBrush and writes it to the application resources and to any top-level Styles that
 * already define that key. CurrentTheme changes even when Application.Current is null, but then no
 * brushes are touched.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Markup.Xaml.MarkupExtensions;
using System.Collections.Generic;
using System.Linq;

namespace Uptime.Presentation.Services;

/// <summary>
/// Each color string goes through Color.Parse, so it must be a form that accepts, such as
/// "#5cfb9c".
/// </summary>
public sealed record ThemeDefinition(
    string Id,
    string AccentColor,
    string BgColor,
    string SurfaceColor,
    string LineColor,
    string RowLineColor,
    string OutlineColor,
    string TextColor,
    string MutedColor,
    string DimColor,
    string AmberColor,
    string OrangeColor);

public static class ThemeManager
{
    public const string DefaultThemeId = "uptime-mint";

    /// <summary>
    /// Entry order matters: index 0 is both the fallback for unknown ids and the starting
    /// CurrentTheme.
    /// </summary>
    public static IReadOnlyList<ThemeDefinition> Themes { get; } = new List<ThemeDefinition>
    {
        new("uptime-mint", "#5cfb9c", "#0c1511", "#0f1c17", "#1b3328", "#143027", "#2a3a32", "#dce6e0", "#7f948b", "#57655f", "#a3e635", "#4ade80"),
        new("obsidian-core", "#4c82fb", "#0A0A0A", "#121212", "#1A1A1A", "#050505", "#2A2A2A", "#F0F0F0", "#7A7A7A", "#4A4A4A", "#FFB000", "#FF3B3B"),
        new("nord-frost", "#88C0D0", "#2E3440", "#3B4252", "#4C566A", "#434C5E", "#5B6475", "#ECEFF4", "#81A1C1", "#68788D", "#EBCB8B", "#BF616A"),
        new("tokyo-neon", "#7AA2F7", "#1A1B26", "#24283B", "#414868", "#292E42", "#414868", "#C0CAF5", "#565F89", "#414868", "#E0AF68", "#F7768E"),
        new("sepia-paper", "#704214", "#FDF6E3", "#EEE8D5", "#D9D1BE", "#E8E1CF", "#D9D1BE", "#3B3226", "#93A1A1", "#937A6B", "#B8860B", "#CD853F"),
        new("dracula-pro", "#bd93f9", "#282a36", "#44475a", "#6272a4", "#313442", "#50546e", "#f8f8f2", "#6272a4", "#44475a", "#ffb86c", "#ff5555"),
        new("cyberpunk-pink", "#FF00C1", "#0B0014", "#1A0033", "#330066", "#150029", "#4D0099", "#F3E5F5", "#B44EBF", "#660099", "#FFCE00", "#FF00FF"),
        new("solar-flare", "#E09900", "#122F32", "#1B4347", "#2E5E63", "#153A3D", "#2E5E63", "#E8F1F2", "#93A1A1", "#2E5E63", "#CB4B16", "#D33682"),
        new("hacker-green", "#00FF00", "#000000", "#0D0D0D", "#1A1A1A", "#050505", "#1A3300", "#CCFFCC", "#66B266", "#336633", "#CCCC00", "#FF0000"),
        new("light-minimal", "#0066CC", "#FFFFFF", "#F5F5F5", "#E0E0E0", "#F0F0F0", "#CCCCCC", "#1A1A1A", "#666666", "#999999", "#FFA500", "#D9534F")
    };

    /// <summary>
    /// Only the record is set here, and no brushes are applied until ApplyTheme runs.
    /// </summary>
    public static ThemeDefinition CurrentTheme { get; private set; } = Themes[0];

    public static void ApplyTheme(string themeId)
    {
        // Exact string match, with the first match winning. A null or unknown id such as "nord"
        // falls back to uptime-mint.
        var theme = Themes.FirstOrDefault(t => t.Id == themeId) ?? Themes[0];
        CurrentTheme = theme;

        if (Application.Current == null) return;

        // Update App Resources
        SetGlobalBrush("BgBrush", theme.BgColor);
        SetGlobalBrush("SurfaceBrush", theme.SurfaceColor);
        SetGlobalBrush("LineBrush", theme.LineColor);
        SetGlobalBrush("RowLineBrush", theme.RowLineColor);
        SetGlobalBrush("OutlineBrush", theme.OutlineColor);
        SetGlobalBrush("TextBrush", theme.TextColor);
        SetGlobalBrush("MutedBrush", theme.MutedColor);
        SetGlobalBrush("DimBrush", theme.DimColor);
        SetGlobalBrush("AccentBrush", theme.AccentColor);
        SetGlobalBrush("AmberBrush", theme.AmberColor);
        SetGlobalBrush("OrangeBrush", theme.OrangeColor);
        SetGlobalBrush("AccentMintBrush", theme.AccentColor);
        SetGlobalBrush("AccentGreenBrush", theme.AccentColor);
        // Accent-filled areas get background-colored text, so uptime-mint draws #0c1511 on
        // #5cfb9c.
        SetGlobalBrush("AccentTextBrush", theme.BgColor);
    }

    private static void SetGlobalBrush(string key, string colorStr)
    {
        if (Application.Current == null) return;

        // If Color.Parse throws on a bad entry, ApplyTheme stops and keeps the brushes already
        // replaced.
        var brush = new SolidColorBrush(Avalonia.Media.Color.Parse(colorStr));
        Application.Current.Resources[key] = brush;

        foreach (var style in Application.Current.Styles)
        {
            // Only keys a top-level Styles already holds are replaced, and nested or non-Styles
            // entries are skipped.
            if (style is Styles s && s.Resources.ContainsKey(key))
            {
                s.Resources[key] = brush;
            }
        }
    }
}
