namespace DORRIBEX.Shared.Core.Models;

using Shared.Core.Enums;
using Shared.Core.Models;

/// <summary>
/// Represents single cell on the spectrum measurement
/// </summary>
public class SpectrumCellModel : BroadbandCellModel
{
    #region Fields

    private SpectrumType _spectrumType = SpectrumType.Unknown;
    private Marker _marker;

    #endregion

    #region Constructors and Destructors

    public SpectrumCellModel() : base()
    {
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets spectrum type of the cell
    /// </summary>
    public SpectrumType SpectrumType
    {
        get => _spectrumType;

        set => SetProperty(ref _spectrumType, value);
    }

    /// <summary>
    /// Gets or sets the marker this cell belongs to
    /// </summary>
    public Marker Marker
    {
        get => _marker;

        set => SetProperty(ref _marker, value);
    }

    /// <summary>
    /// Descriptor of the spectrum the cell belongs to
    /// </summary>
    public AxisDescriptor AxisDescriptor { get; set; }

    #endregion
}
