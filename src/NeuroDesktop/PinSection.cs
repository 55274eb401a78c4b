/*
 * Represents one named group of pinned items for the pin surface. Only IsExpanded can change after
 * construction, and it raises PropertyChanged so a bound view can open or close the group, while
 * the layout values are fixed by init setters.
 */
using System.ComponentModel;

namespace NeuroDesktop;

public sealed class PinSection : INotifyPropertyChanged
{
    private bool _isExpanded;

    public PinSection(string name, IReadOnlyList<PinnedItem> items)
    {
        Name = name;
        Items = items;
    }

    public string Name { get; }
    public IReadOnlyList<PinnedItem> Items { get; }

    /// <summary>
    /// Names matching the PinnedItem.Group categories get their own icon-font character; any other
    /// name, such as "Other", gets the fallback.
    /// </summary>
    public string Glyph => Name switch
    {
        "Apps" => "\uE71D",
        "Images" => "\uEB9F",
        "Documents" => "\uE8A5",
        "Folders" => "\uE8B7",
        "Media" => "\uE8D6",
        "Archives" => "\uF012",
        _ => "\uE712"
    };

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // Returning on an unchanged value avoids redundant change notifications.
            if (_isExpanded == value) { return; }
            _isExpanded = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
        }
    }

    public System.Windows.Controls.Orientation ExpansionOrientation { get; init; }
    public System.Windows.Thickness ExpansionMargin { get; init; }
    public int ExpandedColumns { get; init; }
    public double TileSize { get; init; }
    public double ImageSize { get; init; }
    public System.Windows.Thickness ItemMargin { get; init; }
    public System.Windows.Visibility LabelVisibility { get; init; }
    public System.Windows.Visibility HeaderVisibility { get; init; }

    public event PropertyChangedEventHandler? PropertyChanged;
}
