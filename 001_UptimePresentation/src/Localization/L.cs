using System;
using Avalonia.Markup.Xaml;
using Uptime.Core;

namespace Uptime.Presentation.Localization;

/// <summary>
/// <c>{loc:L Key=…}</c>: the string-table text for Key in the current language.
/// </summary>
public sealed class L : MarkupExtension
{
    public string Key { get; set; } = string.Empty;

    public override object ProvideValue(IServiceProvider serviceProvider) => Localizer.Instance[Key];
}
