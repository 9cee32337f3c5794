namespace DORRIBEX.Shared.Core.Helpers
{
    public partial class GenerateDownSampledRecordings
    {
    }
}
