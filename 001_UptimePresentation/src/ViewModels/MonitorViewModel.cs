/*
 * Polls the uptime and idle providers once a second on a DispatcherTimer and turns the readings
 * into localized display texts, a status brush, advice and a week-long tick ruler. It also keeps a
 * longest-uptime value in a file under local application data, reading it at construction and
 * rewriting it whenever current uptime beats it. The constructor loads that value, subscribes to
 * settings and Localizer changes, calls Refresh once and only then starts the timer. Refresh also
 * raises the idle-window callbacks, and Dispose stops the timer and detaches from Localizer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Uptime.Core;

namespace Uptime.Presentation.ViewModels
{
    public partial class MonitorViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Built from LocalApplicationData plus two segments returned by ou.qx; Refresh creates the
        /// parent directory before each write, so the folder need not exist beforehand.
        /// </summary>
        private static readonly string _personalRecordPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ou.qx.BF(),
            ou.qx.eG());

        private readonly IUptimeProvider _uptime;
        private readonly IIdleProvider _idle;
        private readonly SettingsViewModel _settings;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Longest uptime seen, in seconds; stays 0 when the file is missing, unreadable or
        /// unparsable, so the first Refresh then writes a new value.
        /// </summary>
        private double _recordSeconds;
        private readonly string _os = RuntimeInformation.OSDescription;

        public Localizer L => Localizer.Instance;

        private readonly string _threads = Environment.ProcessorCount.ToString();

        public string OsText => _os;

        public string ThreadsText => _threads;

        /// <summary>
        /// FilledTicks runs from 0 to 168, so dividing by 4 gives 0 to 42; for example 100 hours
        /// gives 25, and the clamp holds the result within 0..42.
        /// </summary>
        public int HudRulerTicks => Math.Clamp(FilledTicks / 4, 0, 42);

        // section visibility
        public bool ShowSession => _settings.ShowSession;
        public bool ShowAdvice => _settings.ShowAdvice;
        public bool ShowSystem => _settings.ShowSystem;

        /// <summary>
        /// Shared by every instance; Refresh picks one of these three by health level.
        /// </summary>
        private static readonly IBrush _ok = new SolidColorBrush(Color.Parse(ou.qx.eg()), 1.0);
        private static readonly IBrush _warn = new SolidColorBrush(Color.Parse(ou.qx.eH()), 1.0);
        private static readonly IBrush _danger = new SolidColorBrush(Color.Parse(ou.qx.eh()), 1.0);

        [ObservableProperty]
        private string _primaryText = ou.qx.EG();

        [ObservableProperty]
        private string _secondaryText = ou.qx.EG();

        [ObservableProperty]
        private string _bootText = ou.qx.EG();

        [ObservableProperty]
        private string _statusText = ou.qx.EG();

        [ObservableProperty]
        private IBrush _statusBrush = _ok;

        [ObservableProperty]
        private string _adviceText = ou.qx.EG();

        [ObservableProperty]
        private string _idleText = ou.qx.EG();

        [ObservableProperty]
        private string _startedText = ou.qx.EG();

        private readonly SpotifyViewModel _spotify;

        [ObservableProperty]
        private int _filledTicks = 0;

        [ObservableProperty]
        private IReadOnlyList<string> _rulerLabels = Array.Empty<string>();

        [ObservableProperty]
        private string _clipboardText = ou.qx.EG();

        [ObservableProperty]
        private string _personalRecordText = ou.qx.EG();

        [ObservableProperty]
        private string _hudThresholdText = ou.qx.EG();

        public SpotifyViewModel Spotify => _spotify;

        /// <summary>
        /// Set by the view and invoked from Refresh on each tick; when left null, nothing happens.
        /// </summary>
        public Action? RequestIdleWindowOpen { get; set; }
        public Action? RequestIdleWindowClose { get; set; }

        /// <summary>
        /// spotify may be null, and Spotify then returns null.
        /// </summary>
        public MonitorViewModel(IUptimeProvider uptime, IIdleProvider idle, SettingsViewModel settings, SpotifyViewModel? spotify = null)
        {
            _uptime = uptime;
            _idle = idle;
            _settings = settings;
            _spotify = spotify;
            // Invariant culture matches the format that Refresh writes, so the value round-trips
            // regardless of the user's locale.
            try { _recordSeconds = double.Parse(File.ReadAllText(_personalRecordPath), System.Globalization.CultureInfo.InvariantCulture); }
            catch (Exception ex) when (ex is IOException or FormatException or UnauthorizedAccessException) { }
            // Any settings change re-raises all three visibility properties, since they only pass
            // the settings values through.
            _settings.PropertyChanged += (_, __) =>
            {
                OnPropertyChanged(nameof(ShowSession));
                OnPropertyChanged(nameof(ShowAdvice));
                OnPropertyChanged(nameof(ShowSystem));
            };
            Localizer.Instance.PropertyChanged += L_PropertyChanged;
            // A DispatcherTimer ticks on the UI dispatcher, so Refresh can set bound properties
            // directly.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += Timer_Tick;
            // Called before Start so the texts are filled at once rather than after the first
            // one-second tick.
            Refresh();
            _timer.Start();
        }

        /// <summary>
        /// Hook generated for FilledTicks; it raises a notification for the property named by
        /// ou.qx.ef() so bindings tied to the tick count update as well.
        /// </summary>
        partial void OnFilledTicksChanged(int value)
        {
            OnPropertyChanged(ou.qx.ef());
        }

        private void L_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Ignores every Localizer property except the one this key names; for that one it
            // raises a further notification and rebuilds all texts in the current language.
            if (e.PropertyName != ou.qx.BK()) return;
            OnPropertyChanged(ou.qx.EZ());
            Refresh();
        }

        private void Refresh()
        {
            var l = Localizer.Instance;
            var uptime = _uptime.GetUptime();
            // While uptime keeps beating the record, this writes the file on every tick; write
            // failures are ignored, but the in-memory record still rises.
            if (uptime.TotalSeconds > _recordSeconds)
            {
                _recordSeconds = uptime.TotalSeconds;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_personalRecordPath)!);
                    File.WriteAllText(_personalRecordPath, _recordSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            var parts = UptimeParts.From(uptime);

            // Local boot moment, derived as now minus uptime.
            var booted = DateTime.Now - uptime;

            // Picks the largest nonzero unit: 2 d 3 h 4 m 5 s goes to the days branch with "03",
            // "04" and "05" in the secondary text, while 3 h 4 m 5 s takes the hours branch.
            if (parts.Days > 0)
            {
                PrimaryText = l.Plural(parts.Days, ou.qx.Ez());
                SecondaryText = $"{parts.Hours:00}{ou.qx.eA()}{parts.Minutes:00}{ou.qx.ea()}{parts.Seconds:00}{ou.qx.Ej()}";
            }
            else if (parts.Hours > 0)
            {
                PrimaryText = $"{parts.Hours}{ou.qx.eB()}";
                SecondaryText = $"{parts.Minutes:00}{ou.qx.ea()}{parts.Seconds:00}{ou.qx.Ej()}";
            }
            else
            {
                PrimaryText = $"{parts.Minutes}{ou.qx.EL()}";
                SecondaryText = $"{parts.Seconds:00}{ou.qx.Ej()}";
            }

            var bootTime = booted.ToString(ou.qx.eb(), l.Culture);
            BootText = l.Format(ou.qx.eC(), bootTime);
            StartedText = bootTime;

            var record = TimeSpan.FromSeconds(_recordSeconds);
            // Shows whole days plus the hour component; for example 100000 s gives 1 day and 3
            // hours.
            PersonalRecordText = l.Format(ou.qx.ec(), (int)record.TotalDays, record.Hours);
            HudThresholdText = l.Format(ou.qx.eD(), 7);

            // The status key is a prefix plus the enum member name, so renaming a HealthLevel
            // member changes which key is looked up.
            var health = Health.For(uptime);
            StatusText = l[ou.qx.ed() + health.ToString()];
            // Any level other than Good or Attention falls to the danger brush.
            StatusBrush = health switch
            {
                HealthLevel.Good => _ok,
                HealthLevel.Attention => _warn,
                _ => _danger
            };

            AdviceText = health switch
            {
                HealthLevel.Good => l[ou.qx.eE()],
                HealthLevel.Attention => l.Format(ou.qx.ee(), Health.DaysUntilMaintenance(uptime)),
                _ => l[ou.qx.eF()]
            };

            // 168 ticks = 24 h × 7
            FilledTicks = (int)Math.Min(168, uptime.TotalHours);
            // One leading label, then seven labels for days 1 to 7 in the same format as
            // HudThresholdText, eight in all.
            var ruler = new List<string> { l[ou.qx.CL()] };
            for (var d = 1; d <= 7; d++) ruler.Add(l.Format(ou.qx.eD(), d));
            RulerLabels = ruler;

            // Between 5 s and 30 min of idle, neither callback fires, so the window keeps whatever
            // state it had.
            var idle = _idle.GetIdleTime();
            // Uses total minutes, which can pass 59; for example 75.5 min of idle gives 75 minutes
            // and 30 seconds.
            IdleText = $"{(int)idle.TotalMinutes}{ou.qx.Ei()}{idle.Seconds:00}{ou.qx.Ej()}";

            // Combines both uptime texts with the boot time, so it must run after those properties
            // are set above.
            ClipboardText = l.Format(ou.qx.K(), PrimaryText + ou.qx.Bx() + SecondaryText, bootTime);

            // idle window: show after 30 min idle, hide after idle drops below 5 s (active again)
            if (idle >= TimeSpan.FromMinutes(30))
                RequestIdleWindowOpen?.Invoke();
            else if (idle < TimeSpan.FromSeconds(5))
                RequestIdleWindowClose?.Invoke();
        }

        private void Timer_Tick(object? sender, EventArgs e)
        {
            // Every tick runs the full Refresh, including the possible record-file write.
            Refresh();
        }

        public void Dispose()
        {
            // Once stopped, no further ticks run Refresh.
            _timer.Stop();
            Localizer.Instance.PropertyChanged -= L_PropertyChanged;
        }
    }
}
