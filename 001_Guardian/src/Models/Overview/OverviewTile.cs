/*
 * Holds one overview tile's label, value, optional sub-text, status and navigation target as
 * observable properties, so a bound view can follow changes. Set replaces all five at once, and
 * the target defaults to the overview page.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Guardian.Components;
using Guardian.Services;

namespace Guardian.Models.Overview;

/// <summary>A single at-a-glance metric tile shown on the overview.</summary>
public sealed partial class OverviewTile : ObservableObject
{
    [ObservableProperty] private string _label = string.Empty;
    [ObservableProperty] private string _value = string.Empty;
    [ObservableProperty] private string? _sub;
    [ObservableProperty] private UiStatus _status;
    [ObservableProperty] private PageLink _target = PageKey.Overview;

    public void Set(string label, string value, string? sub, UiStatus status, PageLink target)
    {
        Label = label;
        Value = value;
        Sub = sub;
        Status = status;
        Target = target;
    }
}
