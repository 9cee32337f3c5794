namespace DORRIBEX.Shared.Core.Services.WebXi.Configuration
{
    /// <summary>
    /// Unit attached to a parameter value, used to format it.
    /// </summary>
    public enum ValueUnit { Unknown, Time, Days}
    /// <summary>
    /// IParameter is the base interface for parameters read from and configured on the device
    /// </summary>
	public interface IParameter
    {
        /// <summary>
        /// Untyped, so the concrete parameter decides how the value is converted.
        /// </summary>
        object Value { get; set; }
        string Name { get; set; }
        string Path { get; set; }
        /// <summary>
        /// When true, the value may only be read from the instrument, not set on it.
        /// </summary>
        bool ReadOnly { get; set; }
        string LocalizedDescription { get; set; }
    }
}
