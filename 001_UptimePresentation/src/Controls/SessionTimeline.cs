using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Uptime.Presentation.Controls;

/// <summary>One horizontal run inside a <see cref="SessionTimeline"/>.</summary>
public sealed record TimelineSegment(double Start, double Length, IBrush Brush);

/// <summary>
/// A session timeline: coloured runs mark the sessions, and vertical ticks divide the span
/// into whole-day cells, with optional labels at both ends.
/// </summary>
public sealed class SessionTimeline : Control
{
    public static readonly StyledProperty<IReadOnlyList<TimelineSegment>?> SegmentsProperty =
        AvaloniaProperty.Register<SessionTimeline, IReadOnlyList<TimelineSegment>?>(nameof(Segments));

    public static readonly StyledProperty<int> DaysProperty =
        AvaloniaProperty.Register<SessionTimeline, int>(nameof(Days), 30);

    public static readonly StyledProperty<string?> LeftLabelProperty =
        AvaloniaProperty.Register<SessionTimeline, string?>(nameof(LeftLabel));

    public static readonly StyledProperty<string?> RightLabelProperty =
        AvaloniaProperty.Register<SessionTimeline, string?>(nameof(RightLabel));

    private static readonly IPen s_tickPen = new Pen(
        new SolidColorBrush(Color.Parse("#888888")),
        1.0);

    private static readonly IBrush s_labelBrush = new SolidColorBrush(
        Color.Parse(Uptime.Presentation.Services.ThemeManager.CurrentTheme.DimColor),
        1.0);

    private static readonly Typeface s_labelFont = new(
        fontFamily: new FontFamily("fonts:Inter#Inter"));

    static SessionTimeline()
    {
        // Changing any of these properties triggers a redraw.
        AffectsRender<SessionTimeline>(SegmentsProperty, DaysProperty, LeftLabelProperty, RightLabelProperty);
    }

    /// <summary>The coloured session runs; <c>Start</c> and <c>Length</c> are fractions of the timeline (0…1).</summary>
    public IReadOnlyList<TimelineSegment>? Segments
    {
        get => GetValue(SegmentsProperty);
        set => SetValue(SegmentsProperty, value);
    }

    /// <summary>Number of whole-day cells the band is divided into.</summary>
    public int Days
    {
        get => GetValue(DaysProperty);
        set => SetValue(DaysProperty, value);
    }

    /// <summary>Label rendered at the left end (for example <c>July 15</c>).</summary>
    public string? LeftLabel
    {
        get => GetValue(LeftLabelProperty);
        set => SetValue(LeftLabelProperty, value);
    }

    /// <summary>Label rendered at the right end (for example <c>Now</c>).</summary>
    public string? RightLabel
    {
        get => GetValue(RightLabelProperty);
        set => SetValue(RightLabelProperty, value);
    }

    public override void Render(DrawingContext ctx)
    {
        double width = Bounds.Width;
        // Nothing is drawn without width or days. This also keeps the tick spacing from dividing
        // by zero.
        if (width <= 0 || Days <= 0)
        {
            return;
        }

        // Pixel spacing of the day ticks: 300 px over 30 days is 10 px per day.
        double tickInterval = (double)width / Days;
        IReadOnlyList<TimelineSegment>? segments = Segments;

        if (segments is not null)
        {
            foreach ((double start, double length, IBrush brush) in segments)
            {
                double x = Math.Clamp(start, 0.0, 1.0) * width;
                // Runs are at least 3 px wide so brief sessions stay visible. A length of 0.001 on
                // 300 px would otherwise be 0.3 px.
                double w = Math.Max(3.0, Math.Clamp(length, 0.0, 1.0) * width);
                // Trim so the minimum width cannot push a run past the right edge. A run starting
                // at 1.0 ends with zero width and is skipped.
                w = Math.Min(w, width - x);
                if (w <= 0)
                {
                    continue;
                }

                // A 6 px high bar with a 3 px corner radius gives fully rounded ends.
                ctx.DrawRectangle(brush, null, new Rect(x, 0, w, 6), 3, 3);
            }
        }

        // Whole-day dividers. Rounding each position and offsetting by half a pixel keeps
        // the one-pixel lines crisp.
        for (int i = 0; i <= Days; i++)
        {
            // There are Days + 1 ticks. The last would land at x = width and be clipped, so it is
            // held at width − 1. With 300 px and 30 days, tick 30 is drawn at 299.5.
            double x = Math.Min(Math.Round(i * tickInterval), width - 1) + 0.5;
            ctx.DrawLine(s_tickPen, new Point(x, 22), new Point(x, 38));
        }

        if (!string.IsNullOrEmpty(LeftLabel))
        {
            FormattedText left = MakeFormattedText(LeftLabel);
            ctx.DrawText(left, new Point(0, 46));
        }

        if (!string.IsNullOrEmpty(RightLabel))
        {
            FormattedText right = MakeFormattedText(RightLabel);
            // Right-aligned by subtracting the measured text width. Both labels sit below the
            // ticks, which end at y 38.
            ctx.DrawText(right, new Point(width - right.Width, 46));
        }
    }

    private static FormattedText MakeFormattedText(string text) => new(
        text,
        System.Globalization.CultureInfo.CurrentUICulture,
        FlowDirection.LeftToRight,
        s_labelFont,
        12,
        s_labelBrush);
}
