/*
 * Holds a JSON string given at construction and hands it back unchanged; it counts as usable only
 * when that string is neither null nor empty.
 */
using MvvmCross;
using DORRIBEX.Shared.Core.Services;

namespace DORRIBEX.Shared.WPF.Services;

public class OpenSourceRepository : IOpenSourceRepository
{
    private readonly string _jsonContent;
    
    public OpenSourceRepository(string json)
    {
        _jsonContent = json;
    }

    public bool IsUsable()
    {
        return !string.IsNullOrEmpty(_jsonContent);
    }

    public string GetJson()
    {
        return _jsonContent;
    }
}
