/*
 * Marker service contract exposing the marker list, the last selected marker, a press command and
 * change notification, with operations to add, change, rename, clear and delete markers by name
 * and to load, update or submit marker setups for measurements. MarkerDefinition is aliased to the
 * post-processing type, which GetMarkerSetupSnapshot returns as a list. Landscape has only a
 * setter.
 */
using System.Collections.Generic;
using System.Windows.Input;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.EnviroNoise.Services;
using MarkerDefinition = DORRIBEX.Shared.Core.Models.PostProcessing.MarkerDefinition;
using System.ComponentModel;

public interface IMarkerService : INotifyPropertyChanged
{
    List<Marker> Markers { get; }
    Marker LastSelectedMarker { get; set; }
    ICommand MarkerPressedCommand{get;}
    bool ShowToolbar { get; }

    void UpdateMarkerSetupOnPhone(List<Marker> newMarkers);

    void LoadMarkerSetup(Measurement meas);

    int GetMarkerYValue(Marker marker);

    /// <summary>
    /// Both arguments are optional: a null name and the default Color.
    /// </summary>
    void AddMarkerType(string name = null, System.Drawing.Color color = default);

    List<MarkerDefinition> GetMarkerSetupSnapshot();

    void ChangeMarker(string name, System.Drawing.Color color, BKMarkerType markerType);

    /// <summary>
    /// The used colors argument may be left out, defaulting to null.
    /// </summary>
    System.Drawing.Color GetNewMarkerBrush(IEnumerable<System.Drawing.Color> usedCalculationColors = null);

    void DeleteMarker(string markerName);

    void ClearMarker(string markerName);

    bool IsMarkerInUse(string markerName);

    void RenameMarker(string oldName, string newName);

    void AddMarkerHandleConflictsFor(Measurement meas, Marker marker);

    void AddMarkerToCurrentMeasurement(Marker markerToAdd);
    void SubmitMarkersToSlm(Measurement meas);

    void AddMarkerToMeasurement(Measurement measurement, Marker markerToAdd);

    void UpdateMarkers(List<Measurement> newMeasurements =null);

    bool Landscape {set;}
    List<string> MarkerNames { get; set; }
}
