/*
 * Declares marker handling for measurements: the current list, a command for marker presses, and
 * loading, adding, changing, renaming and deleting marker types. It also submits a measurement's
 * markers to the Slm. It raises property-change notifications, and markers are identified by name
 * when deleting, renaming or checking use.
 */
using DORRIBEX.Shared.Core.Models;
using System.Collections.Generic;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using System.Windows.Input;
using System.Drawing;
using System.ComponentModel;

namespace DORRIBEX.Shared.Core.Ba.Services
{
    public interface IMarkerService : INotifyPropertyChanged
    {
        List<Marker> Markers { get; }

        ICommand MarkerPressedCommand { get; }

        bool ShowToolbar { get; }

        void UpdateMarkerSetupOnPhone(List<Marker> newMarkers);

        void LoadMarkerSetup(Measurement meas);

        int GetMarkerYValue(Marker marker);

        void AddMarkerType();
        void ChangeMarker(string name, Color color, BKMarkerType markerType);

        Color GetNewMarkerBrush();

        void DeleteMarker(string markerName);

        bool IsMarkerInUse(string markerName);

        void RenameMarker(string oldName, string newName);

        void AddMarkerHandleConflictsFor(Measurement meas, Marker marker);

        void AddMarkerToCurrentMeasurement(Marker markerToAdd);

        void SubmitMarkersToSlm(Measurement meas);

        void UpdateMarkers();
    }
}
