/*
 * Declares an observable list of setup templates with refresh, clear, add and delete. It also
 * applies a template, with setupOnly defaulting to false.
 */
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using System.Threading.Tasks;
using System.Collections.ObjectModel;

namespace DORRIBEX.Shared.Core.Ba.Services
{
    public interface ISetupTemplateService
    {
        ObservableCollection<ImportMetadata> SetupTemplates { get; }

        Task<bool> RefreshListAsync();

        void ClearList();

        void AddTemplate(ImportMetadata templateToAdd);

        void DeleteTemplate(ImportMetadata templateItem);

        Task ApplySetupTemplateAsync(ImportMetadata templateItem, bool setupOnly = false);   
    }
}
