namespace DORRIBEX.Shared.Core.Helpers;

/// <summary>
/// Typed metadata of an analytics event (AnalyticsModel.MetaData).
/// </summary>
public class AnalyticsData<T>
{
    public AnalyticsData(T data)
    {
        Data = data;
    }

    public T Data { get; }
}
