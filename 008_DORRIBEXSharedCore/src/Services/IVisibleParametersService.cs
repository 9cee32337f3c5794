/*
 * Declares flags for which parameter views are enabled, whether audio or FLAC is present and
 * whether any changed; as an INotifyPropertyChanged, it lets bindings follow them.
 */
using System.ComponentModel;

namespace DORRIBEX.Shared.Core.Services
{
    public interface IVisibleParametersService : INotifyPropertyChanged
    {
        bool EnableTotal { get; set; }
        bool EnableProfile { get; set; }
        bool EnableSpectra { get; set; }
        bool EnableSpectraOnly { get; set; }

        bool AnyChanged { get; set; }

        int TimesShownAfterConnect { get; set; }

        bool AnyAudio { get; set; }
        bool AnyFlac { get; set; }

        void UpdateVisibility();
    }
}
