/*
 * Reports whether it is usable and returns its content as JSON text.
 */
namespace DORRIBEX.Shared.Core.Services
{
    public interface IOpenSourceRepository
    {
        bool IsUsable();
        string GetJson();
    }
}
