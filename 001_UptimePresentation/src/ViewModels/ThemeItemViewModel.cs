/*
 * Wraps a theme definition as one selectable entry in a list. The four color strings are parsed
 * into brushes once, in the constructor, and Color.Parse throws there for a string it cannot read.
 * The generated SelectCommand only forwards this item to OnSelect, so the owner decides which
 * item's IsSelected changes.
 */
using System;
using Uptime.Presentation.Services;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Uptime.Presentation.ViewModels;

public partial class ThemeItemViewModel : ObservableObject
{
    private readonly ThemeDefinition _definition;

    public ThemeDefinition Definition => _definition;
    public string Id => _definition.Id;
    public IBrush AccentBrush { get; }
    public IBrush SurfaceBrush { get; }
    public IBrush BgBrush { get; }
    public IBrush TextBrush { get; }

    [ObservableProperty]
    private bool _isSelected;

    public Action<ThemeItemViewModel>? OnSelect { get; set; }

    public ThemeItemViewModel(ThemeDefinition definition, bool isSelected, Action<ThemeItemViewModel>? onSelect = null)
    {
        _definition = definition;
        // Writing the backing field skips the change notification while the item is being built.
        _isSelected = isSelected;
        OnSelect = onSelect;

        AccentBrush = new SolidColorBrush(Color.Parse(definition.AccentColor));
        SurfaceBrush = new SolidColorBrush(Color.Parse(definition.SurfaceColor));
        BgBrush = new SolidColorBrush(Color.Parse(definition.BgColor));
        TextBrush = new SolidColorBrush(Color.Parse(definition.TextColor));
    }

    /// <summary>
    /// The toolkit generates SelectCommand from this method; with no callback set, the command does
    /// nothing.
    /// </summary>
    [RelayCommand]
    private void Select()
    {
        OnSelect?.Invoke(this);
    }

    public void RefreshLanguage()
    {
    }
}
