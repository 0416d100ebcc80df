/*
 * Drives the operations view model through a test harness whose fake power, workspace, keep-awake,
 * battery, idle, power-plan and startup services record the calls they get or return values the
 * test sets. Each test builds a fresh harness, takes its Operations view model, runs commands or
 * sets properties, then checks both the Italian display texts and what the fakes recorded. The
 * tests cover the confirmation flow, status messages after a refused action, the shutdown timer,
 * keep-awake modes with the battery guard, and the power-plan autopilot. They also cover fast
 * startup, run at sign-in, the sleep, startup-app, memory and battery panels, and memory trimming.
 */
using System.ComponentModel;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Uptime.Core;
using Uptime.Tests.Support;

namespace Uptime.Tests.Presentation;

public class OperationsTests
{
    [AvaloniaFact]
    public void Restart_shutdown_and_firmware_run_only_once_confirmed()
    {
        // The harness is disposed at the end of each test, so fakes and app data never carry over
        // from one test to the next.
        using var h = new AppHarness();
        var ops = h.Build().Operations;

        // A request only opens the confirmation with its question; it is cancelling, not the
        // request, that must leave the power fake with no calls.
        ops.RequestShutdownCommand.Execute(null);
        Assert.True(ops.IsConfirming);
        Assert.Equal("Spegnere del tutto il PC adesso?", ops.ConfirmText);
        ops.CancelPendingCommand.Execute(null);
        Assert.False(ops.IsConfirming);
        Assert.Empty(h.Power.Calls);

        // Both UEFI and restart are confirmed while the restore option is off, so the two power
        // calls are made but no workspace snapshot is taken.
        ops.RequestUefiCommand.Execute(null);
        ops.ConfirmPendingCommand.Execute(null);
        ops.RequestRestartCommand.Execute(null);
        ops.ConfirmPendingCommand.Execute(null);
        Assert.Equal(0, h.Workspace.Snapshots);

        // With the restore option on, confirming a restart takes one snapshot before rebooting,
        // which is why the snapshot count goes from 0 to 1.
        ops.RestoreWorkspaceOnReboot = true;
        ops.RequestRestartCommand.Execute(null);
        ops.ConfirmPendingCommand.Execute(null);

        // The calls come in confirmation order: one UEFI call and two reboots, and the cancelled
        // shutdown is absent.
        Assert.Equal(new[] { "uefi", "reboot", "reboot" }, h.Power.Calls);
        Assert.Equal(1, h.Workspace.Snapshots);
        Assert.False(ops.IsConfirming);
    }

    [AvaloniaFact]
    public void A_refused_power_action_shows_the_failure_until_the_next_one_succeeds()
    {
        using var h = new AppHarness();
        var ops = h.Build().Operations;
        // Every power call now throws, so confirming the restart goes down the failure path.
        h.Power.Failure = new Win32Exception(5);

        ops.RequestRestartCommand.Execute(null);
        ops.ConfirmPendingCommand.Execute(null);
        Assert.Equal("L'azione non è riuscita.", ops.StatusMessage);

        h.Power.Failure = null;
        // A later action that succeeds clears the failure message to an empty string.
        ops.StartTimerCommand.Execute("10");
        Assert.Equal("", ops.StatusMessage);
    }

    [AvaloniaFact]
    public void The_shutdown_timer_starts_is_replaced_and_is_cancelled()
    {
        using var h = new AppHarness();
        var ops = h.Build().Operations;
        // The timer buttons carry their minute counts as string labels, and these labels are what
        // StartTimerCommand receives.
        Assert.Equal(new[] { "5", "10", "20", "30", "60" }, ops.TimerLabels);

        ops.StartTimerCommand.Execute("30");
        Assert.True(ops.TimerActive);
        Assert.Equal((14, $"Spegnimento alle {DateTime.Now.AddMinutes(30):HH:mm} (tra 30 min)"), (ops.TimerFilledTicks, ops.TimerText));

        // Starting a new timer while one runs first cancels the old one. The non-numeric "soon"
        // makes no call at all, so the expected list is timer 30, cancel, timer 10, cancel.
        ops.StartTimerCommand.Execute("10");
        ops.StartTimerCommand.Execute("soon");
        ops.CancelTimerCommand.Execute(null);

        Assert.Equal(new[] { "timer 30", "cancel", "timer 10", "cancel" }, h.Power.Calls);
        Assert.False(ops.TimerActive);
        Assert.Equal("Nessuno spegnimento programmato", ops.TimerText);
    }

    [AvaloniaFact]
    public void Keep_awake_runs_manual_timed_or_while_a_program_runs_unless_the_battery_guard_blocks_it()
    {
        using var h = new AppHarness();
        var ops = h.Build().Operations;
        Assert.Equal(("Il PC può andare in sospensione", false), (ops.KeepAwakeStatusText, h.KeepAwake.IsActive));

        // Manual mode turns the keep-awake service on at once, and the view model reports it as
        // really active.
        ops.IsKeepAwakeManual = true;
        Assert.Equal(("Il PC resta attivo", true, true), (ops.KeepAwakeStatusText, h.KeepAwake.IsActive, ops.IsKeepAwakeActuallyActive));

        // A timed keep-awake replaces the plain status with the remaining minutes.
        ops.StartKeepAwakeTimerCommand.Execute("30");
        Assert.Equal("Attivo per altri 30 min", ops.KeepAwakeStatusText);

        ops.IsKeepAwakeManual = false;
        // The name goes to the service as typed; the service's own rule trims it.
        h.KeepAwake.RunningProcesses.Add(" obs64.exe ");
        ops.KeepAwakeProcessName = " obs64.exe ";
        Assert.Equal(("Attivo finché gira obs64.exe", true), (ops.KeepAwakeStatusText, h.KeepAwake.IsActive));
        // A second Build over the same app data reads the process name back unchanged, leading and
        // trailing spaces included.
        Assert.Equal(" obs64.exe ", h.Build(keepAppData: true).Settings.KeepAwakeProcessName);

        // The battery now reports 15 %, and turning the guard off leaves keep-awake active
        // regardless of that level.
        h.Battery.Info = new BatteryInfo(true, 15, false, null, null, null, null, "15 %");
        ops.KeepAwakeBatteryGuard = false;
        Assert.True(h.KeepAwake.IsActive);
        // With the guard on, 15 % is under the 20 % threshold, so keep-awake is paused and the
        // service is turned off.
        ops.KeepAwakeBatteryGuard = true;
        Assert.Equal(("In pausa: batteria sotto il 20 %", false), (ops.KeepAwakeStatusText, h.KeepAwake.IsActive));
    }

    [AvaloniaFact]
    public void A_chosen_power_plan_is_applied_and_autopilot_saves_power_when_idle_then_restores()
    {
        using var h = new AppHarness();
        var ops = h.Build().Operations;

        // The plan is chosen by its enum name as a string, and the high-performance flag and its
        // label follow from it.
        ops.SetPowerPlanCommand.Execute("HighPerformance");
        Assert.True(ops.IsPowerPlanHighPerf);
        Assert.Equal("Prestazioni elevate", ops.ActivePowerPlanText);

        // Autopilot is evaluated whenever a keep-awake setting changes, as on its 5-second tick.
        ops.PowerPlanAutopilot = true;
        // Six minutes idle counts as idle for the autopilot, so it switches to power saver.
        h.Idle.Idle = TimeSpan.FromMinutes(6);
        ops.KeepAwakeBatteryGuard = false;
        Assert.True(ops.IsPowerPlanSaver);

        // Three seconds idle counts as active again, so the autopilot restores the plan chosen by
        // the user.
        h.Idle.Idle = TimeSpan.FromSeconds(3);
        ops.KeepAwakeBatteryGuard = true;
        Assert.Equal(PowerPlanKind.HighPerformance, h.PowerPlan.Active);

        // The plan drops to saver once more; switching the autopilot off then puts the chosen
        // high-performance plan back.
        h.Idle.Idle = TimeSpan.FromMinutes(6);
        ops.KeepAwakeBatteryGuard = false;
        ops.PowerPlanAutopilot = false;
        Assert.Equal(PowerPlanKind.HighPerformance, h.PowerPlan.Active);
    }

    [AvaloniaFact]
    public async Task Fast_startup_and_run_at_sign_in_read_back_the_real_state_after_a_failure()
    {
        using var h = new AppHarness();
        var ops = h.Build().Operations;
        Assert.True(ops.FastStartupAvailable);

        // The change is accepted and the enabled state follows it.
        await ops.SetFastStartupAsync(true);
        Assert.True(ops.FastStartupEnabled);
        // The fake now refuses changes, so the view model reads the real state back (still on) and
        // shows the failure message.
        h.Power.AcceptFastStartupChange = false;
        await ops.SetFastStartupAsync(false);
        Assert.Equal((true, "L'azione non è riuscita."), (ops.FastStartupEnabled, ops.StatusMessage));

        ops.SetRunAtStartup(true);
        Assert.Equal((true, ""), (ops.RunAtStartup, ops.StatusMessage));
        // When the startup fake throws, the setting stays on and the failure message appears, just
        // as it did for fast startup.
        h.Startup.Failure = new UnauthorizedAccessException();
        ops.SetRunAtStartup(false);
        Assert.Equal((true, "L'azione non è riuscita."), (ops.RunAtStartup, ops.StatusMessage));
    }

    [AvaloniaFact]
    public void Sleep_blockers_startup_apps_memory_and_battery_fill_their_panels()
    {
        using var h = new AppHarness();
        // The fakes are filled before Build, so the panels are already populated when the view
        // model is created.
        h.SleepBlockers.Result = new SleepCheckResult(true, [new SleepBlockerItem("DISPLAY", "player.exe", "Video Wake Lock")], "Power Button", false);
        h.StartupApps.Items.AddRange([
            new StartupAppItem("Big", "big.exe", StartupImpactLevel.High, @"HKCU\Run"),
            new StartupAppItem("Small", "small.exe", StartupImpactLevel.Low, "Startup")]);
        h.Battery.Info = new BatteryInfo(true, 80, true, 90, 50000, 45000, 300, "80 %");
        var ops = h.Build().Operations;

        Assert.Equal("player.exe", Assert.Single(ops.SleepBlockers).Name);
        Assert.Equal(("Ultimo risveglio: Power Button", "", true), (ops.FormattedLastWake, ops.SleepStatusText, ops.ShowAdminNotice));

        Assert.Equal(new[] { "Impatto alto", "Impatto basso" }, ops.StartupApps.Select(a => a.ImpactText));
        // A high-impact startup entry is drawn in the red colour.
        Assert.Equal(Color.Parse("#ef4444"), ((ISolidColorBrush)ops.StartupApps[0].ImpactBrush).Color);
        Assert.Equal(@"Da: HKCU\Run", ops.StartupApps[0].Location);

        // 9.6 GB of 16.0 GB is 60 %, shown with an Italian decimal comma.
        Assert.Equal(("60 %", "9,6 GB / 16,0 GB"), (ops.MemoryPercentText, ops.MemorySummaryText));

        Assert.Equal(("80 %", "90 %", "300"), (ops.BatteryStatusText, ops.BatteryHealthText, ops.BatteryCyclesText));
        // 45000 of 50000 mWh design capacity gives the 90 % health figure shown in brackets.
        Assert.Equal("45000 mWh su 50000 mWh di progetto (90 %)", ops.BatteryDetailsText);
    }

    [AvaloniaFact]
    public async Task Trimming_memory_reports_what_was_freed()
    {
        using var h = new AppHarness();
        var ops = h.Build().Operations;

        await ops.TrimMemoryCommand.ExecuteAsync(null);

        // Freeing 512 MB takes used memory from 9.6 GB to about 9.1 GB of 16 GB, which is 56.9 %
        // and is shown as 57 %.
        Assert.Equal(("57 %", "Liberati 512 MB da 7 processi"), (ops.MemoryPercentText, ops.MemoryTrimResultText));
        Assert.False(ops.IsTrimmingMemory);
    }

    [AvaloniaTheory]
    [InlineData(false, null, "—", "Nessuna batteria")]
    [InlineData(true, null, "—", "55 %")]
    public void Battery_details_fall_back_without_capacities_or_battery(bool hasBattery, int? health, string healthText, string details)
    {
        using var h = new AppHarness();
        // With no capacities and no cycle count, health and cycles both show a dash. The details
        // line then shows "Nessuna batteria" when there is no battery, and the 55 % charge when
        // there is one.
        h.Battery.Info = new BatteryInfo(hasBattery, 55, false, health, null, null, null, "status");
        var ops = h.Build().Operations;

        Assert.Equal((hasBattery, healthText, "—", details), (ops.HasBattery, ops.BatteryHealthText, ops.BatteryCyclesText, ops.BatteryDetailsText));
    }
}
