/*
 * Describes one property grid entry: a titled value with an optional list of values, unit,
 * template name, read-only flag, description texts, favorite flags, sort order, visibility,
 * automation IDs and a free Tag. Parent is read-only and links the entry to its IBKPropertyGroup,
 * and INotifyPropertyChanged lets bindings follow changes.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles {
    using System.Collections.Generic;
    using System.ComponentModel;

    public interface IBKPropertyData : INotifyPropertyChanged {
        string Title { get; set; }
        object Value { get; set; }
        IList<object> Values { get; set; }
        string Unit { get; set; }
        string DataTemplateName { get; set; }
        bool IsReadOnly { get; set; }
        string DescriptionHeadline { get; set; }
        string DescriptionBody { get; set; }
        IBKPropertyGroup Parent { get; }
        bool ContentSpansEntireWidth { get; set; }
        bool IsFavoritizable { get; set; }
        bool EditFavorite { get; set; }
        bool IsFavorite { get; set; }
        string AutomationId { get; set; }
        int SortOrder { get; set; }
        bool IsVisible { get; set; }
        string FavoriteButtonAutomationId { get; set; }
        object Tag { get; set; }
    } // IBKPropertyData
} // namespace
