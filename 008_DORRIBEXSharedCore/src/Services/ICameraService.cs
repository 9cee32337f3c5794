/*
 * Takes or picks a photo and returns its full path and file name as a pair.
 */
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.Services
{
    public interface ICameraService
    {
        Task<(string fullPath, string fileName)> TakePhoto();
        Task<(string fullPath, string fileName)> ChosePhotoFromLibrary();
    }
}
