using CommunityToolkit.Mvvm.ComponentModel;
using Guardian.Services;

namespace Guardian.ViewModels;

/// <summary>
/// One row in the sidebar. Badge is the count shown in this row's badge pill.
/// </summary>
public sealed partial class NavItemViewModel : ObservableObject {
    public NavItemViewModel(PageKey page, string label, string glyph) {
        Page = page;
        Label = label;
        Glyph = glyph;
    }

    public PageKey Page { get; }
    public string Glyph { get; }

    [ObservableProperty] private string _label;

    /// <summary>
    /// HasBadge depends on Badge, so a badge change must also notify HasBadge, or the pill's
    /// visibility would go stale.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasBadge))]
    private int _badge;

    /// <summary>
    /// Zero or negative counts hide the pill.
    /// </summary>
    public bool HasBadge => Badge > 0;
}
