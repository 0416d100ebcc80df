/*
 * Gathers the fixed strings the code-built Operations page needs, each behind a parameterless
 * method that returns a literal. The strings are keys the page passes to the string table, preset
 * values sent as button command parameters next to fixed labels, and style-class and brush
 * resource names. Only the Key results go through the string table. Labels, values, class names
 * and brush keys are used exactly as written in every language, and class and brush names take
 * effect only where a style or resource of that name exists.
 */
namespace Uptime.Presentation.Localization;

/// <summary>
/// What the Operations page (built in code) names: string-table keys, style classes, resource
/// keys and the command parameters of its preset buttons.
/// </summary>
public static class UiStrings
{
    /// <summary>
    /// Each ...Key() result is a string-table key, so changing one here means changing the same key
    /// in every language's table.
    /// </summary>
    public static string ActionsHeaderKey() => "operations.actions";
    public static string RestartTitleKey() => "operations.restart.title";
    public static string RestartDescriptionKey() => "operations.restart.description";
    public static string RestartButtonKey() => "operations.restart.button";
    public static string ShutdownTitleKey() => "operations.shutdown.title";
    public static string ShutdownDescriptionKey() => "operations.shutdown.description";
    public static string ShutdownButtonKey() => "operations.shutdown.button";
    public static string UefiTitleKey() => "operations.uefi.title";
    public static string UefiDescriptionKey() => "operations.uefi.description";
    public static string UefiButtonKey() => "operations.uefi.button";

    public static string PresetTitleKey() => "operations.timer.title";
    public static string PresetDescriptionKey() => "operations.timer.description";
    /// <summary>
    /// Timer presets: the Value strings are the command parameters and the Label strings the text
    /// shown on the buttons. Neither is derived from the other, so turning 10 into 15 means editing
    /// both PresetShortValue and PresetShortLabel.
    /// </summary>
    public static string PresetShortValue() => "10";
    public static string PresetMediumValue() => "30";
    public static string PresetLongValue() => "60";
    /// <summary>
    /// These labels are fixed text and are not translated.
    /// </summary>
    public static string PresetShortLabel() => "10 min";
    public static string PresetMediumLabel() => "30 min";
    public static string PresetLongLabel() => "60 min";
    /// <summary>
    /// Reset and Apply reuse the page's generic cancel and confirm keys rather than timer-specific
    /// ones.
    /// </summary>
    public static string ResetButtonKey() => "operations.cancel";
    public static string ApplyButtonKey() => "operations.confirm";

    public static string KeepAwakeStateHeaderKey() => "operations.keepAwake.state";
    public static string ActiveBadgeKey() => "operations.keepAwake.active";
    public static string KeepAwakeHeaderKey() => "operations.keepAwake.header";
    public static string KeepAwakeTitleKey() => "operations.keepAwake.title";
    /// <summary>Keep-awake with no end time: StartKeepAwakeTimer treats 0 as "no limit".</summary>
    public static string KeepAwakeNoLimitValue() => "0";
    public static string KeepAwakeNoLimitButtonKey() => "operations.keepAwake.noLimit";
    /// <summary>
    /// Fixed text shown as written in every language, like the timer preset labels.
    /// </summary>
    public static string KeepAwakeMediumLabel() => "30 min";
    public static string KeepAwakeLongLabel() => "1 h";
    public static string ProcessNameLabelKey() => "operations.keepAwake.process";
    /// <summary>
    /// Sample text shown in the empty process-name box; it is a hint, not a default value.
    /// </summary>
    public static string ProcessNameWatermark() => "obs64.exe";
    public static string BatteryGuardKey() => "operations.keepAwake.batteryGuard";

    public static string SystemHeaderKey() => "operations.system";
    public static string FastStartupTitleKey() => "operations.fastStartup.title";
    public static string FastStartupSupportedKey() => "operations.fastStartup.description";
    public static string FastStartupUnsupportedKey() => "operations.fastStartup.unavailable";
    public static string AutoStartTitleKey() => "operations.autoStart.title";
    public static string AutoStartDescriptionKey() => "operations.autoStart.description";
    public static string RestoreWorkspaceTitleKey() => "operations.restoreWorkspace.title";
    public static string RestoreWorkspaceDescriptionKey() => "operations.restoreWorkspace.description";

    public static string ModeHeaderKey() => "operations.powerPlan.header";
    /// <summary>
    /// The ModeKey methods give the shown names through the string table, while the matching
    /// ModeValue methods below give identifiers that stay the same in every language.
    /// </summary>
    public static string BalancedModeKey() => "powerplan.balanced";
    public static string HighPerformanceModeKey() => "powerplan.highPerformance";
    public static string PowerSaverModeKey() => "powerplan.powerSaver";
    /// <summary>
    /// Plain identifiers passed as written; they are not string-table keys.
    /// </summary>
    public static string BalancedModeValue() => "Balanced";
    public static string HighPerformanceModeValue() => "HighPerformance";
    public static string PowerSaverModeValue() => "PowerSaver";
    public static string AutopilotTitleKey() => "operations.powerPlan.autopilot";
    public static string AutopilotDescriptionKey() => "operations.powerPlan.autopilotDescription";

    public static string SleepBlockersHeaderKey() => "operations.sleep.header";
    public static string RefreshButtonKey() => "operations.sleep.check";
    public static string NoSleepBlockersKey() => "operations.sleep.none";
    public static string StartupAppsHeaderKey() => "operations.startupApps.header";
    public static string NoStartupAppsKey() => "operations.startupApps.none";
    public static string MemoryHeaderKey() => "operations.memory.header";
    public static string MemoryTitleKey() => "operations.memory.title";
    public static string MemoryDescriptionKey() => "operations.memory.description";
    public static string MemoryTrimButtonKey() => "operations.memory.trim";
    public static string StatusHintKey() => "operations.status.hint";
    /// <summary>
    /// OnKey and OffKey sit outside the operations. prefix and are shared button texts.
    /// </summary>
    public static string OnKey() => "button.on";
    public static string OffKey() => "button.off";

    /// <summary>
    /// CardSubtitleClass and MutedTextClass both return subtext, so the two kinds of text look
    /// alike until one of the methods is changed.
    /// </summary>
    public static string SectionTitleClass() => "heading2";
    public static string CardTitleClass() => "section-title";
    public static string CardSubtitleClass() => "subtext";
    public static string MutedTextClass() => "subtext";
    public static string CardClass() => "uptime-card";
    public static string ButtonClass() => "btn-outline";
    public static string ChipClass() => "chip";
    public static string SelectedClass() => "selected";

    /// <summary>
    /// Theme resource keys for brushes; StatusTextBrushKey resolves to the resource named
    /// WarningBrush.
    /// </summary>
    public static string PrimaryTextBrushKey() => "TextPrimaryBrush";
    public static string SecondaryTextBrushKey() => "TextSecondaryBrush";
    public static string AccentTextBrushKey() => "AccentBrush";
    public static string MutedTextBrushKey() => "TextMutedBrush";
    public static string BorderBrushKey() => "DividerBrush";
    public static string StatusTextBrushKey() => "WarningBrush";
}
