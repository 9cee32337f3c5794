using MvvmCross.Localization;
using MvvmCross.Navigation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.ViewModels;

namespace DORRIBEX.Shared.Core.EnviroNoise.ViewModels
{
    /// <summary>
    /// EnvMainViewModelPrepare class
    /// </summary>
    public class EnvMainViewModelPrepare
    {
        /// <summary>
        /// Whether measurements should be imported from an DORRIBEX on the instrument
        /// </summary>
        public bool ImportFromDorribex { get; set; }

        /// <summary>
        /// Whether the insert project pages should be inserted
        /// </summary>
        public bool InsertProjectPages { get; set; }
    }
}
