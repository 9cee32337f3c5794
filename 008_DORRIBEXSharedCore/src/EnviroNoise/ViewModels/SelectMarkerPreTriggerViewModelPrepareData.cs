/*
 * Carries the pre-trigger value handed to the marker pre-trigger selection screen when it is
 * opened.
 */
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using DORRIBEX.Shared.Core.EnviroNoise.Models;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.ViewModels;

namespace DORRIBEX.Shared.Core.EnviroNoise.ViewModels
{
    public class SelectMarkerPreTriggerViewModelPrepareData
    {
        /// <summary>
        /// Plain integer; nothing here limits its range.
        /// </summary>
        public int PreTrigger { get; set; }
    }
}
