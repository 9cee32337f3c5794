/*
 * Read-only analytics event record with type, text and optional metadata.
 */
namespace DORRIBEX.Shared.Core.Helpers;

public class AnalyticsModel
{
    public AnalyticsModel(EventType type, string text, object metaData = null)
    {
        EventType = type;
        Text = text;
        // Null metadata becomes an empty object, so MetaData is never null.
        MetaData = metaData ?? new object();
    }

    public EventType EventType { get; private set; }
    public string Text { get; private set; }
    public object MetaData { get; private set; }
}
