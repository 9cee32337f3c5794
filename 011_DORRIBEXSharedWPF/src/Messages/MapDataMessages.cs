using MvvmCross.Plugin.Messenger;

namespace DORRIBEX.Shared.WPF.Messages
{
    /// <summary>
    /// New pins for the maps (JSON list of measurement and annotation pins), or a request to clear them.
    /// </summary>
    public class UpdateMapDataMessage : MvxMessage
    {
        public string MapData { get; private set; }

        public bool ClearMapData { get; private set; }

        public UpdateMapDataMessage(object sender, string mapData, bool clearMapData = false) : base(sender)
        {
            MapData = mapData;
            ClearMapData = clearMapData;
        }
    }

    /// <summary>
    /// Highlights one pin on the maps: an annotation's, or a measurement's when IsMeasurementId is set.
    /// </summary>
    public class HighlightMapDataMessage : MvxMessage
    {
        public Guid Id { get; private set; }

        public bool IsMeasurementId { get; set; }

        public HighlightMapDataMessage(object sender, Guid id) : base(sender)
        {
            Id = id;
        }
    }

    /// <summary>
    /// Localized overlay labels of the maps, in the order the map expects them.
    /// </summary>
    public class UpdateMapLanguageMessage : MvxMessage
    {
        public object[] LanguageTexts { get; private set; }

        public UpdateMapLanguageMessage(object sender, object[] languageTexts) : base(sender)
        {
            LanguageTexts = languageTexts;
        }
    }
}
