/*
 * Writes a Rainmeter skin file into the user's Documents folder that shows values the app keeps in
 * a state file. One WebParser measure re-reads that file on each update and captures five fields
 * with a regular expression, and five child measures each pick one field by capture index. Label
 * and value meters are emitted only for the rows whose flags are set, stacked 22 pixels apart
 * under a title, and the background height follows the row count. The state file must hold
 * Uptime=, Health=, Power=, Battery= and Spotify= lines in that order, each ending with a line
 * break, or nothing matches. The method returns the skin folder.
 */
using System;
using System.IO;
using System.Linq;
using Uptime.Core;

namespace Uptime.Presentation.Services;

public static class RainmeterSkinExporter
{
    public static string GetSkinDirectory() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Rainmeter",
            "Skins",
            "Uptime");

    public static string CreateSkin(string stateIniPath,
        bool includeUptime, bool includeHealth, bool includePower,
        bool includeBattery, bool includeSpotify)
    {
        string dir = GetSkinDirectory();
        // Does nothing when the folder already exists.
        Directory.CreateDirectory(dir);

        // Any existing skin file at this path is overwritten on every call.
        string iniPath = Path.Combine(dir, "Uptime.ini");

        string normalizedPath = "File://" + stateIniPath.Replace('\\', '/');

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("[Rainmeter]");
        // The skin updates every 500 ms, and UpdateRate=1 below makes the parent measure re-read
        // the file on each of those updates.
        sb.AppendLine("Update=500");
        sb.AppendLine("BackgroundMode=2");
        sb.AppendLine("SolidColor=16,16,16,220");
        sb.AppendLine();
        sb.AppendLine("[Metadata]");
        sb.AppendLine("Name=Uptime Desktop Monitor");
        sb.AppendLine("Author=Uptime");
        sb.AppendLine("Version=1.0.0");
        sb.AppendLine("Info=Live system monitor for Uptime");
        sb.AppendLine();
        sb.AppendLine("[Variables]");
        sb.AppendLine("AccentColor=144,202,255");
        sb.AppendLine("ForeColor=255,255,255,255");
        sb.AppendLine("WarnColor=255,181,71,255");
        sb.AppendLine("DimColor=255,255,255,140");
        sb.AppendLine("FontName=Segoe UI");
        sb.AppendLine("RowHeight=22");
        sb.AppendLine();

        sb.AppendLine("[MeasureUptimeState]");
        sb.AppendLine("Measure=WebParser");
        sb.AppendLine($"URL={normalizedPath}");
        // The U flag makes each (.*) ungreedy, so each field stops at the first line break; the
        // fifth group also needs a line break after it.
        sb.AppendLine("RegExp=(?siU)Uptime=(.*)[\\r\\n]+Health=(.*)[\\r\\n]+Power=(.*)[\\r\\n]+Battery=(.*)[\\r\\n]+Spotify=(.*)[\\r\\n]");
        sb.AppendLine("UpdateRate=1");
        // After each parse, all meters are updated and redrawn so the new values show at once.
        sb.AppendLine("FinishAction=[!UpdateMeter *][!Redraw]");
        sb.AppendLine();

        sb.AppendLine("[MeasureUptime]");
        sb.AppendLine("Measure=WebParser");
        // A child measure names the parent in URL and takes its capture group by StringIndex; this
        // is group 1, the uptime field.
        sb.AppendLine("URL=[MeasureUptimeState]");
        sb.AppendLine("StringIndex=1");
        sb.AppendLine();

        sb.AppendLine("[MeasureHealth]");
        sb.AppendLine("Measure=WebParser");
        sb.AppendLine("URL=[MeasureUptimeState]");
        sb.AppendLine("StringIndex=2");
        sb.AppendLine();

        sb.AppendLine("[MeasurePower]");
        sb.AppendLine("Measure=WebParser");
        sb.AppendLine("URL=[MeasureUptimeState]");
        sb.AppendLine("StringIndex=3");
        sb.AppendLine();

        sb.AppendLine("[MeasureBattery]");
        sb.AppendLine("Measure=WebParser");
        sb.AppendLine("URL=[MeasureUptimeState]");
        sb.AppendLine("StringIndex=4");
        sb.AppendLine();

        sb.AppendLine("[MeasureSpotify]");
        sb.AppendLine("Measure=WebParser");
        sb.AppendLine("URL=[MeasureUptimeState]");
        sb.AppendLine("StringIndex=5");
        // An empty fifth field is shown as "-".
        sb.AppendLine("Substitute=\"\":\"-\"");
        sb.AppendLine();

        // The first row starts at 38, below the title at Y=16.
        int y = 38;
        int rowCount = 0;
        if (includeUptime)  rowCount++;
        if (includeHealth)  rowCount++;
        if (includePower)   rowCount++;
        if (includeBattery) rowCount++;
        if (includeSpotify) rowCount++;
        // Height is 48 plus 22 per row, but at least 64: three rows give 48+66=114, one row gives
        // 70, and zero rows give 48, which is raised to 64.
        int totalHeight = System.Math.Max(64, 48 + rowCount * 22);

        sb.AppendLine("[MeterBg]");
        sb.AppendLine("Meter=Shape");
        sb.AppendLine($"Shape=Rectangle 0,0,260,{totalHeight} | Fill Color 16,16,16,220 | StrokeWidth 0");
        sb.AppendLine();

        sb.AppendLine("[MeterTitle]");
        sb.AppendLine("Meter=String");
        sb.AppendLine("X=16");
        sb.AppendLine("Y=16");
        sb.AppendLine("FontFace=#FontName#");
        sb.AppendLine("FontSize=9");
        sb.AppendLine("StringStyle=Bold");
        sb.AppendLine("FontColor=#ForeColor#");
        sb.AppendLine("AntiAlias=1");
        sb.AppendLine("Text=UPTIME");
        sb.AppendLine();

        // Rows keep this fixed order, and each included row pushes the next one down by 22.
        if (includeUptime)  { WriteRow(sb, "MeterUptime",  "Uptime",  "[MeasureUptime]",   y, highlight: true);  y += 22; }
        if (includeHealth)  { WriteRow(sb, "MeterHealth",  "Health",  "[MeasureHealth]",   y, highlight: false); y += 22; }
        if (includePower)   { WriteRow(sb, "MeterPower",   "Power",   "[MeasurePower]",    y, highlight: false); y += 22; }
        // The text appends a % sign after the battery value.
        if (includeBattery) { WriteRow(sb, "MeterBattery", "Battery", "[MeasureBattery]%", y, highlight: false); y += 22; }
        // y is not advanced here because no row follows this one.
        if (includeSpotify) { WriteRow(sb, "MeterSpotify", "Spotify", "[MeasureSpotify]",  y, highlight: false, isSpotify: true); }

        // UTF8Encoding(false) writes the file without a byte order mark.
        File.WriteAllText(iniPath, sb.ToString(), new System.Text.UTF8Encoding(false));
        return dir;
    }

    /// <summary>
    /// Emits a dim label at X=16 and a value at X=112 on the same Y; DynamicVariables=1 lets the
    /// [Measure] reference in Text resolve on every update.
    /// </summary>
    private static void WriteRow(System.Text.StringBuilder sb,
        string key, string label, string measure, int y, bool highlight, bool isSpotify = false)
    {
        sb.AppendLine($"[{key}Label]");
        sb.AppendLine("Meter=String");
        sb.AppendLine("X=16");
        sb.AppendLine($"Y={y}");
        sb.AppendLine("FontFace=#FontName#");
        sb.AppendLine("FontSize=8");
        sb.AppendLine("FontColor=#DimColor#");
        sb.AppendLine("AntiAlias=1");
        sb.AppendLine($"Text={label}");
        sb.AppendLine();

        sb.AppendLine($"[{key}Value]");
        sb.AppendLine("Meter=String");
        sb.AppendLine("X=112");
        sb.AppendLine($"Y={y}");
        sb.AppendLine("DynamicVariables=1");
        // Reduces the measure text to its section name, so "[MeasureBattery]%" becomes
        // MeasureBattery.
        sb.AppendLine($"MeasureName={GetSectionName(measure)}");
        sb.AppendLine("FontFace=#FontName#");
        sb.AppendLine("FontSize=8");
        if (highlight)
        {
            sb.AppendLine("StringStyle=Bold");
        }
        sb.AppendLine("FontColor=#ForeColor#");
        sb.AppendLine("AntiAlias=1");
        if (isSpotify)
        {
            sb.AppendLine("ClipString=1");
            sb.AppendLine("ToolTipText=Spotify control centre");
        }
        sb.AppendLine($"Text={measure}");
        sb.AppendLine();
    }

    /// <summary>
    /// Uses the first '[' and the first ']'; text with no name between them, such as "[]" or "abc",
    /// falls back to MeasureUptimeState.
    /// </summary>
    private static string GetSectionName(string section)
    {
        int start = section.IndexOf('[');
        int end = section.IndexOf(']');
        if (start >= 0 && end > start + 1)
        {
            return section.Substring(start + 1, end - start - 1);
        }
        return "MeasureUptimeState";
    }
}
