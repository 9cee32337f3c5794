/*
 * Presents a long-coded parameter as a bool: any nonzero value reads true, setting writes 1 or 0,
 * and every Value set also announces BoolValue.
 */
namespace DORRIBEX.Shared.Core.Services.WebXi.Configuration;

public class DORRIBEXImplicitBoolParameter : DORRIBEXIndexedParameter
{
    #region Public Properties

    public bool BoolValue
    {
        get => Value != 0;

        set => Value = (value ? 1 : 0);
    }

    public override long Value
    {
        get => base.Value;
        set
        {
            base.Value = value;
            RaisePropertyChanged(nameof(BoolValue));
        }
    }

    #endregion Public Properties
}
