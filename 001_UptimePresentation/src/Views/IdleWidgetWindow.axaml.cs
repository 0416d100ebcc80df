/*
 * Runs an idle-screen window that shows a clock, a summary from a MonitorViewModel and an optional
 * battery badge, all refreshed every second. Three dispatcher timers drive it: one updates the
 * text, one shifts the face margin through four offsets every 45 seconds, and one moves the widget
 * stack across its canvas every 16 ms, bouncing off the edges. The canvas resize handler and the
 * bounce tick share _x, _y and _positionInitialized, so the stack starts centred once sizes are
 * known and is clamped when the canvas shrinks. After a 600 ms arm delay, pointer movement or any
 * key closes the window unless AutoCloseOnActivity is off, and closing stops the timers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Uptime.Core;
using Uptime.Presentation.Localization;
using Uptime.Presentation.ViewModels;
using System;
using System.Linq;

namespace Uptime.Presentation.Views;

public partial class IdleWidgetWindow : Window
{
    private readonly DispatcherTimer _clockTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };

    private readonly DispatcherTimer _swayTimer = new()
    {
        Interval = TimeSpan.FromSeconds(45)
    };

    private readonly DispatcherTimer _bounceTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(16)
    };

    private int _swayFrame;
    private double _x;
    private double _y;
    private bool _positionInitialized;
    /// <summary>
    /// Pixels added per bounce tick. Only the sign changes on a bounce, so at about 62 ticks a
    /// second the stack drifts roughly 225 px/s horizontally.
    /// </summary>
    private double _vx = 3.6;
    private double _vy = 2.65;
    /// <summary>
    /// First pointer position seen after arming. Later movement is measured from it.
    /// </summary>
    private Point? _startupPointer;
    /// <summary>
    /// Set by the one-shot 600 ms timer in the constructor, so activity in the first 600 ms never
    /// triggers auto close.
    /// </summary>
    private bool _closeArmed;
    private bool _isFullscreen;

    public bool AutoCloseOnActivity { get; set; } = true;
    /// <summary>
    /// Called on every clock tick. A null provider or a blank result hides the battery badge.
    /// </summary>
    public Func<string>? BatterySummaryProvider { get; set; }

    public void SetFullscreen(bool fullscreen)
    {
        _isFullscreen = fullscreen;
        ApplyWindowMode();
    }

    public IdleWidgetWindow()
    {
        InitializeComponent();
        // Applied before the timers start, so the window opens in normal mode with a rounded shell
        // and the Fullscreen label.
        ApplyWindowMode();
        _clockTimer.Tick += (_, _) => UpdateClock();
        UpdateClock();
        _clockTimer.Start();
        _swayTimer.Tick += (_, _) => AdvanceSway();
        _swayTimer.Start();
        // Re-centres or clamps the stack whenever the canvas is resized.
        WidgetCanvas.SizeChanged += (_, _) => EnsureWidgetPosition();
        _bounceTimer.Tick += (_, _) => MoveWidget();
        _bounceTimer.Start();
        DispatcherTimer armTimer = new()
        {
            Interval = TimeSpan.FromMilliseconds(600)
        };
        armTimer.Tick += (_, _) =>
        {
            _closeArmed = true;
            armTimer.Stop();
        };
        armTimer.Start();
    }

    private void AdvanceSway()
    {
        // Cycles 1, 2, 3, 0. The opposite right and bottom margins shift the face without resizing
        // it; for example, frame 1 gives Thickness(2, 1, -2, -1).
        _swayFrame = (_swayFrame + 1) % 4;
        var (left, top) = _swayFrame switch
        {
            0 => (0, 0),
            1 => (2, 1),
            2 => (1, -2),
            _ => (-2, 1)
        };
        FaceWrap.Margin = new Avalonia.Thickness(left, top, -left, -top);
    }

    private void EnsureWidgetPosition()
    {
        double width = WidgetCanvas.Bounds.Width;
        double height = WidgetCanvas.Bounds.Height;
        double childWidth = WidgetStack.Bounds.Width;
        double childHeight = WidgetStack.Bounds.Height;
        // Bounds are zero before the first layout pass, so positioning waits until both the canvas
        // and the stack have a size.
        if (width <= 0 || height <= 0 || childWidth <= 0 || childHeight <= 0)
        {
            return;
        }

        // If the stack is larger than the canvas, the range collapses to 0 and pins the stack at
        // the top-left.
        double maxX = Math.Max(0, width - childWidth);
        double maxY = Math.Max(0, height - childHeight);
        if (!_positionInitialized)
        {
            _x = maxX / 2;
            _y = maxY / 2;
            _positionInitialized = true;
        }
        else
        {
            _x = Math.Clamp(_x, 0, maxX);
            _y = Math.Clamp(_y, 0, maxY);
        }
        Canvas.SetLeft(WidgetStack, _x);
        Canvas.SetTop(WidgetStack, _y);
    }

    private void MoveWidget()
    {
        double width = WidgetCanvas.Bounds.Width;
        double height = WidgetCanvas.Bounds.Height;
        double childWidth = WidgetStack.Bounds.Width;
        double childHeight = WidgetStack.Bounds.Height;
        if (width <= 0 || height <= 0 || childWidth <= 0 || childHeight <= 0)
        {
            return;
        }
        if (!_positionInitialized)
        {
            // The first tick with valid sizes only centres the stack; movement begins on the next
            // tick.
            EnsureWidgetPosition();
            return;
        }

        double maxX = Math.Max(0, width - childWidth);
        double maxY = Math.Max(0, height - childHeight);
        _x += _vx;
        _y += _vy;
        // Hitting an edge pins the coordinate there and turns the velocity inward. For example,
        // with maxX 500 and _x 498.2, a step of 3.6 gives 501.8, so _x becomes 500 and _vx becomes
        // -3.6.
        if (_x <= 0) { _x = 0; _vx = Math.Abs(_vx); }
        else if (_x >= maxX) { _x = maxX; _vx = -Math.Abs(_vx); }
        if (_y <= 0) { _y = 0; _vy = Math.Abs(_vy); }
        else if (_y >= maxY) { _y = maxY; _vy = -Math.Abs(_vy); }
        Canvas.SetLeft(WidgetStack, _x);
        Canvas.SetTop(WidgetStack, _y);
    }

    private void UpdateClock()
    {
        // 12-hour time without AM/PM, for example 3:07.
        ClockText.Text = DateTime.Now.ToString("h:mm");
        if (DataContext is MonitorViewModel vm)
        {
            // The summary is refreshed only when DataContext is a MonitorViewModel; otherwise the
            // previous text stays.
            SummaryText.Text = vm.PrimaryText + " | " + vm.SecondaryText;
        }
        string? battery = BatterySummaryProvider?.Invoke();
        if (!string.IsNullOrWhiteSpace(battery))
        {
            BatteryBadge.IsVisible = true;
            BatteryText.Text = battery;
        }
        else
        {
            BatteryBadge.IsVisible = false;
        }
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!AutoCloseOnActivity || !_closeArmed)
        {
            return;
        }

        var current = e.GetPosition(this);
        if (_startupPointer is null)
        {
            _startupPointer = current;
            return;
        }

        // Manhattan distance. A move of 5 px right and 4 px down totals 9 and closes the window,
        // while a total of 8 or less is ignored.
        var delta = Math.Abs(current.X - _startupPointer.Value.X) + Math.Abs(current.Y - _startupPointer.Value.Y);
        if (delta > 8)
        {
            Close();
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape always closes. Any other key closes only while auto close is on and armed.
        if (e.Key == Key.Escape || (AutoCloseOnActivity && _closeArmed))
        {
            Close();
        }
    }

    private void OnToggleModeClick(object? sender, RoutedEventArgs e)
    {
        _isFullscreen = !_isFullscreen;
        ApplyWindowMode();
    }

    private void ApplyWindowMode()
    {
        if (_isFullscreen)
        {
            WindowState = WindowState.FullScreen;
            Shell.CornerRadius = new Avalonia.CornerRadius(0);
            Shell.BorderThickness = new Avalonia.Thickness(0);
            // The button label names the mode it switches to, not the current one.
            Localize.SetContentKey(ModeButton, "Action.Widget.Windowed");
            return;
        }

        WindowState = WindowState.Normal;
        Shell.CornerRadius = new Avalonia.CornerRadius(16);
        Shell.BorderThickness = new Avalonia.Thickness(1);
        Localize.SetContentKey(ModeButton, "Action.Widget.Fullscreen");
    }

    private void OnWindowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        if (!point.Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Walks up from the pressed element, so a press on or inside any Button keeps its own
        // handling instead of starting a window drag.
        Visual? current = e.Source as Visual;
        while (current is not null && !ReferenceEquals(current, this))
        {
            if (current is Button)
            {
                return;
            }

            current = current.GetVisualParent();
        }

        BeginMoveDrag(e);
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stopping the timers keeps their ticks from updating controls of a closed window.
        _clockTimer.Stop();
        _swayTimer.Stop();
        _bounceTimer.Stop();
        base.OnClosed(e);
    }
}
