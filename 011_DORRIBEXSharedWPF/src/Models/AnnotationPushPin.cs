/*
 * Wraps a core Annotation so it can be shown as a map push pin and serialized to JSON. It exposes
 * an icon file name picked by annotation type, a lat/lng object, a fixed "Annotation" data type
 * tag and the annotation id as a string, plus a settable tooltip and hidden flag. The wrapped
 * annotation and the backing fields carry JsonIgnore, so only these derived values are serialized.
 */
using DORRIBEX.Shared.Core.Models;
using System.Text.Json.Serialization;

namespace DORRIBEX.Shared.WPF.Models
{
    public class AnnotationPushPin
    {
        [JsonIgnore]
        private readonly Annotation _annotation;
        [JsonIgnore]
        private readonly object _coordinates;

        /// <summary>
        /// Maps the annotation type to an icon file name; for example, Video gives
        /// "video-camera.png". Any type not in the switch, CardsMobile included, yields an empty
        /// string.
        /// </summary>
        public string ImagePath
        {
            get
            {
                string result = "";
                switch (_annotation.Type)
                {
                    case AnnotationType.Image:
                        result = "cameraSmall.png";
                        break;
                    case AnnotationType.Video:
                        result = "video-camera.png";
                        break;
                    case AnnotationType.Card:
                        result = "note.png";
                        break;
                    case AnnotationType.Recording:
                        result = "microphone.png";
                        break;
                    default:
                        return result;
                }
                return result;
            }
        }

        public object Coordinates => _coordinates;
        public string DataType => "Annotation";
        public string ToolTip { get; set; }

        public string Id => _annotation.Id.ToString();

        [JsonIgnore]
        public Annotation Annotation => _annotation;

        public bool IsAHiddenType { get; set; } = false;
        /// <summary>
        /// Constructor
        /// </summary>
        public AnnotationPushPin(Annotation annotation)
        {
            _annotation = annotation;
            // Latitude and longitude are read once here, not on each access to Coordinates. The
            // anonymous member names lat and lng become the serialized keys. A null annotation or
            // a null Location throws at this point.
            _coordinates = new { lat = _annotation.Location.Latitude, lng = _annotation.Location.Longitude };
        }
    }
}
