/*
 * Holds two string properties, a parameter name and an id, passed as prepare data when navigating
 * to a post-processing details view.
 */
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using DORRIBEX.Shared.Core.EnviroNoise.Models;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;

namespace DORRIBEX.Shared.Core.EnviroNoise.ViewModels
{
    public class PostProcessingDetailsViewModelPrepareData
    {
        public string ParameterName { get; set; }
        public string Id { get; set; }
    }
}
