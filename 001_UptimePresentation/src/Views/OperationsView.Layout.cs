/*
 * Builds the operations page in code: a scrolling two-column body above a fixed-height footer,
 * assembled from small static factory helpers. Every control binds by path to the inherited
 * DataContext, so the view model supplies all text, commands, visibility and switch state.
 * Localized text is attached through Localize keys, and brushes come from dynamic resources.
 * InitializeComponent calls BuildLeftColumn, BuildRightColumn and BuildFooter, and each of them
 * places itself in its grid row or column. The helpers at the bottom (Card, Row, Keyed, the button
 * builders, BindPath, BindResource) set the shared look and binding conventions that every section
 * uses.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Uptime.Core;
using Uptime.Presentation.Controls;
using Uptime.Presentation.Localization;
using Uptime.Presentation.ViewModels;

namespace Uptime.Presentation.Views;

public partial class OperationsView : UserControl
{
    /// <summary>
    /// Static, immutable brushes created once for the type and shared by every instance.
    /// PanelBackground fills each OutlinedPanel, BadgeBackground fills the keep-awake, memory and
    /// sleep-blocker badges, and InputBackground fills the process-name box.
    /// </summary>
    private static readonly IBrush PanelBackground = new ImmutableSolidColorBrush(0x38000000u);
    private static readonly IBrush BadgeBackground = new ImmutableSolidColorBrush(0xFF1D222Au);
    private static readonly IBrush InputBackground = new ImmutableSolidColorBrush(0x30000000u);

    /// <summary>
    /// Builds the visual tree by hand and assigns it to Content. The root's "*,76" rows give the
    /// scroller all the height except a fixed 76-pixel strip, which BuildFooter claims by setting
    /// its own row to 1. The body grid splits its width into two equal star columns 72 pixels
    /// apart. Each column builder sets its own Grid.Column, so the order of the two Add calls does
    /// not decide placement.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new Grid { RowDefinitions = new RowDefinitions("*,76") };

        var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Hidden };
        Grid.SetRow(scroller, 0);
        root.Children.Add(scroller);

        var columns = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 72,
            Margin = new Thickness(56, 32, 56, 24)
        };
        columns.Children.Add(BuildLeftColumn());
        columns.Children.Add(BuildRightColumn());
        scroller.Content = columns;

        root.Children.Add(BuildFooter());
        Content = root;
    }

    /// <summary>
    /// Static because it touches no instance state: all behavior arrives through command and
    /// property bindings resolved against the DataContext. From top to bottom it builds the power
    /// actions, the timer presets, the timer ruler with its reset row, and the two keep-awake
    /// panels.
    /// </summary>
    private static Control BuildLeftColumn()
    {
        var column = new StackPanel();
        Grid.SetColumn(column, 0);

        // The first header uses Keyed rather than SectionTitle, so it gets no 28-pixel top margin
        // and sits flush with the top of the column, level with the right column's first header.
        column.Children.Add(Keyed(UiStrings.SectionTitleClass(), UiStrings.ActionsHeaderKey()));
        // Each ActionCard pairs a localized title and description with a button bound by name to a
        // command on the view model. The command path is a plain string, so a misspelled name only
        // surfaces as a runtime binding failure, not at compile time.
        column.Children.Add(ActionCard(UiStrings.RestartTitleKey(), UiStrings.RestartDescriptionKey(), UiStrings.RestartButtonKey(), "RequestRestartCommand"));
        column.Children.Add(ActionCard(UiStrings.ShutdownTitleKey(), UiStrings.ShutdownDescriptionKey(), UiStrings.ShutdownButtonKey(), "RequestShutdownCommand"));
        column.Children.Add(ActionCard(UiStrings.UefiTitleKey(), UiStrings.UefiDescriptionKey(), UiStrings.UefiButtonKey(), "RequestUefiCommand"));

        var presets = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // All three buttons share StartTimerCommand, and only the CommandParameter tells them
        // apart. The same preset values also feed StartKeepAwakeTimerCommand below.
        presets.Children.Add(ParameterButton("StartTimerCommand", UiStrings.PresetShortValue(), UiStrings.PresetShortLabel()));
        presets.Children.Add(ParameterButton("StartTimerCommand", UiStrings.PresetMediumValue(), UiStrings.PresetMediumLabel()));
        presets.Children.Add(ParameterButton("StartTimerCommand", UiStrings.PresetLongValue(), UiStrings.PresetLongLabel()));
        // The presets card puts the title and subtitle in the star column and the three preset
        // buttons in the Auto column, so the buttons keep their natural width.
        column.Children.Add(Card(Row(
            new StackPanel
            {
                Children =
                {
                    Keyed(UiStrings.CardTitleClass(), UiStrings.PresetTitleKey()),
                    Keyed(UiStrings.CardSubtitleClass(), UiStrings.PresetDescriptionKey())
                }
            },
            presets)));

        // The scale settings are fixed here: 60 ticks, a major tick every 15, and GoodTicks equal
        // to TotalTicks. Only FilledTicks and Labels change at runtime, through TimerFilledTicks
        // and TimerLabels.
        var ruler = new TimeRuler
        {
            Height = 64,
            Margin = new Thickness(0, 16, 0, 0),
            TotalTicks = 60,
            MajorEvery = 15,
            GoodTicks = 60
        };
        BindPath(ruler, TimeRuler.FilledTicksProperty, "TimerFilledTicks");
        BindPath(ruler, TimeRuler.LabelsProperty, "TimerLabels");
        column.Children.Add(ruler);

        // The TimerText summary sits to the left of the reset button in a Row, so the text takes
        // the remaining width and the button sizes to its content.
        var rulerSummary = Bound("TimerText");
        rulerSummary.Classes.Add(UiStrings.MutedTextClass());
        rulerSummary.FontSize = 13;
        rulerSummary.VerticalAlignment = VerticalAlignment.Center;
        // The reset button cancels through CancelTimerCommand and shares its label key with the
        // footer's reset button.
        var resetButton = KeyedButton(UiStrings.ResetButtonKey(), "CancelTimerCommand");
        // The reset button is shown only while TimerActive is true, not merely disabled.
        BindPath(resetButton, Visual.IsVisibleProperty, "TimerActive");
        var rulerFooter = Row(rulerSummary, resetButton);
        rulerFooter.Margin = new Thickness(0, 6, 0, 0);
        column.Children.Add(rulerFooter);

        column.Children.Add(SectionTitle(UiStrings.KeepAwakeStateHeaderKey()));
        column.Children.Add(OutlinedPanel(new Thickness(14, 12, 14, 12), BuildKeepAwakeStateContent()));

        column.Children.Add(SectionTitle(UiStrings.KeepAwakeHeaderKey()));
        column.Children.Add(OutlinedPanel(new Thickness(14, 12, 14, 12), BuildKeepAwakeContent()));

        return column;
    }

    /// <summary>
    /// Shows the keep-awake status text and process name stacked on the left, with an active badge
    /// on the right. The title reads the same KeepAwakeStatusText as the summary in
    /// BuildKeepAwakeContent, so both places show the same text.
    /// </summary>
    private static Control BuildKeepAwakeStateContent()
    {
        var content = new StackPanel { Spacing = 8 };

        var stateTitle = Bound("KeepAwakeStatusText");
        stateTitle.FontSize = 14;
        stateTitle.FontWeight = FontWeight.SemiBold;
        // The foreground comes from a dynamic resource rather than a fixed brush, so the text
        // recolors whenever that resource changes, for example on a theme switch.
        BindResource(stateTitle, TextBlock.ForegroundProperty, UiStrings.PrimaryTextBrushKey());

        // The detail line reads KeepAwakeProcessName, the same property the process-name TextBox
        // edits, so typing there shows up here once the view model reports the change.
        var stateDetail = Bound("KeepAwakeProcessName");
        stateDetail.FontSize = 12;
        BindResource(stateDetail, TextBlock.ForegroundProperty, UiStrings.SecondaryTextBrushKey());
        stateDetail.TextWrapping = TextWrapping.Wrap;

        var activeLabel = Muted(UiStrings.ActiveBadgeKey(), 11);
        activeLabel.VerticalAlignment = VerticalAlignment.Center;

        var badge = new Border
        {
            Background = BadgeBackground,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 4, 10, 4),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { activeLabel }
            }
        };
        // With keep-awake off only the title and detail remain.
        BindPath(badge, Visual.IsVisibleProperty, "IsKeepAwakeActuallyActive");

        // The badge goes in the Row's trailing Auto column, so it keeps its width while the title
        // and detail take the rest.
        content.Children.Add(Row(new StackPanel { Spacing = 2, Children = { stateTitle, stateDetail } }, badge));

        return content;
    }

    /// <summary>
    /// Builds the keep-awake controls: a manual switch, timer presets, a process-name field and a
    /// battery-guard option. Each one binds straight to its own view model property or command, so
    /// there is no click handler and no order between them.
    /// </summary>
    private static Control BuildKeepAwakeContent()
    {
        var content = new StackPanel { Spacing = 10 };

        // This is the same KeepAwakeStatusText shown as the title in the state panel above, here
        // styled as a card subtitle.
        var keepAwakeSummary = Bound("KeepAwakeStatusText");
        keepAwakeSummary.Classes.Add(UiStrings.CardSubtitleClass());
        var keepAwakeToggle = Toggle();
        // IsChecked binds two-way by default, so this toggle writes IsKeepAwakeManual directly.
        // The fast-startup and auto-start toggles do not.
        BindPath(keepAwakeToggle, ToggleButton.IsCheckedProperty, "IsKeepAwakeManual");
        content.Children.Add(Row(
            new StackPanel { Children = { Keyed(UiStrings.CardTitleClass(), UiStrings.KeepAwakeTitleKey()), keepAwakeSummary } },
            keepAwakeToggle));

        // Four compact buttons share StartKeepAwakeTimerCommand. The first sends
        // KeepAwakeNoLimitValue, and the other three reuse the timer presets' parameter values.
        // The medium and long buttons show keep-awake labels, while the short one reuses the
        // timer's short label.
        var keepAwakePresets = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var noLimit = Compact(ParameterButton("StartKeepAwakeTimerCommand", UiStrings.KeepAwakeNoLimitValue()));
        // ParameterButton was given no content, so this button's text comes only from the
        // localization key.
        Localize.SetContentKey(noLimit, UiStrings.KeepAwakeNoLimitButtonKey());
        keepAwakePresets.Children.Add(noLimit);
        keepAwakePresets.Children.Add(Compact(ParameterButton("StartKeepAwakeTimerCommand", UiStrings.PresetShortValue(), UiStrings.PresetShortLabel())));
        keepAwakePresets.Children.Add(Compact(ParameterButton("StartKeepAwakeTimerCommand", UiStrings.PresetMediumValue(), UiStrings.KeepAwakeMediumLabel())));
        keepAwakePresets.Children.Add(Compact(ParameterButton("StartKeepAwakeTimerCommand", UiStrings.PresetLongValue(), UiStrings.KeepAwakeLongLabel())));
        content.Children.Add(keepAwakePresets);

        // The watermark is assigned once, as a plain string, when the view is built, unlike the
        // labels that go through Localize keys.
        var processName = new TextBox
        {
            FontSize = 12,
            CornerRadius = new CornerRadius(6),
            Background = InputBackground,
            Watermark = UiStrings.ProcessNameWatermark()
        };
        // TextBox.Text binds two-way by default, so the typed text is written back to
        // KeepAwakeProcessName.
        BindPath(processName, TextBox.TextProperty, "KeepAwakeProcessName");
        // BorderBrushProperty is owned by TemplatedControl, and it is resolved as a dynamic
        // resource so the outline follows the shared border brush.
        BindResource(processName, TemplatedControl.BorderBrushProperty, UiStrings.BorderBrushKey());
        content.Children.Add(new StackPanel
        {
            Spacing = 4,
            Children = { Muted(UiStrings.ProcessNameLabelKey(), 11), processName }
        });

        var batteryGuardLabel = Muted(UiStrings.BatteryGuardKey(), 12);
        batteryGuardLabel.VerticalAlignment = VerticalAlignment.Center;
        var batteryGuardToggle = Toggle();
        // Like the manual switch, this uses the default two-way IsChecked binding, so flipping it
        // writes KeepAwakeBatteryGuard directly.
        BindPath(batteryGuardToggle, ToggleButton.IsCheckedProperty, "KeepAwakeBatteryGuard");
        var batteryGuardRow = Row(batteryGuardLabel, batteryGuardToggle);
        // The whole option row, label and toggle together, disappears while keep-awake is off.
        BindPath(batteryGuardRow, Visual.IsVisibleProperty, "IsKeepAwakeActuallyActive");
        content.Children.Add(batteryGuardRow);

        return content;
    }

    /// <summary>
    /// An instance method, unlike the other builders, because it wires Click events to this view's
    /// OnFastStartupChanged and ToggleAutoStart_OnChanged. It builds the system switches, the
    /// battery row, the power mode panel, sleep blockers, startup apps and memory.
    /// </summary>
    private Control BuildRightColumn()
    {
        var column = new StackPanel();
        Grid.SetColumn(column, 1);

        column.Children.Add(Keyed(UiStrings.SectionTitleClass(), UiStrings.SystemHeaderKey()));

        var fastStartupSupported = Keyed(UiStrings.CardSubtitleClass(), UiStrings.FastStartupSupportedKey());
        BindPath(fastStartupSupported, Visual.IsVisibleProperty, "FastStartupAvailable");
        var fastStartupUnsupported = Keyed(UiStrings.CardSubtitleClass(), UiStrings.FastStartupUnsupportedKey());
        // The leading "!" negates the bound value, so exactly one of the two subtitles shows for a
        // given FastStartupAvailable.
        BindPath(fastStartupUnsupported, Visual.IsVisibleProperty, "!FastStartupAvailable");
        var fastStartupToggle = Toggle();
        fastStartupToggle.Click += OnFastStartupChanged;
        // OneWay: the switch only mirrors FastStartupEnabled and never writes it back. A click
        // flips the visual state, and the view model's value is changed only through
        // OnFastStartupChanged.
        BindPath(fastStartupToggle, ToggleButton.IsCheckedProperty, "FastStartupEnabled", BindingMode.OneWay);
        // The switch is enabled only while fast startup can be read and no change is in
        // progress. BoolConverters.And needs both inputs to be true.
        fastStartupToggle.Bind(InputElement.IsEnabledProperty, new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings = { new Binding("FastStartupAvailable"), new Binding("!IsBusy") }
        });
        // The fast-startup switch sits in the trailing Auto column, so it keeps its width while
        // the title and whichever subtitle is visible take the rest.
        column.Children.Add(Card(Row(
            new StackPanel
            {
                Children = { Keyed(UiStrings.CardTitleClass(), UiStrings.FastStartupTitleKey()), fastStartupSupported, fastStartupUnsupported }
            },
            fastStartupToggle)));

        var autoStartToggle = Toggle();
        autoStartToggle.Click += ToggleAutoStart_OnChanged;
        // Same pattern as the fast-startup switch: state flows one way from RunAtStartup, and clicks
        // go through ToggleAutoStart_OnChanged.
        BindPath(autoStartToggle, ToggleButton.IsCheckedProperty, "RunAtStartup", BindingMode.OneWay);
        column.Children.Add(Card(Row(
            new StackPanel
            {
                Children =
                {
                    Keyed(UiStrings.CardTitleClass(), UiStrings.AutoStartTitleKey()),
                    Keyed(UiStrings.CardSubtitleClass(), UiStrings.AutoStartDescriptionKey())
                }
            },
            autoStartToggle)));

        var restoreWorkspaceDescription = Keyed(UiStrings.CardSubtitleClass(), UiStrings.RestoreWorkspaceDescriptionKey());
        restoreWorkspaceDescription.TextWrapping = TextWrapping.Wrap;
        // Unlike the fast-startup and auto-start switches, this one has no Click handler and uses
        // the default two-way binding, so it writes RestoreWorkspaceOnReboot itself. The Row's
        // 12-pixel spacing keeps the wrapping description away from the switch.
        var restoreWorkspaceToggle = Toggle();
        BindPath(restoreWorkspaceToggle, ToggleButton.IsCheckedProperty, "RestoreWorkspaceOnReboot");
        column.Children.Add(Card(Row(
            new StackPanel { Children = { Keyed(UiStrings.CardTitleClass(), UiStrings.RestoreWorkspaceTitleKey()), restoreWorkspaceDescription } },
            restoreWorkspaceToggle,
            12)));

        // The battery row shows only on machines with a battery.
        var battery = Card(TemplateFactory.BuildBatteryRow());
        BindPath(battery, Visual.IsVisibleProperty, "HasBattery");
        column.Children.Add(battery);

        column.Children.Add(SectionTitle(UiStrings.ModeHeaderKey()));
        column.Children.Add(OutlinedPanel(new Thickness(14, 12, 14, 12), BuildModeContent()));

        column.Children.Add(SectionTitle(UiStrings.SleepBlockersHeaderKey()));
        column.Children.Add(OutlinedPanel(new Thickness(14, 10, 14, 10), BuildSleepBlockerContent()));

        column.Children.Add(SectionTitle(UiStrings.StartupAppsHeaderKey()));
        var noStartupApps = Muted(UiStrings.NoStartupAppsKey(), 13);
        // The "!" turns a count of 0 into true, so this message shows exactly when the list is
        // empty and hides once it has any rows.
        BindPath(noStartupApps, Visual.IsVisibleProperty, "!StartupApps.Count");
        // The template ignores both lambda arguments and builds a fresh row for each item. The
        // bindings inside find the item through the row's DataContext, which the ItemsControl sets
        // to that StartupAppRow.
        var startupApps = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<StartupAppRow>((_, _) => BuildStartupAppRow())
        };
        BindPath(startupApps, ItemsControl.ItemsSourceProperty, "StartupApps");
        column.Children.Add(OutlinedPanel(new Thickness(14, 12, 14, 12), new StackPanel
        {
            Spacing = 6,
            Children = { noStartupApps, startupApps }
        }));

        column.Children.Add(SectionTitle(UiStrings.MemoryHeaderKey()));
        column.Children.Add(OutlinedPanel(new Thickness(14, 12, 14, 12), BuildMemoryContent()));

        return column;
    }

    /// <summary>
    /// Builds the three power-plan chips and the autopilot switch. All three chips share one
    /// command, and each highlights itself from its own IsPowerPlan… flag. Which chips look
    /// selected therefore depends entirely on which flags the view model sets true, because the
    /// view enforces no single selection.
    /// </summary>
    private static Control BuildModeContent()
    {
        var content = new StackPanel { Spacing = 10 };

        var modes = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        modes.Children.Add(ModeButton(UiStrings.BalancedModeKey(), "IsPowerPlanBalanced", UiStrings.BalancedModeValue()));
        modes.Children.Add(ModeButton(UiStrings.HighPerformanceModeKey(), "IsPowerPlanHighPerf", UiStrings.HighPerformanceModeValue()));
        modes.Children.Add(ModeButton(UiStrings.PowerSaverModeKey(), "IsPowerPlanSaver", UiStrings.PowerSaverModeValue()));
        content.Children.Add(modes);

        var autopilotTitle = Keyed(UiStrings.CardTitleClass(), UiStrings.AutopilotTitleKey());
        autopilotTitle.FontSize = 13;
        var autopilotDescription = Keyed(UiStrings.CardSubtitleClass(), UiStrings.AutopilotDescriptionKey());
        autopilotDescription.FontSize = 11;
        autopilotDescription.TextWrapping = TextWrapping.Wrap;
        var autopilotToggle = Toggle();
        // This uses the default two-way binding, so the switch writes PowerPlanAutopilot directly.
        BindPath(autopilotToggle, ToggleButton.IsCheckedProperty, "PowerPlanAutopilot");
        content.Children.Add(Row(new StackPanel { Children = { autopilotTitle, autopilotDescription } }, autopilotToggle, 12));

        return content;
    }

    /// <summary>
    /// Builds the sleep-blocker panel: status and last-wake lines beside a refresh button, then
    /// either the blocker list or the empty message. Through LargeButton, the refresh button is
    /// disabled while IsSleepLoading is true.
    /// </summary>
    private Control BuildSleepBlockerContent()
    {
        var content = new StackPanel { Spacing = 6 };

        var status = Bound("SleepStatusText");
        status.FontSize = 13;
        BindResource(status, TextBlock.ForegroundProperty, UiStrings.PrimaryTextBrushKey());
        // Bound to the string's Length, so an empty SleepStatusText hides the line instead of
        // leaving a blank gap. FormattedLastWake below follows the same rule.
        BindPath(status, Visual.IsVisibleProperty, "SleepStatusText.Length");
        status.TextWrapping = TextWrapping.Wrap;

        var detail = Bound("FormattedLastWake");
        detail.FontSize = 12;
        BindResource(detail, TextBlock.ForegroundProperty, UiStrings.SecondaryTextBrushKey());
        BindPath(detail, Visual.IsVisibleProperty, "FormattedLastWake.Length");
        detail.TextWrapping = TextWrapping.Wrap;

        content.Children.Add(Row(
            new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2, Children = { status, detail } },
            LargeButton(UiStrings.RefreshButtonKey(), "CheckSleepBlockersCommand", "IsSleepLoading")));

        // Each SleepBlockerItem gets its own row from BuildSleepBlockerRow, whose bindings resolve
        // against that item.
        var blockers = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<SleepBlockerItem>((_, _) => BuildSleepBlockerRow())
        };
        BindPath(blockers, ItemsControl.ItemsSourceProperty, "SleepBlockers");
        // The list is hidden when it has 0 items; the empty message below shows exactly then.
        BindPath(blockers, Visual.IsVisibleProperty, "SleepBlockers.Count");
        content.Children.Add(blockers);

        // Built inline rather than through Muted, so it gets no muted text class; its color comes
        // from the muted text brush resource instead.
        var noBlockers = new TextBlock { FontSize = 11 };
        Localize.SetTextKey(noBlockers, UiStrings.NoSleepBlockersKey());
        BindResource(noBlockers, TextBlock.ForegroundProperty, UiStrings.MutedTextBrushKey());
        BindPath(noBlockers, Visual.IsVisibleProperty, "!SleepBlockers.Count");
        noBlockers.TextWrapping = TextWrapping.Wrap;
        content.Children.Add(noBlockers);

        return content;
    }

    /// <summary>
    /// Builds the memory panel: title with a percentage badge, description and summary on the left,
    /// the trim button on the right, and a result line underneath.
    /// </summary>
    private static Control BuildMemoryContent()
    {
        var content = new StackPanel { Spacing = 8 };

        var badgeText = Bound("MemoryPercentText");
        badgeText.FontSize = 11;
        badgeText.FontWeight = FontWeight.SemiBold;
        // The badge text uses the accent brush, which is also used for the trim result message
        // below.
        BindResource(badgeText, TextBlock.ForegroundProperty, UiStrings.AccentTextBrushKey());
        var badge = new Border
        {
            Background = BadgeBackground,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = badgeText
        };

        var description = Keyed(UiStrings.CardSubtitleClass(), UiStrings.MemoryDescriptionKey());
        description.TextWrapping = TextWrapping.Wrap;

        var summary = Bound("MemorySummaryText");
        summary.FontSize = 12;
        BindResource(summary, TextBlock.ForegroundProperty, UiStrings.SecondaryTextBrushKey());

        var details = new StackPanel
        {
            Spacing = 2,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { Keyed(UiStrings.CardTitleClass(), UiStrings.MemoryTitleKey()), badge }
                },
                description,
                summary
            }
        };
        // The button is disabled while IsTrimmingMemory is true, which prevents a second trim
        // from starting while one is running.
        content.Children.Add(Row(details, LargeButton(UiStrings.MemoryTrimButtonKey(), "TrimMemoryCommand", "IsTrimmingMemory"), 12));

        var message = Bound("MemoryTrimResultText");
        message.FontSize = 12;
        BindResource(message, TextBlock.ForegroundProperty, UiStrings.AccentTextBrushKey());
        // Hidden while the message is empty, so no blank line appears under the trim row.
        BindPath(message, Visual.IsVisibleProperty, "MemoryTrimResultText.Length");
        content.Children.Add(message);

        return content;
    }

    private static Control BuildFooter()
    {
        // This strip shows ConfirmText next to Apply and Reset buttons bound to
        // ConfirmPendingCommand and CancelPendingCommand, and it is visible only while
        // IsConfirming is true. The Reset button reuses the timer's reset label key.
        var pending = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindPath(pending, Visual.IsVisibleProperty, "IsConfirming");
        var pendingText = Bound("ConfirmText");
        pendingText.FontSize = 14;
        pendingText.VerticalAlignment = VerticalAlignment.Center;
        pending.Children.Add(pendingText);
        pending.Children.Add(KeyedButton(UiStrings.ApplyButtonKey(), "ConfirmPendingCommand"));
        pending.Children.Add(KeyedButton(UiStrings.ResetButtonKey(), "CancelPendingCommand"));

        // Left-aligned and shown while StatusMessage is non-empty. Its second line is a fixed
        // localized hint with no visibility binding of its own, so it appears and hides together
        // with the message.
        var status = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindPath(status, Visual.IsVisibleProperty, "StatusMessage.Length");
        var statusMessage = new TextBlock { FontSize = 13 };
        BindResource(statusMessage, TextBlock.ForegroundProperty, UiStrings.StatusTextBrushKey());
        BindPath(statusMessage, TextBlock.TextProperty, "StatusMessage");
        status.Children.Add(statusMessage);
        var statusHint = new TextBlock { FontSize = 13 };
        BindResource(statusHint, TextBlock.ForegroundProperty, UiStrings.MutedTextBrushKey());
        Localize.SetTextKey(statusHint, UiStrings.StatusHintKey());
        status.Children.Add(statusHint);

        // pending and status go into a Grid with no rows or columns, so both sit in the same cell
        // and overlap; their visibility bindings decide what the footer shows. The footer places
        // itself in root row 1, the fixed 76-pixel strip.
        var footer = new Border
        {
            Padding = new Thickness(28, 0, 28, 0),
            Child = new Grid { Children = { pending, status } }
        };
        Grid.SetRow(footer, 1);
        return footer;
    }

    /// <summary>
    /// One StartupAppRow: name and impact on the first line, the command and where it is
    /// registered below.
    /// </summary>
    private static Control BuildStartupAppRow()
    {
        // nameof keeps the path in step if the StartupAppRow property is renamed, but the binding
        // is still resolved by string at runtime.
        var name = Bound(nameof(StartupAppRow.Name));
        name.FontSize = 13;
        name.FontWeight = FontWeight.Medium;
        // Ellipsis trimming keeps a long name on one line, so the impact label in the Row's Auto
        // column stays visible.
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        BindResource(name, TextBlock.ForegroundProperty, UiStrings.PrimaryTextBrushKey());

        var impact = Bound(nameof(StartupAppRow.ImpactText));
        impact.FontSize = 11;
        impact.FontWeight = FontWeight.SemiBold;
        // The impact color comes from each row's ImpactBrush rather than from a theme resource, so
        // each row can carry its own color.
        BindPath(impact, TextBlock.ForegroundProperty, nameof(StartupAppRow.ImpactBrush));

        var command = Bound(nameof(StartupAppRow.Command));
        command.FontSize = 11;
        command.TextTrimming = TextTrimming.CharacterEllipsis;
        BindResource(command, TextBlock.ForegroundProperty, UiStrings.SecondaryTextBrushKey());

        var location = Bound(nameof(StartupAppRow.Location));
        location.FontSize = 11;
        BindResource(location, TextBlock.ForegroundProperty, UiStrings.MutedTextBrushKey());

        return new StackPanel { Spacing = 1, Children = { Row(name, impact, 8), command, location } };
    }

    /// <summary>
    /// One SleepBlockerItem: the request type as a badge beside the requester and its reason.
    /// </summary>
    private static Control BuildSleepBlockerRow()
    {
        var category = Bound(nameof(SleepBlockerItem.Category));
        category.FontSize = 11;
        category.FontWeight = FontWeight.SemiBold;
        BindResource(category, TextBlock.ForegroundProperty, UiStrings.AccentTextBrushKey());

        var name = Bound(nameof(SleepBlockerItem.Name));
        name.FontSize = 13;
        BindResource(name, TextBlock.ForegroundProperty, UiStrings.PrimaryTextBrushKey());

        var detail = Bound(nameof(SleepBlockerItem.Detail));
        detail.FontSize = 11;
        detail.TextWrapping = TextWrapping.Wrap;
        BindResource(detail, TextBlock.ForegroundProperty, UiStrings.SecondaryTextBrushKey());

        var badge = new Border
        {
            Background = BadgeBackground,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            VerticalAlignment = VerticalAlignment.Top,
            Child = category
        };
        // Row puts the badge in column 0 and the text in column 1. Replacing its "*,Auto" columns
        // with "Auto,*" flips the sizing, so the badge shrinks to its category text and the name
        // and wrapping detail take the remaining width.
        var row = Row(badge, new StackPanel { Spacing = 1, Children = { name, detail } }, 10);
        row.ColumnDefinitions = new ColumnDefinitions("Auto,*");
        return row;
    }

    /// <summary>
    /// Builds a card with a localized title and description on the left and a command button on the
    /// right; commandPath is a binding path into the DataContext.
    /// </summary>
    private static Border ActionCard(string titleKey, string descriptionKey, string buttonKey, string commandPath)
        => Card(Row(
            new StackPanel
            {
                Children =
                {
                    Keyed(UiStrings.CardTitleClass(), titleKey),
                    Keyed(UiStrings.CardSubtitleClass(), descriptionKey)
                }
            },
            KeyedButton(buttonKey, commandPath)));

    /// <summary>
    /// Adds only the card style class; background, padding and corners come from whatever style
    /// matches that class.
    /// </summary>
    private static Border Card(Control child)
    {
        var card = new Border { Child = child };
        card.Classes.Add(UiStrings.CardClass());
        return card;
    }

    /// <summary>
    /// Padding is chosen per call: the sleep-blocker panel uses 10 pixels top and bottom, and the
    /// others use 12. The border brush is a dynamic resource, so the outline follows theme changes.
    /// </summary>
    private static Border OutlinedPanel(Thickness padding, Control child)
    {
        var panel = new Border
        {
            Background = PanelBackground,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = padding,
            Child = child
        };
        BindResource(panel, Border.BorderBrushProperty, UiStrings.BorderBrushKey());
        return panel;
    }

    /// <summary>
    /// Places two controls side by side. content stays in the default column 0 and stretches across
    /// the star column, while trailing goes to column 1 and takes only the width it needs. Spacing
    /// defaults to 0, and callers may replace ColumnDefinitions afterwards, as BuildSleepBlockerRow
    /// does.
    /// </summary>
    private static Grid Row(Control content, Control trailing, double columnSpacing = 0)
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = columnSpacing
        };
        Grid.SetColumn(trailing, 1);
        row.Children.Add(content);
        row.Children.Add(trailing);
        return row;
    }

    /// <summary>
    /// Creates the header for each panel after a column's first header: section-title text with 28
    /// pixels above and 10 below, separating it from the panel before it.
    /// </summary>
    private static TextBlock SectionTitle(string key)
    {
        var title = Keyed(UiStrings.SectionTitleClass(), key);
        title.Margin = new Thickness(0, 28, 0, 10);
        return title;
    }

    /// <summary>
    /// The text is set through Localize.SetTextKey rather than directly, so the TextBlock shows
    /// whatever that key resolves to. cssClass is a style class name, not a localization key.
    /// </summary>
    private static TextBlock Keyed(string cssClass, string key)
    {
        var text = new TextBlock();
        text.Classes.Add(cssClass);
        Localize.SetTextKey(text, key);
        return text;
    }

    private static TextBlock Muted(string key, double fontSize)
    {
        var text = Keyed(UiStrings.MutedTextClass(), key);
        text.FontSize = fontSize;
        return text;
    }

    /// <summary>
    /// Returns a plain TextBlock whose Text follows a binding path. Default mode applies, so the
    /// TextBlock only displays the value.
    /// </summary>
    private static TextBlock Bound(string path)
    {
        var text = new TextBlock();
        BindPath(text, TextBlock.TextProperty, path);
        return text;
    }

    /// <summary>
    /// Builds the standard button: style class, localized content via key, and a command bound by
    /// path. Disabling while busy is added separately by LargeButton.
    /// </summary>
    private static Button KeyedButton(string key, string commandPath)
    {
        var button = new Button();
        button.Classes.Add(UiStrings.ButtonClass());
        Localize.SetContentKey(button, key);
        BindPath(button, Button.CommandProperty, commandPath);
        return button;
    }

    /// <summary>
    /// Fixes the height at 32 pixels and disables the button while the flag at busyPath is true.
    /// For example, "IsTrimmingMemory" becomes "!IsTrimmingMemory", so the trim button is enabled
    /// only when that flag is false.
    /// </summary>
    private static Button LargeButton(string key, string commandPath, string busyPath)
    {
        var button = KeyedButton(key, commandPath);
        button.MinHeight = 32;
        button.Height = 32;
        button.Padding = new Thickness(14, 0, 14, 0);
        button.FontSize = 12;
        button.VerticalAlignment = VerticalAlignment.Center;
        BindPath(button, InputElement.IsEnabledProperty, "!" + busyPath);
        return button;
    }

    /// <summary>
    /// parameter is fixed at build time and passed as CommandParameter on every execute. Content is
    /// optional: when it is null, Content is left untouched, so a localization key can fill it
    /// afterwards.
    /// </summary>
    private static Button ParameterButton(string commandPath, object parameter, object? content = null)
    {
        var button = new Button { CommandParameter = parameter };
        button.Classes.Add(UiStrings.ButtonClass());
        if (content is not null) button.Content = content;
        BindPath(button, Button.CommandProperty, commandPath);
        return button;
    }

    /// <summary>
    /// Mutates and returns the same button, so it can wrap a ParameterButton call inline. The
    /// compact height is 28 pixels, against 32 for LargeButton.
    /// </summary>
    private static Button Compact(Button button)
    {
        button.MinHeight = 28;
        button.Height = 28;
        button.Padding = new Thickness(10, 0, 10, 0);
        button.FontSize = 12;
        return button;
    }

    /// <summary>
    /// Builds a chip-styled button with localized content. Its fixed parameter picks which power
    /// plan SetPowerPlanCommand receives.
    /// </summary>
    private static Button ModeButton(string key, string selectedPath, object parameter)
    {
        var button = new Button
        {
            Padding = new Thickness(10, 5, 10, 5),
            FontSize = 12,
            CommandParameter = parameter
        };
        button.Classes.Add(UiStrings.ChipClass());
        // Adds the selected class while the bound IsPowerPlan… property is true and removes it when
        // false. All three buttons share SetPowerPlanCommand and differ only by parameter.
        button.BindClass(UiStrings.SelectedClass(), new Binding(selectedPath), null!);
        Localize.SetContentKey(button, key);
        BindPath(button, Button.CommandProperty, "SetPowerPlanCommand");
        return button;
    }

    /// <summary>
    /// Every switch built here gets its On and Off content from localization keys, so callers never
    /// set switch text.
    /// </summary>
    private static ToggleSwitch Toggle()
    {
        var toggle = new ToggleSwitch();
        Localize.SetOnKey(toggle, UiStrings.OnKey());
        Localize.SetOffKey(toggle, UiStrings.OffKey());
        return toggle;
    }

    /// <summary>
    /// Binds by path against the target's DataContext. Default mode lets each property use its own
    /// default, which is why IsChecked and TextBox.Text write back; passing OneWay overrides this
    /// for the switches whose changes go through click handlers.
    /// </summary>
    private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path, BindingMode mode = BindingMode.Default)
        => target.Bind(property, new Binding(path) { Mode = mode });

    /// <summary>
    /// DynamicResourceExtension looks the key up through the control's resources and their
    /// ancestors, and it updates the property whenever that resource is replaced.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
        => target.Bind(property, new DynamicResourceExtension(key));
}
