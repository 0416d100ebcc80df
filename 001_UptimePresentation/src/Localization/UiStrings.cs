namespace Uptime.Presentation.Localization;

/// <summary>
/// What the Operations page (built in code) names: string-table keys, style classes, resource
/// keys and the command parameters of its preset buttons.
/// </summary>
public static class UiStrings
{
    public static string ActionsHeaderKey() => "operations.actions";
    public static string ActionOneTitleKey() => "operations.restart.title";
    public static string ActionOneDescriptionKey() => "operations.restart.description";
    public static string ActionOneButtonKey() => "operations.restart.button";
    public static string ActionTwoTitleKey() => "operations.shutdown.title";
    public static string ActionTwoDescriptionKey() => "operations.shutdown.description";
    public static string ActionTwoButtonKey() => "operations.shutdown.button";
    public static string ActionThreeTitleKey() => "operations.uefi.title";
    public static string ActionThreeDescriptionKey() => "operations.uefi.description";
    public static string ActionThreeButtonKey() => "operations.uefi.button";

    public static string PresetTitleKey() => "operations.timer.title";
    public static string PresetDescriptionKey() => "operations.timer.description";
    public static string PresetShortValue() => "10";
    public static string PresetMediumValue() => "30";
    public static string PresetLongValue() => "60";
    public static string PresetShortLabel() => "10 min";
    public static string PresetMediumLabel() => "30 min";
    public static string PresetLongLabel() => "60 min";
    public static string ResetButtonKey() => "operations.cancel";
    public static string ApplyButtonKey() => "operations.confirm";

    public static string SessionHeaderKey() => "operations.keepAwake.state";
    public static string ActiveBadgeKey() => "operations.keepAwake.active";
    public static string TimerHeaderKey() => "operations.keepAwake.header";
    public static string TimerTitleKey() => "operations.keepAwake.title";
    /// <summary>Keep-awake with no end time: StartKeepAwakeTimer treats 0 as "no limit".</summary>
    public static string TimerOffValue() => "0";
    public static string TimerOffButtonKey() => "operations.keepAwake.noLimit";
    public static string TimerMediumLabel() => "30 min";
    public static string TimerLongLabel() => "1 h";
    public static string CustomDurationLabelKey() => "operations.keepAwake.process";
    public static string CustomDurationWatermark() => "obs64.exe";
    public static string TimerOptionKey() => "operations.keepAwake.batteryGuard";

    public static string SystemHeaderKey() => "operations.system";
    public static string LaunchTitleKey() => "operations.fastStartup.title";
    public static string LaunchSupportedKey() => "operations.fastStartup.description";
    public static string LaunchUnsupportedKey() => "operations.fastStartup.unavailable";
    public static string SecondOptionTitleKey() => "operations.autoStart.title";
    public static string SecondOptionDescriptionKey() => "operations.autoStart.description";
    public static string ThirdOptionTitleKey() => "operations.restoreWorkspace.title";
    public static string ThirdOptionDescriptionKey() => "operations.restoreWorkspace.description";

    public static string ModeHeaderKey() => "operations.powerPlan.header";
    public static string ModeOneKey() => "powerplan.balanced";
    public static string ModeTwoKey() => "powerplan.highPerformance";
    public static string ModeThreeKey() => "powerplan.powerSaver";
    public static string ModeOneValue() => "Balanced";
    public static string ModeTwoValue() => "HighPerformance";
    public static string ModeThreeValue() => "PowerSaver";
    public static string ModeOptionTitleKey() => "operations.powerPlan.autopilot";
    public static string ModeOptionDescriptionKey() => "operations.powerPlan.autopilotDescription";

    public static string SleepBlockersHeaderKey() => "operations.sleep.header";
    public static string RefreshButtonKey() => "operations.sleep.check";
    public static string NoSleepBlockersKey() => "operations.sleep.none";
    public static string StartupAppsHeaderKey() => "operations.startupApps.header";
    public static string NoStartupAppsKey() => "operations.startupApps.none";
    public static string StartupScanHeaderKey() => "operations.memory.header";
    public static string StartupScanTitleKey() => "operations.memory.title";
    public static string StartupScanDescriptionKey() => "operations.memory.description";
    public static string StartupScanButtonKey() => "operations.memory.trim";
    public static string StatusHintKey() => "operations.status.hint";
    public static string OnKey() => "button.on";
    public static string OffKey() => "button.off";

    public static string SectionTitleClass() => "heading2";
    public static string CardTitleClass() => "section-title";
    public static string CardSubtitleClass() => "subtext";
    public static string MutedTextClass() => "subtext";
    public static string CardClass() => "uptime-card";
    public static string ButtonClass() => "btn-outline";
    public static string ChipClass() => "chip";
    public static string SelectedClass() => "selected";

    public static string PrimaryTextBrushKey() => "TextPrimaryBrush";
    public static string SecondaryTextBrushKey() => "TextSecondaryBrush";
    public static string AccentTextBrushKey() => "AccentBrush";
    public static string MutedTextBrushKey() => "TextMutedBrush";
    public static string BorderBrushKey() => "DividerBrush";
    public static string StatusTextBrushKey() => "WarningBrush";
}
