/*
 * Table cell that shows a status as an icon: setting Status picks a yellow icon for Warning, a red
 * one for Alarm and none for any other value, and ToString returns the status name.
 */
using System.Windows.Media;

using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.WPF.Helpers;

namespace DORRIBEX.Shared.WPF.Models
{
    public class QualityImage : BaseCell
    {
        private ImageSource _value;
        private Status _status;
        private string _tooltip;

        public ImageSource Value { get => _value; set => SetProperty(ref _value, value); }

        public Status Status
        {
            get => _status;
            set
            {
                // The icon is recomputed on every assignment, even when SetProperty finds the
                // status unchanged.
                SetProperty(ref _status, value);
                switch (Status)
                {
                    case Status.Warning:
                        Value = Icons.GetImageSourceFromNodeTypeName(IconsTypes.YellowSmiley);
                        break;
                    case Status.Alarm:
                        Value = Icons.GetImageSourceFromNodeTypeName(IconsTypes.RedSmiley);
                        break;
                    default:
                       Value = null;
                        break;
                }
            }
        }
        public string Tooltip { get => _tooltip; set => SetProperty(ref _tooltip, value); }

        public QualityImage(Status status, string tooltip)
        {
            // Assigning through the property makes the constructor pick the icon as well.
            Status = status;
            Tooltip = tooltip;
        }

        public override string ToString()
        {
            return Status.ToString();
        }
    }
}
