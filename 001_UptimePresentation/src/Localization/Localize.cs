/*
 * Each attached property holds a localization key for one control property. Setting any key hooks
 * the control's visual-tree attach and detach events once and applies the localized strings
 * straight away. Controls in the visual tree are kept in LiveControls. When Localizer.Instance
 * raises LanguageChanged, every live control has its strings applied again. Apply looks up each
 * key that is set and writes the result only where the control type fits.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Uptime.Core;

namespace Uptime.Presentation.Localization;

// Attached-property helpers that bind well-known control properties to localized strings.
public sealed class Localize
{
    public static readonly AttachedProperty<string> TextKeyProperty =
        AvaloniaProperty.RegisterAttached<Localize, Control, string>("TextKey");

    public static readonly AttachedProperty<string> ContentKeyProperty =
        AvaloniaProperty.RegisterAttached<Localize, Control, string>("ContentKey");

    public static readonly AttachedProperty<string> TipKeyProperty =
        AvaloniaProperty.RegisterAttached<Localize, Control, string>("TipKey");

    public static readonly AttachedProperty<string> OnKeyProperty =
        AvaloniaProperty.RegisterAttached<Localize, Control, string>("OnKey");

    public static readonly AttachedProperty<string> OffKeyProperty =
        AvaloniaProperty.RegisterAttached<Localize, Control, string>("OffKey");

    public static readonly AttachedProperty<string> AutomationNameKeyProperty =
        AvaloniaProperty.RegisterAttached<Localize, Control, string>("AutomationNameKey");

    public static readonly AttachedProperty<string> WatermarkKeyProperty =
        AvaloniaProperty.RegisterAttached<Localize, Control, string>("WatermarkKey");

    // Marks controls whose visual-tree attach/detach events are already hooked.
    private static readonly AttachedProperty<bool> HookedProperty =
        AvaloniaProperty.RegisterAttached<Localize, Control, bool>("Hooked");

    // Controls currently attached to the visual tree, so they can be re-localized
    // when the language changes. Removal happens when the control detaches, keeping
    // the set small and preventing leaks.
    private static readonly HashSet<Control> LiveControls = [];

    static Localize()
    {
        // These class handlers run on every change of any key, on any Control. The first change
        // hooks the control, and every change re-applies its strings at once.
        TextKeyProperty.Changed.AddClassHandler<Control, string>(static (c, _) => EnsureHooked(c));
        ContentKeyProperty.Changed.AddClassHandler<Control, string>(static (c, _) => EnsureHooked(c));
        TipKeyProperty.Changed.AddClassHandler<Control, string>(static (c, _) => EnsureHooked(c));
        OnKeyProperty.Changed.AddClassHandler<Control, string>(static (c, _) => EnsureHooked(c));
        OffKeyProperty.Changed.AddClassHandler<Control, string>(static (c, _) => EnsureHooked(c));
        AutomationNameKeyProperty.Changed.AddClassHandler<Control, string>(static (c, _) => EnsureHooked(c));
        WatermarkKeyProperty.Changed.AddClassHandler<Control, string>(static (c, _) => EnsureHooked(c));

        // The static constructor subscribes this handler once, and it stays subscribed for the
        // lifetime of the process. It refreshes only controls in LiveControls, so controls outside
        // the visual tree are left alone until they attach.
        Localizer.Instance.LanguageChanged += static (_, _) =>
        {
            // The loop runs over a copy, so it stays valid if the set changes while controls are
            // being updated.
            foreach (Control control in LiveControls.ToArray())
            {
                Apply(control);
            }
        };
    }

    public static string? GetTextKey(Control control) => control.GetValue(TextKeyProperty);
    public static void SetTextKey(Control control, string? value) => control.SetValue(TextKeyProperty, value);

    public static string? GetContentKey(Control control) => control.GetValue(ContentKeyProperty);
    public static void SetContentKey(Control control, string? value) => control.SetValue(ContentKeyProperty, value);

    public static string? GetTipKey(Control control) => control.GetValue(TipKeyProperty);
    public static void SetTipKey(Control control, string? value) => control.SetValue(TipKeyProperty, value);

    public static string? GetOnKey(Control control) => control.GetValue(OnKeyProperty);
    public static void SetOnKey(Control control, string? value) => control.SetValue(OnKeyProperty, value);

    public static string? GetOffKey(Control control) => control.GetValue(OffKeyProperty);
    public static void SetOffKey(Control control, string? value) => control.SetValue(OffKeyProperty, value);

    public static string? GetAutomationNameKey(Control control) => control.GetValue(AutomationNameKeyProperty);
    public static void SetAutomationNameKey(Control control, string? value) => control.SetValue(AutomationNameKeyProperty, value);

    public static string? GetWatermarkKey(Control control) => control.GetValue(WatermarkKeyProperty);
    public static void SetWatermarkKey(Control control, string? value) => control.SetValue(WatermarkKeyProperty, value);

    private static void EnsureHooked(Control control)
    {
        // The Hooked flag keeps the event subscriptions to one pair per control. Without it, a
        // control with both TextKey and TipKey would be subscribed twice and would re-apply twice
        // on each attach.
        if (!control.GetValue(HookedProperty))
        {
            control.SetValue(HookedProperty, true);
            control.AttachedToVisualTree += OnAttachedToVisualTree;
            control.DetachedFromVisualTree += OnDetachedFromVisualTree;
            // A control already in the tree gets no attach event, so it joins the live set now.
            if (control.GetVisualRoot() is not null) LiveControls.Add(control);
        }

        // Apply runs on every key change, not only the first. A new key value therefore shows at
        // once, even on a control outside the visual tree.
        Apply(control);
    }

    private static void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is Control c)
        {
            // LiveControls is a set, so adding a control that EnsureHooked already added is
            // harmless.
            LiveControls.Add(c);
            // Re-applying on attach picks up any language change made while the control was
            // detached.
            Localize.Apply(c);
        }
    }

    private static void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is Control c)
        {
            // Once detached, a control gets no language updates until it attaches again. This also
            // keeps the static set from holding on to controls that are no longer shown.
            LiveControls.Remove(c);
        }
    }

    /// <summary>
    /// Each key that is set is looked up through the Localizer indexer. A key on a control of the
    /// wrong type is silently ignored. For example, TextKey on a Button sets nothing, because
    /// Button is not a TextBlock, while ContentKey on it sets the content.
    /// </summary>
    private static void Apply(Control control)
    {
        Localizer lz = Localizer.Instance;
        if (GetTextKey(control) is { } textKey)
        {
            if (control is TextBlock tb)
            {
                tb.Text = lz[textKey];
            }
        }

        if (GetContentKey(control) is { } contentKey)
        {
            if (control is ContentControl cc)
            {
                cc.Content = lz[contentKey];
            }
        }

        // The tooltip and the automation name are set on any Control, whatever its type.
        if (GetTipKey(control) is { } tipKey)
        {
            ToolTip.SetTip(control, lz[tipKey]);
        }

        // OnKey and OffKey are checked separately, so a ToggleSwitch can have one localized label
        // while the other keeps its own value.
        if (GetOnKey(control) is { } onKey)
        {
            if (control is ToggleSwitch ts)
            {
                ts.OnContent = lz[onKey];
            }
        }

        if (GetOffKey(control) is { } offKey)
        {
            if (control is ToggleSwitch ts)
            {
                ts.OffContent = lz[offKey];
            }
        }

        if (GetAutomationNameKey(control) is { } automationKey)
        {
            AutomationProperties.SetName(control, lz[automationKey]);
        }

        if (GetWatermarkKey(control) is { } watermarkKey)
        {
            if (control is TextBox tb)
            {
                tb.Watermark = lz[watermarkKey];
            }
        }
    }
}
