namespace DORRIBEX.Shared.Core.Models;

using System.Drawing;
using System.Windows.Input;
using MvvmCross.Commands;
using Shared.Core.Converters;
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

    // Members of the building-acoustics result cells (rating, SPC and background views).
    private long _status;
    private int _numberOfDecimals = 1;
    private string _unit;
    private Color _imageColor;
    protected readonly DBValueConverter DBConverter = new DBValueConverter();
    protected readonly T20ValueConverter T20Converter = new T20ValueConverter();

    /// <summary>
    /// Status flags of the shown band (CPBSpectrum.Status), 0 when none
    /// </summary>
    public long Status { get => _status; set => SetProperty(ref _status, value); }

    /// <summary>
    /// Decimals of the shown value
    /// </summary>
    public int NumberOfDecimals
    {
        get => _numberOfDecimals;
        set
        {
            if (SetProperty(ref _numberOfDecimals, value))
                RaisePropertyChanged(nameof(DisplayValue));
        }
    }

    /// <summary>
    /// Unit text of the result ("dB", "s", "Hz", "None" for a plain number)
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public new string Unit
    {
        get => _unit;
        set
        {
            if (SetProperty(ref _unit, value))
                RaisePropertyChanged(nameof(DisplayValue));
        }
    }

    public Color ImageColor { get => _imageColor; set => SetProperty(ref _imageColor, value); }

    public bool IsResultParameter { get; set; }

    /// <summary>
    /// Raised with Status when the status icon is clicked
    /// </summary>
    public IMvxCommand<long> StatusCommand { get; set; }

    public ICommand TouchCommand { get; set; }

    #endregion
}
