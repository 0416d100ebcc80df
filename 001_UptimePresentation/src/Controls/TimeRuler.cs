/*
 * Draws a horizontal ruler with one vertical tick line per tick, plus taller dividers every
 * MajorEvery ticks, a white cursor at the fill position and text labels spread beneath. A tick's
 * colour depends on whether it lies before FilledTicks and below GoodTicks. The five styled
 * properties are read only in Render, and the static constructor ties them to redrawing. Fixed
 * vertical bands are used: ticks span y 24–40, dividers start at 12, the cursor starts at 0 and
 * labels sit at 48.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Uptime.Presentation.Controls;

/// <summary>
/// Timeline ruler that renders tick marks for each hour + labels for chunk boundaries.
/// </summary>
public sealed class TimeRuler : Control
{
    public static readonly StyledProperty<int> TotalTicksProperty =
        AvaloniaProperty.Register<TimeRuler, int>(nameof(TotalTicks), 168); // 7 days * 24 hours

    public static readonly StyledProperty<int> FilledTicksProperty =
        AvaloniaProperty.Register<TimeRuler, int>(nameof(FilledTicks));

    public static readonly StyledProperty<int> GoodTicksProperty =
        AvaloniaProperty.Register<TimeRuler, int>(nameof(GoodTicks), 72); // 3 days

    public static readonly StyledProperty<int> MajorEveryProperty =
        AvaloniaProperty.Register<TimeRuler, int>(nameof(MajorEvery), 24); // daily boundaries

    public static readonly StyledProperty<IReadOnlyList<string>?> LabelsProperty =
        AvaloniaProperty.Register<TimeRuler, IReadOnlyList<string>?>(nameof(Labels));

    public int TotalTicks
    {
        get => GetValue(TotalTicksProperty);
        set => SetValue(TotalTicksProperty, value);
    }

    public int FilledTicks
    {
        get => GetValue(FilledTicksProperty);
        set => SetValue(FilledTicksProperty, value);
    }

    public int GoodTicks
    {
        get => GetValue(GoodTicksProperty);
        set => SetValue(GoodTicksProperty, value);
    }

    public int MajorEvery
    {
        get => GetValue(MajorEveryProperty);
        set => SetValue(MajorEveryProperty, value);
    }

    public IReadOnlyList<string>? Labels
    {
        get => GetValue(LabelsProperty);
        set => SetValue(LabelsProperty, value);
    }

    static TimeRuler()
    {
        // Without this registration, changing one of these properties would not repaint the
        // control until something else invalidated it.
        AffectsRender<TimeRuler>(
            TotalTicksProperty, FilledTicksProperty,
            GoodTicksProperty, MajorEveryProperty, LabelsProperty);
    }

    private static readonly IPen EmptyTickPen = new Pen(
        new SolidColorBrush(Color.Parse("#0B0E15")), 1);
    private static readonly IPen GoodTickPen = new Pen(
        new SolidColorBrush(Color.Parse("#062010")), 1);
    private static readonly IPen BadTickPen = new Pen(
        new SolidColorBrush(Color.Parse("#200A14")), 1);
    private static readonly IPen MajorPen = new Pen(
        new SolidColorBrush(Color.Parse("#151A30")), 1);
    private static readonly IPen CursorPen = new Pen(Brushes.White, 2);
    private static readonly IBrush LabelBrush = new SolidColorBrush(Color.Parse("#2D3A5A"));
    private static readonly Typeface LabelTypeface = new(
        new FontFamily("JetBrainsMono NF"));

    public override void Render(DrawingContext ctx)
    {
        var rc = Bounds;
        var w = rc.Width;
        var totalTicks = TotalTicks;
        // This guard also prevents a division by zero when tickW is computed.
        if (w <= 0 || totalTicks <= 0) return;

        // Ticks share the width evenly, so 840 px over 168 ticks gives 5 px per tick.
        var tickW = w / totalTicks;
        // Clamping keeps a negative or oversized FilledTicks from pushing the colour split and the
        // cursor outside the ruler.
        var filled = Math.Clamp(FilledTicks, 0, totalTicks);

        // Draw ticks
        for (var i = 0; i < totalTicks; i++)
        {
            // Rounding and then adding 0.5 centres a 1 px line on a pixel column, so it stays
            // crisp instead of spreading across two columns.
            var x = Math.Round(i * tickW) + 0.5;
            // With filled 100 and GoodTicks 72, ticks 0–71 use the good pen, 72–99 the bad pen and
            // 100 onward the empty pen.
            var pen = i >= filled ? EmptyTickPen
                : i < GoodTicks ? GoodTickPen
                : BadTickPen;
            ctx.DrawLine(pen, new Point(x, 24), new Point(x, 40));
        }

        // Major boundaries (day dividers)
        if (MajorEvery > 0)
        {
            // The loop includes totalTicks itself so the right edge also gets a divider; with 168
            // and 24 it draws 8 lines, at 0, 24, …, 168.
            for (var i = 0; i <= totalTicks; i += MajorEvery)
            {
                // Clamping to w - 1 keeps the final divider at i = totalTicks inside the bounds.
                var x = Math.Min(Math.Round(i * tickW), w - 1) + 0.5;
                ctx.DrawLine(MajorPen, new Point(x, 12), new Point(x, 40));
            }
        }

        // Current position cursor
        var cursorX = Math.Min(filled * tickW, w - 1);
        // The cursor has no half-pixel offset, and the clamp keeps it visible at the right edge
        // when every tick is filled.
        ctx.DrawLine(CursorPen, new Point(cursorX, 0), new Point(cursorX, 40));

        // Labels
        var labels = Labels;
        // Returning here only skips text, because the ticks, dividers and cursor are already
        // drawn.
        if (labels is null || labels.Count == 0) return;

        var count = labels.Count;
        for (var i = 0; i < count; i++)
        {
            // The text is built on each render because its measured width is needed to place it.
            var text = new FormattedText(
                labels[i],
                CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                LabelTypeface, 12, LabelBrush);

            double x;
            // A lone label and the first label start at 0, the last ends at the right edge, and
            // the others centre on evenly spaced points; with 3 labels on 840 px, the middle one
            // centres at 420.
            if (count == 1)
                x = 0;
            else if (i == 0)
                x = 0;
            else if (i == count - 1)
                x = w - text.Width;
            else
                x = i * (w / (count - 1)) - text.Width / 2;

            ctx.DrawText(text, new Point(x, 48));
        }
    }
}
