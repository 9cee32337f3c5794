/*
 * Contract holding an observable list of setup templates with refresh, clear, add, delete and
 * apply operations; ApplySetupTemplateAsync takes setupOnly, which defaults to false.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.EnviroNoise.Services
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
