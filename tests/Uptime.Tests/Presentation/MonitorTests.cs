/*
 * Builds the monitor view model over faked uptime and idle spans and checks its texts, health,
 * advice and hour ruler. It also checks the stored uptime record, and the idle window that opens
 * after thirty idle minutes or through stand-by mode. A missing plural key shows as «key», as in
 * the Localizer tests.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Uptime.Core;
using Uptime.Presentation.Views;
using Uptime.Tests.Support;

namespace Uptime.Tests.Presentation;

/// <summary>
/// MonitorViewModel takes its labels and formats from the ou.qx stand-in, so its texts carry
/// the stand-in's placeholders ([qx.name]); the numbers and branches around them are the
/// program's own.
/// </summary>
public class MonitorTests
{
    [AvaloniaFact]
    public void The_monitor_shows_uptime_health_advice_idle_system_and_the_week_ruler()
    {
        using var h = new AppHarness();
        // 2 days 2 h 3 min 4 s is 50 whole hours: 50 filled ticks, and 50 / 4 = 12 on the HUD
        // ruler.
        h.Uptime.Uptime = new TimeSpan(2, 2, 3, 4);
        // 75 min 3 s stays as 75 minutes in the idle text rather than wrapping into an hour.
        h.Idle.Idle = new TimeSpan(0, 75, 3);

        var m = h.Build().Monitor;

        Assert.Equal("2 «[qx.Ez].other»", m.PrimaryText);
        Assert.Equal("02[qx.eA]03[qx.ea]04[qx.Ej]", m.SecondaryText);
        Assert.Equal("«[qx.ed]Good»", m.StatusText);
        Assert.Equal("«[qx.eE]»", m.AdviceText);
        Assert.Equal("75[qx.Ei]03[qx.Ej]", m.IdleText);
        Assert.Equal((50, 12, 8), (m.FilledTicks, m.HudRulerTicks, m.RulerLabels.Count));
        Assert.Equal(Environment.ProcessorCount.ToString(), m.ThreadsText);
        Assert.False(string.IsNullOrWhiteSpace(m.OsText));
    }

    /// <summary>
    /// Half an hour shows as 30 minutes and 5 hours in hours; 100 and 200 hours show as 4 and 8
    /// whole days. 100 h, about 4.2 days, is Attention, and 200 h, about 8.3 days, is Maintenance.
    /// Filled ticks are whole hours capped at 168, a week, and the HUD shows a quarter of them, up
    /// to 42.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(0.5, "30[qx.EL]", "Good", "«[qx.eE]»", 0)]
    [InlineData(5, "5[qx.eB]", "Good", "«[qx.eE]»", 5)]
    [InlineData(100, "4 «[qx.Ez].other»", "Attention", "«[qx.ee]»", 100)]
    [InlineData(200, "8 «[qx.Ez].other»", "Maintenance", "«[qx.eF]»", 168)]
    public void Primary_text_health_advice_and_ruler_follow_the_uptime(double hours, string primary, string health, string advice, int ticks)
    {
        using var h = new AppHarness();
        h.Uptime.Uptime = TimeSpan.FromHours(hours);

        var m = h.Build().Monitor;

        Assert.Equal(primary, m.PrimaryText);
        Assert.Equal($"«[qx.ed]{health}»", m.StatusText);
        Assert.Equal(advice, m.AdviceText);
        Assert.Equal(ticks, m.FilledTicks);
        Assert.Equal(Math.Min(ticks / 4, 42), m.HudRulerTicks);
    }

    [AvaloniaFact]
    public void The_personal_record_is_kept_across_restarts_and_only_rises()
    {
        // The stand-in's placeholders name the record's folder and file.
        var record = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "[qx.BF]", "[qx.eG]");
        // A leftover record is removed so the first run starts from nothing.
        if (File.Exists(record)) File.Delete(record);
        using (var first = new AppHarness())
        {
            first.Uptime.Uptime = TimeSpan.FromHours(50);
            first.Build();
        }

        // 50 h is 180000 s, written in seconds by the first run.
        Assert.Equal("180000", File.ReadAllText(record));

        using var second = new AppHarness();
        second.Uptime.Uptime = TimeSpan.FromHours(1);
        second.Build();

        // The shorter second run leaves the stored value as it was.
        Assert.Equal("180000", File.ReadAllText(record));
    }

    [AvaloniaFact]
    public async Task Thirty_minutes_idle_opens_the_idle_window_activity_closes_it_and_stand_by_stays()
    {
        using var h = new AppHarness();
        h.Idle.Idle = TimeSpan.FromMinutes(29);
        var vm = h.Build();
        // 29 idle minutes, held for 1.2 s of ticks, stay below the threshold.
        await AppHarness.Run(1200);
        Assert.False(AppHarness.IsOpen<IdleWidgetWindow>(vm.Monitor));

        h.Idle.Idle = TimeSpan.FromMinutes(30);
        await AppHarness.Until(() => AppHarness.IsOpen<IdleWidgetWindow>(vm.Monitor));
        // The mode button names the other mode: the idle window opens full screen.
        Assert.Equal(Localizer.Instance["Action.Widget.Windowed"], ModeButtonText());

        // Fresh activity, with idle back to 1 s, closes the window.
        h.Idle.Idle = TimeSpan.FromSeconds(1);
        await AppHarness.Until(() => !AppHarness.IsOpen<IdleWidgetWindow>(vm.Monitor));

        vm.OpenStandByMode();
        // Stand-by opens the window in windowed mode, so the button offers fullscreen, and its
        // text follows the language switch.
        await AppHarness.Run(1500);
        Assert.True(AppHarness.IsOpen<IdleWidgetWindow>(vm.Monitor));
        Assert.Equal(Localizer.Instance["Action.Widget.Fullscreen"], ModeButtonText());
        Localizer.Instance.Language = Localizer.EN;
        Assert.Equal(Localizer.Instance["Action.Widget.Fullscreen"], ModeButtonText());
    }

    private static object? ModeButtonText() => TestApp.OpenWindows.OfType<IdleWidgetWindow>()
        .Single(w => w.IsVisible).FindControl<Button>("ModeButton")!.Content;
}
